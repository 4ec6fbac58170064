// Stand-in for BepInEx.Configuration.KeyboardShortcut: a main key plus modifiers, its text form
// ("F5 + LeftControl", main key first) and its pressed state read from UnityEngine.Input, which the host sets.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new();
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // BepInEx throws ArgumentException when the main key is KeyCode.None but modifiers are
            // given. This stub accepts that case and keeps the modifiers.
            allKeys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        private KeyCode[] Keys => allKeys ?? new[] { KeyCode.None };
        public KeyCode MainKey => Keys[0];
        public IEnumerable<KeyCode> Modifiers => Keys.Skip(1);

        /// <summary>Reads "Main + Modifier + ..." (key names, any case); anything unreadable gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = (str ?? "").Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (ArgumentException e)
            {
                Console.WriteLine("[Error  :   BepInEx] Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", Keys);

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();
        /// <summary>
        /// This only checks that the listed modifiers are held. BepInEx also requires that no other
        /// modifier key is held, so Ctrl+Shift+F5 counts as Ctrl+F5 here but not there.
        /// </summary>
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));
        public bool Equals(KeyboardShortcut other) => Keys.SequenceEqual(other.Keys);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Keys.Aggregate(17, (h, k) => h * 31 + (int)k);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
