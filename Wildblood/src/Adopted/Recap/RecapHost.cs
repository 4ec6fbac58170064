/*
 * Attaches the recap components to a host object and, every frame, updates the recap store and
 * toggles the recap window on its hotkey, running that tick through a guard labelled death recap.
 */
using System;
using ZalraRia.Wildblood.AdoptedLibs.Hotkeys;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.AdoptedLibs.WindowInput;
using ZalraRia.Wildblood.Adopted.Recap.Window;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Recap;

internal sealed class RecapHost : MonoBehaviour
{
  // Cached so that every frame hands the same delegate to the guard.
  private static readonly Action TickOnce = Tick;

  public static void Attach(GameObject host, Harmony harmony)
  {
    GameWindow.Install(harmony);
    // Registers the window's open check and close action with GameWindow.
    GameWindow.Add(() => RecapWindow.IsOpen, RecapWindow.Close);
    host.AddComponent<RecapHost>();
    host.AddComponent<FrameGrabber>();
  }

  private void Update() => Guard.Run("death recap", TickOnce);

  private static void Tick()
  {
    RecapStore.Update();
    // The hotkey only toggles while the inventory GUI exists and neither console nor menu is
    // visible.
    if (Hotkey.Pressed(RecapSettings.Key.Raw) && InventoryGui.instance != null && !Console.IsVisible() && !Menu.IsVisible())
      RecapWindow.Toggle();
  }
}
