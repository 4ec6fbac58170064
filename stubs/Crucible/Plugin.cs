// Stands in for the maker's framework mod (Crucible, loader id com.cyribex.crucible): its plug-in
// and static service facade. A host starts it as the loader would, by adding this component (and
// CrucibleUiPlugin for the UI kit) to a GameObject before the products that depend on it.
using BepInEx;

namespace ZalraRia.Cyribex.Crucible
{
    [BepInPlugin(Guid, "Crucible", "0.3.32")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "com.cyribex.crucible";

        internal static Plugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Log => Instance?.Logger;

        /// <summary>True from the framework's Awake until its OnDestroy.</summary>
        public static bool IsReady { get; private set; }

        /// <summary>Registration, capabilities, operations and step-aside, one set per process: a new
        /// start of the framework (the host's next session) begins with an empty set.</summary>
        public static CrucibleServices Services { get; private set; } = new CrucibleServices();

        /// <summary>Sends operations to the authority.</summary>
        public static RequestClient RequestClient { get; } = new RequestClient();

        /// <summary>The current session facts, read from the game's network and world.</summary>
        public static SessionSnapshot Session => IsReady ? SessionTracker.Current() : SessionSnapshot.Unavailable;

        private void Awake()
        {
            Instance = this;
            Services = new CrucibleServices();
            IsReady = true;
            Logger.LogInfo("Crucible ready.");
        }

        private void OnDestroy()
        {
            IsReady = false;
            if (Instance == this) Instance = null;
        }
    }
}
