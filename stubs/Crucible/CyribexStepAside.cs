// Stands in for the framework's step-aside service (Crucible's CyribexStepAside, SourceMod and the
// registry behind Plugin.Services.StepAside): a product declares which other mods it yields to,
// and reports each module that stepped aside; the report is logged and shown as a notice in the
// product's own words (its translation domain and key).
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class SourceMod
    {
        public string Guid { get; }
        public string Name { get; }
        public SourceMod(string guid, string name) { Guid = guid; Name = name; }
    }

    public sealed class StepAsideRegistry
    {
        private readonly Dictionary<string, List<SourceMod>> declared = new Dictionary<string, List<SourceMod>>(StringComparer.Ordinal);
        private readonly List<Tuple<string, string, SourceMod>> reports = new List<Tuple<string, string, SourceMod>>();

        /// <summary>The mods a product declared it yields to.</summary>
        public IEnumerable<SourceMod> Declared(string product) =>
            declared.TryGetValue(product, out List<SourceMod> list) ? list : Enumerable.Empty<SourceMod>();

        /// <summary>Modules reported as stepped aside: product, module and the mod it yields to.</summary>
        public IReadOnlyList<Tuple<string, string, SourceMod>> Reports => reports;

        internal void Declare(string product, IEnumerable<SourceMod> sources) => declared[product] = sources.ToList();

        internal bool Report(string product, string module, SourceMod owner)
        {
            if (reports.Any(r => r.Item1 == product && r.Item2 == module && r.Item3.Guid == owner.Guid)) return false;
            reports.Add(Tuple.Create(product, module, owner));
            return true;
        }
    }

    public static class CyribexStepAside
    {
        public static void Declare(string product, string name, IEnumerable<SourceMod> sources)
        {
            if (sources == null) throw new ArgumentNullException(nameof(sources));
            Plugin.Services.StepAside.Declare(product, sources);
            Plugin.Log?.LogInfo(name + " declares step-aside for " + string.Join(", ", Plugin.Services.StepAside.Declared(product).Select(s => s.Name)) + ".");
        }

        /// <summary>Records a stepped-aside module once and tells the player in the product's words.</summary>
        public static void ReportModule(string product, string module, SourceMod owner, string textDomain = "wildblood", string textKey = "")
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (!Plugin.Services.StepAside.Report(product, module, owner)) return;
            CyribexTranslations words = CyribexTranslations.ForDomain(textDomain);
            string text = words != null && !string.IsNullOrEmpty(textKey) ? words.Format(textKey, new object[] { owner.Name }) : module + " steps aside for " + owner.Name + ".";
            Plugin.Log?.LogInfo(text);
            ProductRegistration registration = Plugin.Services.Find(product);
            if (registration != null && CrucibleUiPlugin.Active)
                KitNotices.Show(registration, new KitNotice(text, KitNoticeKind.CentreBanner, log: false));
        }
    }
}
