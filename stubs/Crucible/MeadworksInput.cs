// Stands in for the framework's input service (Crucible's MeadworksInput, InputContext, PadButton
// and GamepadMap): keyboard shortcuts read through the engine stand-in's Input, gamepad buttons
// that the host presses (PressPad / ReleasePad), and the contexts in which a product may react.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Cyribex.Crucible
{
    public enum InputContext { Normal, Gameplay, Menu }

    public enum PadButton { A, B, X, Y, LeftBumper, RightBumper, LeftTrigger, RightTrigger, Back, Start, LeftStick, RightStick, DpadUp, DpadDown, DpadLeft, DpadRight }

    public static class GamepadMap
    {
        /// <summary>A button by its name, ignoring case.</summary>
        public static bool TryParse(string name, out PadButton button)
        {
            button = default;
            return !int.TryParse(name, out _) && Enum.TryParse(name, true, out button) && Enum.IsDefined(typeof(PadButton), button);
        }
    }

    public static class MeadworksInput
    {
        private static readonly HashSet<PadButton> held = new HashSet<PadButton>();
        private static readonly Dictionary<PadButton, int> downAt = new Dictionary<PadButton, int>();

        /// <summary>The player is typing into the game's console, so no product reacts to keys.</summary>
        public static bool Typing => global::Console.IsVisible();

        /// <summary>The last input came from a gamepad.</summary>
        public static bool GamepadActive { get; private set; }

        /// <summary>Host: the player presses a pad button; it is down during the next frame and held until released.</summary>
        public static void PressPad(PadButton button)
        {
            GamepadActive = true;
            if (held.Add(button)) downAt[button] = Time.frameCount + 1;
        }

        /// <summary>Host: the player lets a pad button go.</summary>
        public static void ReleasePad(PadButton button) { held.Remove(button); downAt.Remove(button); }

        /// <summary>Menu and Normal need only that nobody types; Gameplay also that no kit window is open.</summary>
        public static bool Allows(InputContext context) =>
            !Typing && (context != InputContext.Gameplay || !KitWindows.AnyOpen);

        public static bool Pressed(KeyboardShortcut shortcut, InputContext context)
        {
            if (!Allows(context) || shortcut.MainKey == KeyCode.None || !shortcut.IsDown()) return false;
            GamepadActive = false;
            return true;
        }

        public static bool PadDown(PadButton button) => downAt.TryGetValue(button, out int frame) && frame == Time.frameCount;

        public static bool PadHeld(PadButton button) => held.Contains(button);

        /// <summary>Takes the button's down edge so no one else sees it this frame.</summary>
        public static void PadConsume(PadButton button) => downAt.Remove(button);
    }
}
