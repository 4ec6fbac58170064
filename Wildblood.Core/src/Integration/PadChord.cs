using System;
using System.Collections.Generic;

namespace ZalraRia.Wildblood.Integration
{
    // Pure pad-chord resolution for the Edge chain.

    // The game binds unmapped chord buttons in a hidden main-menu transport, and the shared input
    // guard does not clear buttonDown on that path, so a stale press edge can look fresh.
    // Shared by Wildblood.Game (Hotbar) and Edge.Game so the two implementations cannot drift.
    public static class PadChord
    {
        public const int MaxButtons = 16;

        // '+'-joined slots are simultaneous. The first unresolvable or repeated slot voids
        // the whole binding rather than leaving a degraded chord.
        public static IReadOnlyList<T> Parse<T>(string text, PadButtonParser<T> parse)
        {
            // Text over 256 characters is refused before splitting.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 256) return Array.Empty<T>();
            string[] slots = text.Split('+');
            // Caps the chord at 16 buttons; "A+B" gives two slots, "A++B" an empty slot the parser
            // must reject.
            if (slots.Length > MaxButtons) return Array.Empty<T>();
            var result = new List<T>();
            foreach (string slot in slots)
            {
                T button;
                // A repeat such as "A+A" voids the binding rather than collapsing to one button.
                if (!parse(slot.Trim(), out button) || result.Contains(button)) return Array.Empty<T>();
                result.Add(button);
            }
            return result.AsReadOnly();
        }

        // Ignored lifecycles cannot consume chord buttons, or a grip button deliberately shared
        // with another mod would repeatedly clear that mod's own press edge.
        public static bool Pressed<T>(
            IReadOnlyList<T> chord,
            bool active,
            bool allowed,
            Func<T, bool> held,
            Func<T, bool> down,
            Action<T> consume)
        {
            // Refusing here also skips consume, so a disallowed lifecycle never clears another
            // mod's press edge.
            if (!active || !allowed || chord.Count == 0) return false;
            bool edge = false;
            foreach (T button in chord)
            {
                // Every button must be held; at least one must have its down edge this frame.
                if (!held(button)) return false;
                edge |= down(button);
            }
            if (!edge) return false;
            // Consume every button, not only the button that completed the edge: otherwise the
            // button that started two frames earlier still carries its own stale down latch.
            foreach (T button in chord) consume(button);
            return true;
        }
    }
}
