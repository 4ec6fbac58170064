namespace ZalraRia.Wildblood.Integration
{
    // The chat line the game layer prints when a module stands down.
    public readonly struct StepAsideNotice
    {
        public StepAsideNotice(WildbloodModule module, string sourceNames)
        {
            Module = module;
            SourceNames = sourceNames;
        }

        public WildbloodModule Module { get; }
        public string SourceNames { get; }

        // Stable and unique to the module.
        public string Key { get { return "step_aside_" + Module.ToString().ToLowerInvariant(); } }
    }
}
