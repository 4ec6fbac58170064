using System;
using System.Globalization;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Loot;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Runtime {

public sealed partial class WildbloodConfig {

	/// <summary>
	/// A world override in its canonical form: parsed, upgraded and normalized by the same rules
	/// ResolveWorld reads it with, then written invariantly; null when the text does not parse.
	/// </summary>
	static string CanonicalWorldText(WildbloodSetting setting, string text) => setting switch {
		WildbloodSetting<bool> boolean => Canonical(boolean, text),
		WildbloodSetting<int> integer => Canonical(integer, text),
		WildbloodSetting<float> single => Canonical(single, text),
		WildbloodSetting<string> words => Canonical(words, text == null ? null : DefaultUpgrades.Upgrade(words, text) ?? text),
		WildbloodSetting<Difficulty> regionDifficulty => Canonical(regionDifficulty, text),
		WildbloodSetting<StarMode> starMode => Canonical(starMode, text),
		WildbloodSetting<ModifierCap> modifierCap => Canonical(modifierCap, text),
		WildbloodSetting<LootMode> lootMode => Canonical(lootMode, text),
		WildbloodSetting<KarmaMode> karmaMode => Canonical(karmaMode, text),
		WildbloodSetting<IconLayout> iconLayout => Canonical(iconLayout, text),
		_ => throw new NotSupportedException(setting.Id + ": unsupported World value type " + setting.ValueType.Name + ".")
	};

	static string Canonical<T>(WildbloodSetting<T> setting, string text) =>
		text != null && WorldSettings.TryParse(text, out T parsed)
			? Convert.ToString(setting.Normalize(parsed), CultureInfo.InvariantCulture)
			: null;
}
}
