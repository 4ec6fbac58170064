using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;
using Xunit.Abstractions;

namespace Wildblood.Tests;

[Collection("Host")]
public class StartTests
{
    private readonly ITestOutputHelper output;
    public StartTests(ITestOutputHelper output) => this.output = output;

    [Fact]
    public void Yaml()
    {
        foreach (var t in new[]{"a: 1\nmax mutations: [oops\n\nb: 2\n", "a: 1\nb: [1, 2\n", "a: {x: 1\n", "a: 1\n  b: 2\n", "a: [1\nc: 3\n"}) {
        var pr = new YamlDotNet.Core.Parser(new StringReader(t));
        try { var st = new YamlDotNet.RepresentationModel.YamlStream(); st.Load(pr); output.WriteLine("ok"); }
        catch (Exception e) { output.WriteLine(e.GetType().FullName + ": " + e.Message + " current " + pr.Current?.Start + " " + pr.Current); } }
    }

    [Fact]
    public void Probe()
    {
        using var host = new HostFixture();
        var wb = host.Session.Plugins.Single(p => p.GetType().FullName == "ZalraRia.Wildblood.Runtime.Plugin");
        string cfg = wb.Config.ConfigFilePath;
        output.WriteLine(host.Run("spawns off"));
        foreach (var p in ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.GetType().GetField("entries", BindingFlags.NonPublic|BindingFlags.Instance)!.GetValue(ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities) as System.Collections.IEnumerable)
        { var m = (ZalraRia.Cyribex.Crucible.CapabilityMetadata)p; output.WriteLine("cap " + m.Owner + " " + m.Id + " " + m.Version); }
        // J2 cheats
        output.WriteLine(host.Run("wildblood spawn"));
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Creature Commands = false", "Creature Commands = true").Replace("Health Per Extra Player = 30", "Health Per Extra Player = 50").Replace("Difficulty = Medium", "Difficulty = Custom"));
        wb.Config.Reload();
        output.WriteLine(host.Run("wildblood spawn"));
        output.WriteLine("scale " + Game.instance.m_healthScalePerPlayer);
        // per world
        output.WriteLine(host.Run("wildblood tier"));
        output.WriteLine("set " + ZalraRia.Cyribex.Crucible.CyribexWorldSettings.Set("mw.wildblood.world_tier.override", "3"));
        output.WriteLine(host.Run("wildblood tier"));
        // rules
        string rules = Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml");
        string text = File.ReadAllText(rules);
        File.WriteAllText(rules, text.Replace("star chances:    [73, 10, 10, 5, 1, 1]", "star chances:    [0, 0, 0, 0, 0, 100]"));
        output.WriteLine(host.Run("wait 3"));
        output.WriteLine(host.Run("spawn Boar 3 1"));
        output.WriteLine(host.Run("nearby"));
        output.WriteLine(host.Run("killall"));
        File.WriteAllText(rules, text.Replace("star chances:    [73, 10, 10, 5, 1, 1]", "star chances:    [0, 0, 0, 0, 0, 100]").Replace("max mutations: 1", "max mutations: [oops"));
        output.WriteLine(host.Run("wait 3"));
        output.WriteLine(host.Run("spawn Boar 3 1"));
        output.WriteLine(host.Run("nearby"));
        var df = ZalraRia.Cyribex.Crucible.CyribexDataFiles.Registered.Single(f => f.Product == "com.cyribex.wildblood");
        string open = ZalraRia.Cyribex.Crucible.CyribexDataFiles.Open(df);
        output.WriteLine("open len " + open.Length + " broken? " + open.Contains("[oops"));
        bool ok = ZalraRia.Cyribex.Crucible.CyribexDataFiles.Edit(df, text, out var errs);
        output.WriteLine("edit " + ok + " " + string.Join(";", errs));
        ok = ZalraRia.Cyribex.Crucible.CyribexDataFiles.Edit(df, text.Replace("max mutations: 1", "max mutations: [x"), out errs);
        output.WriteLine("edit bad " + ok + " " + string.Join(";", errs));
    }
}
