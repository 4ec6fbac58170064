using BepInEx.Configuration;
using ZalraRia.Wildblood.Adopted.Config;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Recap;

/// <summary>
/// The recap's key and death notice, read through the settings bridge from the Recap section.
/// Bound on first use, and again when the plug-in's settings are new.
/// </summary>
internal static class RecapSettings
{
  private static WildbloodConfig boundTo;
  private static NativeEntry<KeyboardShortcut> key;
  private static NativeEntry<bool> notice;

  public static NativeEntry<KeyboardShortcut> Key { get { Bind(); return key; } }
  public static NativeEntry<bool> Notice { get { Bind(); return notice; } }

  private static void Bind()
  {
    if (ReferenceEquals(boundTo, Plugin.Settings))
      return;
    NativeConfiguration config = new(Plugin.Settings);
    key = config.Bind(WildbloodSettings.Recap.Section, "Recap key", new KeyboardShortcut(), "Key that opens the death recap.");
    notice = config.Bind(WildbloodSettings.Recap.Section, "Death notice", true, "After a death, say how to open the recap.");
    boundTo = Plugin.Settings;
  }
}
