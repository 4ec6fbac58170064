using System;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
using ZalraRia.Wildblood.Config;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace Wildblood.Tests;

// Scratch probe of helper cm-theft-verify; removed before the report.
[Collection("Host")]
public class CmProbe
{
    private readonly ITestOutputHelper output;
    public CmProbe(ITestOutputHelper output) => this.output = output;

    static object Call(string type, string method, params object[] args) =>
        typeof(WildbloodPlugin).Assembly.GetType(type).GetMethod(method, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(null, args);

    void State()
    {
        foreach (var c in Character.GetAllCharacters())
        {
            var z = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            output.WriteLine(" " + c.name + " hp " + c.GetHealth() + "/" + c.GetMaxHealth() + " pos " + c.transform.position + " enf " + z?.GetBool("wildblood.cm.enforcer") + " rolled " + z?.GetBool("wildblood.cm.modifiers_rolled")
                + " blob " + z?.GetString("wildblood.traits", "-") + " mods " + string.Join(",", (System.Collections.Generic.List<string>)Call("ZalraRia.Wildblood.AdoptedCm.CreatureModifierManager", "StoredModifierKeys", c)));
        }
    }

    [Fact]
    public void Probe()
    {
        if (!System.IO.File.Exists("/tmp/cmtv/cmds.txt")) return;
        using var host = new HostFixture();
        output.WriteLine(host.Started);
        WildbloodPlugin.Settings.Entry(WildbloodSettings.Cheats.CreatureCommands).BoxedValue = true;
        foreach (string line in System.IO.File.ReadAllLines("/tmp/cmtv/cmds.txt"))
        {
            if (line.StartsWith("#")) continue;
            if (line.StartsWith("rules "))
            {
                string path = System.IO.Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml");
                string[] parts = line.Substring(6).Split("=>");
                System.IO.File.WriteAllText(path, System.IO.File.ReadAllText(path).Replace(parts[0].Replace("\\n", "\n"), parts[1].Replace("\\n", "\n")));
                continue;
            }
            if (line.StartsWith("set "))
            {
                string[] p = line.Substring(4).Split('|');
                var entry = host.Session.Plugins.Last().Config;
                foreach (var prop in new[] { p })
                {
                    var e = typeof(BepInEx.Configuration.ConfigFile).GetMethod("Bind", new[] { typeof(string), typeof(string), typeof(string), typeof(string) });
                }
                System.IO.File.AppendAllText("/dev/null", "");
                string cfg = entry.ConfigFilePath;
                var lines = System.IO.File.ReadAllLines(cfg).Select(l => l.StartsWith(p[0] + " = ") ? p[0] + " = " + p[1] : l).ToArray();
                System.IO.File.WriteAllLines(cfg, lines);
                entry.Reload();
                continue;
            }
            if (line == "state") { State(); continue; }
            if (line == "dodge") { Player.m_localPlayer.m_dodgeInvincible = !Player.m_localPlayer.m_dodgeInvincible; continue; }
            output.WriteLine("> " + line);
            output.WriteLine(string.Join("\n", host.Run(line).Split('\n').Where(l => !l.Contains("Karma ") && !l.Contains("hud WildbloodTierKarma"))));
        }
    }
}
