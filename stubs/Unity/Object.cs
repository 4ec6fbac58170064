// Stand-in for UnityEngine.Object: Unity's null rules (a destroyed object == null, implicit bool),
// names, Instantiate (clones a GameObject tree with its components), Destroy and FindObjectsByType
// over live objects. Destroy takes effect at the end of the frame (Engine.Frame), DestroyImmediate at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Engine objects carry an id, a name and a destroyed flag, and the == and bool operators treat
    /// a destroyed object as null even while its reference lives on. Instantiate clones a
    /// GameObject tree in two passes: shallow copies of every object and component first, then
    /// Cloner fills their fields and points references inside the tree at the copies. Only after
    /// that do the copies join GameObject.Live and wake.
    /// </summary>
    public enum HideFlags { None, DontUnloadUnusedAsset }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int nextId;
        [NonSerialized] private int id = ++nextId;
        [NonSerialized] internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal bool Alive => !destroyed;
        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            Engine.ScheduleDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.EngineDestroy();
        }
        /// <summary>
        /// The body is empty, whereas in Unity this keeps the object alive across scene loads, so
        /// here the call has no effect.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Marks the object destroyed; GameObjects and Components extend it.</summary>
        internal virtual void EngineDestroy() => destroyed = true;

        // ---- Find ----
        /// <summary>The live objects of this type on active GameObjects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T t && c.Alive) found.Add(t);
            }
            return found.ToArray();
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Clone(original, null, position, rotation);

        private static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)new Cloner().Copy(original);

            Cloner cloner = new();
            foreach (GameObject go in source.transform.Tree().Select(t => t.gameObject))
            {
                cloner.Map[go] = go.ShallowClone();
                foreach (Component c in go.components) cloner.Map[c] = c.ShallowClone();
            }
            foreach (KeyValuePair<object, object> pair in cloner.Map.ToArray()) cloner.Fill(pair.Key, pair.Value);
            GameObject root = (GameObject)cloner.Map[source];
            root.name = source.name + "(Clone)";
            root.transform.parentTransform = null;
            if (position.HasValue) { root.transform.localPosition = position.Value; root.transform.localRotation = rotation.Value; }
            if (parent != null) root.transform.SetParent(parent, false);
            List<GameObject> made = source.transform.Tree().Select(t => (GameObject)cloner.Map[t.gameObject]).ToList();
            GameObject.Live.AddRange(made);
            root.WakeComponents();
            return (T)cloner.Map[original];
        }

        /// <summary>
        /// A new object of the same type with fresh identity: built by its constructor where it has one
        /// (so fields Unity does not copy keep their initial values), else a memberwise copy. Cloner fills it.
        /// </summary>
        internal Object ShallowClone()
        {
            Object copy = null;
            if (!(this is GameObject))
                try { copy = (Object)Activator.CreateInstance(GetType(), true); } catch (Exception) { }
            if (copy is null) { copy = (Object)MemberwiseClone(); copy.id = ++nextId; copy.destroyed = false; }
            return copy;
        }

        /// <summary>
        /// Copies the fields Unity would serialize: every field of the engine's own types, and elsewhere
        /// the public ones that are not readonly or [NonSerialized], holding primitives, strings, enums,
        /// engine objects, [Serializable] classes and structs, or arrays and lists of those. References to
        /// objects of the cloned tree point at their copies, other engine objects stay shared; every other
        /// field keeps what the constructor gave it.
        /// </summary>
        private sealed class Cloner
        {
            internal readonly Dictionary<object, object> Map = new(ReferenceEqualityComparer.Instance);
            private static readonly Dictionary<Type, FieldInfo[]> Fields = new();
            private static readonly object Keep = new();

            internal Object Copy(Object original)
            {
                Object copy = original.ShallowClone();
                Map[original] = copy;
                Fill(original, copy);
                return copy;
            }

            internal void Fill(object source, object copy)
            {
                foreach (FieldInfo field in FieldsOf(copy.GetType()))
                {
                    object value = Value(field.GetValue(source), IsEngine(field.DeclaringType));
                    if (value != Keep) field.SetValue(copy, value);
                }
            }

            private static bool IsEngine(Type type) => type.Assembly == typeof(Object).Assembly &&
                (type.Namespace?.StartsWith("UnityEngine") == true || type.Namespace?.StartsWith("Unity.") == true || type.Namespace == "TMPro");

#pragma warning disable SYSLIB0050 // [Serializable] still marks the classes Unity copies
            private static bool Serialized(Type type, bool engine) =>
                type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || IsEngine(type) ||
                (type.IsSerializable || engine) && type.Assembly != typeof(object).Assembly;
#pragma warning restore SYSLIB0050

            private object Value(object value, bool engine)
            {
                if (value is null || value is string) return value;
                if (Map.TryGetValue(value, out object mapped)) return mapped;
                if (value is Object) return value;
                Type type = value.GetType();
                if (type.IsPrimitive || type.IsEnum || type.IsValueType && IsEngine(type)) return value;
                if (value is Array array)
                {
                    if (!Serialized(type.GetElementType(), engine)) return Keep;
                    Array copy = (Array)array.Clone();
                    Map[value] = copy;
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Value(array.GetValue(i), engine), i);
                    return copy;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    if (!Serialized(type.GetGenericArguments()[0], engine)) return Keep;
                    IList copy = (IList)Activator.CreateInstance(type);
                    Map[value] = copy;
                    foreach (object item in (IList)value) copy.Add(Value(item, engine));
                    return copy;
                }
                if (engine && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    IDictionary copy = (IDictionary)Activator.CreateInstance(type);
                    Map[value] = copy;
                    foreach (DictionaryEntry entry in (IDictionary)value) copy[entry.Key] = Value(entry.Value, engine);
                    return copy;
                }
                if (!Serialized(type, engine) || value is Delegate) return Keep;
                object plain = null;
                if (!type.IsValueType)
                    try { plain = Activator.CreateInstance(type, true); } catch (Exception) { }
                plain ??= RuntimeCopy(value);
                if (!type.IsValueType) Map[value] = plain;
                Fill(value, plain);
                return plain;
            }

            private static object RuntimeCopy(object value) =>
                typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);

            private static FieldInfo[] FieldsOf(Type type)
            {
                lock (Fields)
                {
                    if (Fields.TryGetValue(type, out FieldInfo[] found)) return found;
                    List<FieldInfo> list = new();
                    // Private fields of types outside the engine are never copied, even when
                    // marked [SerializeField], while Unity's Instantiate copies them. In a clone
                    // such fields keep their constructor values.
                    for (Type t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
#pragma warning disable SYSLIB0050 // [NonSerialized] still marks what Instantiate leaves alone
                        list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || IsEngine(t))));
#pragma warning restore SYSLIB0050
                    if (typeof(Object).IsAssignableFrom(type)) list.Add(typeof(Object).GetField(nameof(objectName), BindingFlags.Instance | BindingFlags.NonPublic));
                    return Fields[type] = list.ToArray();
                }
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// This only runs the constructor, even a non-public one. Unity's CreateInstance also calls
        /// Awake and OnEnable on the new object, which this does not.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
