/*
 * Loads per-language JSON translations embedded in the assembly and registers them as one catalog.
 * Lookups and formatting fall back to the key itself when no catalog exists. Tick updates the
 * catalog and bumps LanguageVersion when the active language name changes, which lets cached text
 * elsewhere be reformatted. TopLeft and Centre send messages to Crucible kit notices when the UI
 * plugin and registration are active, and otherwise to the game's MessageHud.
 */
#nullable disable
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using HarmonyLib;
using Jotunn.Utils;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Loot;
using ZalraRia.Wildblood.Integration;

namespace ZalraRia.Wildblood.Runtime;
public static class WildbloodText {
  static string language = "";
  static CyribexTranslations catalog;

  internal static int LanguageVersion { get; private set; }
  internal static long TextRevision => catalog?.Translations.Revision ?? 0;

  public static void Initialize(BepInPlugin metadata, ManualLogSource log) {
    // Languages are keyed case-insensitively, and a language with no embedded resource is skipped.
    // Add throws if Supported lists the same name twice.
    var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var assembly = typeof(WildbloodText).Assembly;
    foreach (string language in CyribexLanguages.Supported) {
      using var stream = assembly.GetManifestResourceStream(
        "Wildblood.localization." + language + ".json");
      if (stream != null) using (var reader = new StreamReader(stream))
          data.Add(language, reader.ReadToEnd());
    }
    catalog = CyribexTranslations.Register(metadata,
      new ProductTranslations("wildblood", data), null, log);
  }

  public static string Text(string key) => catalog?.Text(key) ?? key;
  public static string Format(string key, params object[] arguments) =>
    catalog?.Format(key, arguments) ?? key;

  public static void Tick() {
    catalog?.Update();
    // The language field starts empty, so the first Tick that sees a non-empty name raises the
    // version, for example from 0 to 1. Without a catalog, the name is "English".
    string value = catalog?.Language ?? "English";
    if (value != language) { language = value; LanguageVersion++; }
  }

  public static void Shutdown() {
    catalog?.Dispose();
    catalog = null;
  }

  public static void TopLeft(string text) {
    // Without a MessageHud nothing is shown, even when a kit notice could display it.
    if (MessageHud.instance == null) return;
    var registration = Plugin.Source;
    if (CyribexHeadless.AllowsUi && registration != null && registration.IsActive &&
        CrucibleUiPlugin.Active)
      KitNotices.Show(registration, new KitNotice(text, KitNoticeKind.TopLeft, "", 0, null, true, false, true));
    else
      MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text,
        0, null, false, true);
  }

  public static void Centre(string text, CyribexLog log) {
    // When the UI is not allowed or no MessageHud exists, the text is written to the given log
    // instead of being shown.
    if (CyribexHeadless.AllowsUi && MessageHud.instance != null) {
      var registration = Plugin.Source;
      if (registration != null && registration.IsActive && CrucibleUiPlugin.Active)
        KitNotices.Show(registration, new KitNotice(text, KitNoticeKind.CentreBanner, "", 0, null, true, false, true));
      else
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0,
          null, false, true);
    } else log.Info(text);
  }
}
