using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Integration
{
    // Whether Wildblood's own copy acts: it hands off when Edge or EliteCreaturesReborn
    // is installed.
    public static class LoadedWeaponOwnership
    {
        // Edge's GUID, quoted out of its own shipped BepInPlugin attribute. Quoted once rather
        // than imported: Edge's source is not a dependency this mod takes.
        public const string EdgeGuid = "com.cyribex.edge";

        public static bool WildbloodActs(IEnumerable<string> installedGuids)
        {
            if (installedGuids == null)
                throw new ArgumentNullException("installedGuids");
            // Ordinal match; unlike Decide, null entries need no filtering because string.Equals
            // accepts null.
            return !installedGuids.Any(g =>
                string.Equals(g, EdgeGuid, StringComparison.Ordinal) ||
                string.Equals(g, ModuleStepAside.EliteCreaturesReborn.Guid, StringComparison.Ordinal));
        }
    }
}
