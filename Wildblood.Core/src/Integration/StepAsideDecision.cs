using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Integration
{
    // The graceful-gating decision.

    // A module steps aside only when its source declares the same job AND its own settings resolve to
    // that job. Wildblood is optional in both directions: uninstalling it must never cost an
    // installed mod what it had.
    public sealed class StepAsideDecision
    {
        private readonly Dictionary<WildbloodModule, List<ModuleSource>> aside;

        internal StepAsideDecision(Dictionary<WildbloodModule, List<ModuleSource>> aside)
        {
            // The dictionary is kept by reference, so later changes to it would show through
            // SteppedAside and SourcesOf but not through the notices built here.
            this.aside = aside;
            // One line per module, naming every source that acts for it.
            this.Notices = aside.OrderBy(p => p.Key).Select(
                p => new StepAsideNotice(p.Key, string.Join(" and ", p.Value.Select(s => s.Name)))).ToList();
        }

        public bool Any { get { return aside.Count > 0; } }

        public bool SteppedAside(WildbloodModule module) { return aside.ContainsKey(module); }

        public IReadOnlyList<ModuleSource> SourcesOf(WildbloodModule module)
        {
            List<ModuleSource> s;
            // An empty array rather than null for a module that did not step aside.
            return aside.TryGetValue(module, out s) ? s : Array.Empty<ModuleSource>();
        }

        // One per stepped-aside module, in module order.
        public IReadOnlyList<StepAsideNotice> Notices { get; }
    }
}
