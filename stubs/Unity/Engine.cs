// Stand-in for Unity's player loop, Time, Debug, Application, Screen and Cursor. The host drives it:
// Engine.Frame(dt) runs one frame (Start once, Update, Invokes and coroutines, LateUpdate, then the
// frame's Destroy calls); Engine.RunFrames(n, dt) and Engine.RunFor(seconds, dt) run several.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        private static readonly List<(Object target, float at)> PendingDestroy = new();

        /// <summary>Runs one frame of dt seconds of game time.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            List<MonoBehaviour> live = Behaviours();
            foreach (MonoBehaviour m in live)
                if (!m.started && Runs(m)) { m.started = true; Send(m, "Start"); }
            foreach (MonoBehaviour m in live) if (Runs(m) && m.started) Send(m, "Update");
            foreach (MonoBehaviour m in live) if (m.Alive && m.gameObject.activeInHierarchy) m.RunScheduled();
            foreach (MonoBehaviour m in live) if (Runs(m) && m.started) Send(m, "LateUpdate");
            FlushDestroyed();
            Input.EndFrame();
        }

        public static void RunFrames(int count, float dt = 1f / 60f) { for (int i = 0; i < count; i++) Frame(dt); }
        public static void RunFor(float seconds, float dt = 1f / 60f) { for (float t = 0; t < seconds; t += dt) Frame(dt); }

        /// <summary>Destroys at once what Destroy queued for this time or earlier.</summary>
        public static void FlushDestroyed()
        {
            var due = PendingDestroy.Where(p => p.at <= Time.time).ToList();
            PendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var (target, _) in due) if (target) target.EngineDestroy();
        }

        /// <summary>Empties the scene at once (every live GameObject destroyed, OnDestroy called) and lets go of keys; time runs on.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.Live.ToList()) if (go && go.transform.parent == null) go.EngineDestroy();
            PendingDestroy.Clear();
            Input.EndFrame();
            Input.ReleaseAll();
        }

        internal static void ScheduleDestroy(Object target, float at) => PendingDestroy.Add((target, at));

        private static bool Runs(MonoBehaviour m) => m.Alive && m.awoken && m.enabled && m.gameObject.activeInHierarchy;

        private static List<MonoBehaviour> Behaviours() =>
            GameObject.Live.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        /// <summary>Calls a parameterless Unity message (Awake, Update, an Invoke target...) if the type has it; exceptions are logged as Unity does.</summary>
        internal static void Send(Behaviour target, string message)
        {
            MethodInfo method = Method(target.GetType(), message);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static MethodInfo Method(Type type, string name)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return Methods[(type, name)] = found;
            }
        }
    }

    public static class Time
    {
        private static double scaled;
        public static float time => (float)scaled;
        public static float deltaTime { get; private set; }
        private static double unscaled;
        public static float unscaledTime => (float)unscaled;
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        /// <summary>Real time is the frames' unscaled time, so runs are repeatable.</summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static double realtimeSinceStartupAsDouble => unscaled;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaled += dt;
            deltaTime = dt;
            scaled += dt;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }

    public enum RuntimePlatform { WindowsPlayer, WindowsServer, LinuxPlayer, LinuxServer }

    public static class Application
    {
        /// <summary>The player build for this machine's system; the host may set it.</summary>
        public static RuntimePlatform platform { get; set; } = OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>No renderer: a capture is a blank texture of the screen's size.</summary>
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
