// Stand-in for UnityEngine.GameObject: a named object holding components and a Transform, with
// active state, layer and the GetComponent family.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every GameObject not yet destroyed, in creation order.</summary>
        internal static readonly List<GameObject> Live = new();

        internal List<Component> components = new();
        private Transform transformComponent;
        private bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in components) if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform => transformComponent;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept as the layer, with no range check; Unity accepts only layers 0 to 31 and
        /// logs an error for any other value.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => Alive && active && (transformComponent.parent == null || transformComponent.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            List<Behaviour> before = value ? null : EnabledBehaviours();
            active = value;
            if (value) WakeComponents();
            else foreach (Behaviour b in before) Engine.Send(b, "OnDisable");
        }

        private List<Behaviour> EnabledBehaviours() => transform.Tree().Where(t => t.gameObject.activeInHierarchy)
            .SelectMany(t => t.gameObject.components.OfType<Behaviour>()).Where(b => b.enabled).ToList();

        /// <summary>Runs Awake (once) and OnEnable for components that just became active in the hierarchy.</summary>
        internal void WakeComponents()
        {
            if (!activeInHierarchy) return;
            foreach (Transform t in transform.Tree().ToList())
            {
                if (!t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components.ToList()) if (c is MonoBehaviour m && m.Alive) m.Wake();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform rect) return rect;
                RectTransform replacement = new();
                transform.CopyTo(replacement);
                components.RemoveAll(c => ReferenceEquals(c, transformComponent));
                Attach(replacement);
                return replacement;
            }
            if (typeof(UI.Graphic).IsAssignableFrom(componentType) || componentType == typeof(Canvas)) AddComponent(typeof(RectTransform));
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (component is MonoBehaviour mono && activeInHierarchy) mono.Wake();
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform t) { transformComponent = t; components.Insert(0, t); }
            else components.Add(component);
        }

        internal static bool Fits<T>(Component c) => c is T && c.Alive;

        public T GetComponent<T>() => components.Where(Fits<T>).Cast<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(Fits<T>).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.Tree().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components).Where(Fits<T>).Cast<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components) if (Fits<T>(c)) return (T)(object)c;
            return default;
        }

        internal override void EngineDestroy()
        {
            if (!Alive) return;
            List<Behaviour> enabled = EnabledBehaviours();
            foreach (Behaviour b in enabled) Engine.Send(b, "OnDisable");
            foreach (Transform child in transform.Tree().Reverse().ToList())
            {
                GameObject go = child.gameObject;
                foreach (Component c in go.components.ToList()) if (c is MonoBehaviour m && m.awoken) Engine.Send(m, "OnDestroy");
                foreach (Component c in go.components) c.destroyed = true;
                go.destroyed = true;
                Live.RemoveAll(g => ReferenceEquals(g, go));
            }
            transform.SetParent(null);
        }
    }
}
