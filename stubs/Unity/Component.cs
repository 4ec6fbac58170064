// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: components live on a GameObject;
// MonoBehaviours get Awake/OnEnable on AddComponent, Start/Update/LateUpdate from Engine.Frame,
// Invoke/InvokeRepeating and coroutines (yield null, WaitForSeconds, nested IEnumerator/Coroutine)
// run by the same loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

        internal override void EngineDestroy()
        {
            if (!Alive) return;
            // Unity refuses to destroy a Transform and logs an error, while this stub destroys the
            // whole GameObject instead.
            if (this is Transform) { gameObject.EngineDestroy(); return; }
            if (this is Behaviour b && b.enabled && gameObject.activeInHierarchy) Engine.Send(b, "OnDisable");
            if (this is MonoBehaviour m && m.awoken) Engine.Send(m, "OnDestroy");
            destroyed = true;
            gameObject.components.RemoveAll(c => ReferenceEquals(c, this));
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour m && m.awoken && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => Alive && isEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool started;
        [NonSerialized] internal List<Coroutine> coroutines;
        [NonSerialized] internal List<(string method, float at, float repeat)> invokes;

        /// <summary>Awake once, then OnEnable when enabled: what Unity does when the component turns live.</summary>
        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Engine.Send(this, "Awake");
            }
            if (Alive && enabled) Engine.Send(this, "OnEnable");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity refuses to start a coroutine on a GameObject that is not active and logs an
            // error, while this stub never checks and starts it anyway.
            if (routine == null) throw new NullReferenceException("routine is null");
            Coroutine coroutine = new(routine);
            (coroutines ??= new()).Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void Invoke(string methodName, float time) => (invokes ??= new()).Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => (invokes ??= new()).Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke(string methodName) => invokes?.RemoveAll(i => i.method == methodName);

        /// <summary>One frame's share of Invokes and coroutines, run after Update.</summary>
        internal void RunScheduled()
        {
            if (invokes != null)
                for (int i = 0; i < invokes.Count; i++)
                {
                    var (method, at, repeat) = invokes[i];
                    if (at > Time.time) continue;
                    if (repeat < 0) invokes.RemoveAt(i--);
                    else invokes[i] = (method, at + Math.Max(repeat, 0.0001f), repeat);
                    Engine.Send(this, method);
                    if (!Alive || invokes == null) return;
                }
            if (coroutines == null) return;
            foreach (Coroutine c in coroutines.ToList()) if (!c.done && Alive) c.Step();
            coroutines.RemoveAll(c => c.done);
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>Resumes with the next frame's step, as nothing is drawn in between.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A running IEnumerator; each Step resumes it once its current yield is satisfied.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new();
        private object waitingOn;
        private float resumeAt;
        private int yieldedFrame = -1;
        internal bool done;

        internal Coroutine(IEnumerator routine) => stack.Push(routine);

        internal void Step()
        {
            if (yieldedFrame == Time.frameCount) return;
            if (waitingOn is Coroutine inner && !inner.done) return;
            if (waitingOn is WaitForSeconds && Time.time < resumeAt) return;
            waitingOn = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waitingOn = current;
                yieldedFrame = Time.frameCount;
                if (current is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
                if (current is Coroutine c && c.done) continue;
                return;
            }
            done = true;
        }
    }
}
