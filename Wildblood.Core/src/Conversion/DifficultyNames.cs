using System;
using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Conversion
{
    /// <summary>Reads a preset name as the source configs write it ("Very Hard", "veryhard").</summary>
    public static class DifficultyNames
    {
        /// <summary>Spaces and case are ignored; numbers and unknown names are refused.</summary>
        public static bool TryParse(string text, out Difficulty difficulty)
        {
            var name = text?.Replace(" ", "");
            foreach (Difficulty value in Enum.GetValues(typeof(Difficulty)))
            {
                if (string.Equals(value.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    difficulty = value;
                    return true;
                }
            }
            difficulty = default;
            return false;
        }
    }
}
