// Stand-in for UnityEngine.Input and KeyCode: key state that the host sets (Input.Press / Input.Release);
// a key pressed is "down" until the end of the next Engine.Frame and held until released.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow, BackQuote, Minus, Equals, Comma, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadEnter,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new(), Down = new();

        /// <summary>Host: the player presses a key (down this frame, held until Release).</summary>
        public static void Press(KeyCode key) { if (Held.Add(key)) Down.Add(key); }
        /// <summary>Host: the player lets a key go.</summary>
        public static void Release(KeyCode key) => Held.Remove(key);

        internal static void EndFrame() => Down.Clear();
        internal static void ReleaseAll() => Held.Clear();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }
}
