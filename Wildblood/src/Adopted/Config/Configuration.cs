namespace ZalraRia.Wildblood.Adopted.Config {
    /// <summary>
    /// The adopted code's display entries, bound once at start through the Wildblood settings
    /// bridge; each read goes to the live setting.
    /// </summary>
    public static class Configuration {
        public static NativeEntry<bool> ShowTraitNames { get; private set; }
        public static NativeEntry<bool> TraitNamesAboveName { get; private set; }
        public static NativeEntry<float> NameplateDistance { get; private set; }

        public static void BindAll(NativeConfiguration config) {
            ShowTraitNames = config.Bind("10 - Display", "Show trait names", true, "Mutation words before creature names.");
            TraitNamesAboveName = config.Bind("10 - Display", "Trait names above creature name", true, "Trait words on their own line above the name.");
            NameplateDistance = config.Bind("10 - Display", "Nameplate distance", 0f, "Meters at which nameplates show; 0 keeps the game's.");
        }
    }
}
