using System;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
using ZalraRia.Wildblood.Config;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace Wildblood.Tests;

[Collection("Host")]
public class MutationProbe
{
    private readonly ITestOutputHelper output;
    public MutationProbe(ITestOutputHelper output) => this.output = output;

    void State()
    {
        var p = Player.m_localPlayer;
        output.WriteLine("player SE " + string.Join(",", p.GetSEMan().m_statusEffects.Select(e => e.name + ":" + e.m_ttl)) + " armor " + p.GetBodyArmor());
        output.WriteLine("player hp " + p.GetHealth() + " pos " + p.transform.position + " items " + string.Join(",", p.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + "x" + i.m_stack)));
        foreach (var c in Character.GetAllCharacters().Where(c => !c.IsPlayer()))
            output.WriteLine(" " + c.name + " hp " + c.GetHealth() + " pos " + c.transform.position + " dead " + c.IsDead() + " vis " + string.Join("", c.GetComponentsInChildren<UnityEngine.Renderer>(true).Select(r => r.enabled ? "1" : "0")) + " comps " + string.Join(",", c.GetComponents<UnityEngine.Component>().Select(x => x.GetType().Name).Skip(6)));
    }

    static ITestOutputHelper o;
    static void Trace(string type, string method)
    {
        var t = typeof(WildbloodPlugin).Assembly.GetType(type);
        var m = HarmonyLib.AccessTools.Method(t, method);
        new HarmonyLib.Harmony("probe").Patch(m, prefix: new HarmonyLib.HarmonyMethod(typeof(MutationProbe).GetMethod(nameof(Pre), System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static)),
            postfix: m.ReturnType == typeof(void) ? null : new HarmonyLib.HarmonyMethod(typeof(MutationProbe).GetMethod(nameof(Post), System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static)));
    }
    static void Pre(System.Reflection.MethodBase __originalMethod, object[] __args) => o?.WriteLine("  >> " + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name + "(" + string.Join(", ", __args.Select(a => a?.ToString())) + ")");
    static void Post(System.Reflection.MethodBase __originalMethod, object __result) => o?.WriteLine("  << " + __originalMethod.DeclaringType.Name + "." + __originalMethod.Name + " = " + __result);

    [Fact]
    public void Probe()
    {
        using var host = new HostFixture();
        try { Run(host); } finally { o = null; new HarmonyLib.Harmony("probe").UnpatchAll("probe"); }
    }

    void Run(HostFixture host)
    {
        WildbloodPlugin.Settings.Entry(WildbloodSettings.Cheats.CreatureCommands).BoxedValue = true;
        foreach (string line in System.IO.File.ReadAllLines("/tmp/mv/cmds.txt"))
        {
            if (line.StartsWith("#")) continue;
            if (line == "state") { State(); continue; }
            if (line == "patches") { foreach (var m in HarmonyLib.Harmony.GetAllPatchedMethods()) { var i = HarmonyLib.Harmony.GetPatchInfo(m); output.WriteLine("P " + m.DeclaringType?.Name + "." + m.Name + ": " + string.Join(",", i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers).Select(x => x.PatchMethod.DeclaringType.Name).Distinct())); } continue; }
            if (line.StartsWith("trace ")) { var w = line.Split(' '); o = output; Trace(w[1], w[2]); continue; }
            output.WriteLine("> " + line);
            output.WriteLine(host.Run(line));
        }
    }
}
