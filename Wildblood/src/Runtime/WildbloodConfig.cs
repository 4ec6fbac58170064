/*
 * Binds every declared Wildblood setting into a BepInEx ConfigFile and answers runtime reads with
 * the value that currently applies. Bind builds the instance: its constructor binds each setting
 * with per-set saving paused, then saves once, and Bind afterwards tracks non-Local entries for
 * blocking. Get dispatches on scope. Cheat values go through the cheat lock, and
 * ServerAuthoritative values through Cyribex' effective value. World values also take the
 * per-world text of their binding, while Local values are read straight from the entry. Shutdown
 * disposes world bindings, untracks entries and empties both dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Loot;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Runtime {

/// <summary>
/// The product's view of its bound entries, default upgrades and authoritative resolution.
/// </summary>
public sealed partial class WildbloodConfig {

	/// <summary>
	/// Product id shared by the tracking, blocking, authority and world registration calls, so all
	/// of them are keyed by this one value.
	/// </summary>
	const string Product = "com.cyribex.wildblood";

	/// <summary>
	/// Arguments are checked before anything is bound, so a null file or log leaves nothing
	/// registered.
	/// </summary>
	public static WildbloodConfig Bind(ConfigFile file, CyribexLog log) {
		if (file == null) throw new ArgumentNullException(nameof(file));
		if (log == null) throw new ArgumentNullException(nameof(log));
		var bound = new WildbloodConfig(file);
		// Only non-Local settings are tracked for blocking; Local entries stay outside
		// CyribexBlockedOptions.
		foreach (var pair in bound.entries.Where(p => p.Key.Scope != SettingScope.Local))
			CyribexBlockedOptions.Track(Product, pair.Value, Map(pair.Key.Scope), true);
		log.Verbose("Configuration bound: " + Count(SettingScope.Local) + " Local, " +
			Count(SettingScope.ServerAuthoritative) + " ServerAuthoritative, " + Count(SettingScope.World) + " World, " +
			Count(SettingScope.Cheat) + " Cheat.");
		return bound;
	}

	/// <summary>
	/// Our four scopes collapse onto Cyribex' three: World settings are server-authoritative.
	/// </summary>
	public static ConfigScope Map(SettingScope scope) => scope switch {
		SettingScope.Local => ConfigScope.Local,
		SettingScope.ServerAuthoritative => ConfigScope.ServerAuthoritative,
		SettingScope.World => ConfigScope.ServerAuthoritative,
		SettingScope.Cheat => ConfigScope.Cheat,
		_ => throw new ArgumentException("Unknown scope.", nameof(scope))
	};

	// --- Runtime access -------------------------------------------------------------

	public ConfigEntryBase Entry(WildbloodSetting setting) {
		// A setting this instance did not bind throws ArgumentException rather than yielding null;
		// after Shutdown that holds for every setting.
		if (!entries.TryGetValue(setting ?? throw new ArgumentNullException(nameof(setting)), out var entry))
			throw new ArgumentException("Not a Wildblood setting.", nameof(setting));
		return entry;
	}

	/// <summary>
	/// The value to use right now: server-authoritative and World settings follow the server,
	/// cheats follow the file lock.
	/// </summary>
	public T Get<T>(WildbloodSetting<T> setting) {
		// Shortcut settings are declared as string but bound as KeyboardShortcut, so the cast
		// below would fail for them; they are rejected early with a pointer to Shortcut.
		if (Shortcuts.Contains(setting))
			throw new ArgumentException(setting.Id + " is a keyboard shortcut; use Shortcut.", nameof(setting));
		var entry = (ConfigEntry<T>)Entry(setting);
		// World starts from the same server-authoritative value as ServerAuthoritative, then hands
		// it with the slot's world text to ResolveWorld. Cheat values are not passed through
		// Normalize. The discard arm covers Local.
		return setting.Scope switch {
			SettingScope.Cheat => WildbloodCheats.Effective(setting, CheatLocked(), entry.Value),
			SettingScope.ServerAuthoritative =>
				setting.Normalize(CyribexConfig.Effective(entry, Product, ConfigScope.ServerAuthoritative, setting.Default)),
			SettingScope.World => ResolveWorld(
				setting,
				worldBindings[setting].WorldText,
				setting.Normalize(CyribexConfig.Effective(entry, Product, ConfigScope.ServerAuthoritative, setting.Default))),
			_ => setting.Normalize(entry.Value)
		};
	}

	/// <summary>Keyboard shortcuts are stored as KeyboardShortcut entries, not as their string default.</summary>
	public KeyboardShortcut Shortcut(WildbloodSetting<string> setting) {
		if (!Shortcuts.Contains(setting))
			throw new ArgumentException(setting.Id + " is not a keyboard shortcut.", nameof(setting));
		// The cast holds because BindSetting binds every setting in Shortcuts as
		// ConfigEntry<KeyboardShortcut>.
		return ((ConfigEntry<KeyboardShortcut>)Entry(setting)).Value;
	}

	/// <summary>Every World slot, ordered by key, in a keyed and length-delimited string.</summary>
	internal string WorldValuesStamp {
		get {
			// Each slot is written as keyLength:key=valueLength:value; and a null value gets
			// length -1, so null and empty differ and no text can run into the next slot. For
			// example, key "ab" with value "x" gives 2:ab=1:x;. Ordinal ordering makes the result
			// independent of dictionary order.
			var text = new System.Text.StringBuilder();
			foreach (var pair in worldBindings.OrderBy(pair => pair.Value.Key, StringComparer.Ordinal)) {
				string key = pair.Value.Key;
				string value = pair.Value.WorldText;
				text.Append(key.Length).Append(':').Append(key).Append('=');
				text.Append(value == null ? -1 : value.Length).Append(':');
				if (value != null) text.Append(value);
				text.Append(';');
			}
			return text.ToString();
		}
	}

	internal WorldSettingBinding WorldBinding(WildbloodSetting setting) {
		// Only World-scope settings have bindings, so any other setting throws here.
		if (!worldBindings.TryGetValue(setting, out var binding))
			throw new ArgumentException("Not a bound World setting.", nameof(setting));
		return binding;
	}

	/// <summary>
	/// Each access reads all four cheat settings afresh and checks the cheat lock once, passing it
	/// in.
	/// </summary>
	public DropMultipliers Multipliers => WildbloodCheats.Multipliers(
		CheatLocked(),
		Get(WildbloodSettings.Cheats.DropMultipliers),
		Get(WildbloodSettings.Cheats.CreatureDropMultiplier),
		Get(WildbloodSettings.Cheats.BossDropMultiplier),
		Get(WildbloodSettings.Cheats.TrophyDropMultiplier));

	public bool TryUseCheat(WildbloodSetting cheat, string label = null) {
		// Only Cheat-scoped settings are accepted; whether the use is allowed is decided by
		// CyribexBlockedOptions for this product and the cheat's Id.
		if (cheat == null || cheat.Scope != SettingScope.Cheat)
			throw new ArgumentException("Expected a Wildblood cheat.", nameof(cheat));
		return CyribexBlockedOptions.TryUse(Product, cheat.Id, ConfigScope.Cheat, label, true);
	}

	public void Shutdown() {
		// After this, Entry, Get, Shortcut and WorldBinding throw ArgumentException, because both
		// dictionaries are empty.
		ReleaseWorldBindings();
		foreach (var entry in entries.Values) CyribexBlockedOptions.Untrack(entry);
		entries.Clear();
	}

	// --- Internals ------------------------------------------------------------------

	readonly Dictionary<WildbloodSetting, ConfigEntryBase> entries = new();
	/// <summary>
	/// Holds only World-scope settings, added in Bind&lt;T&gt;; entries holds every bound setting,
	/// including shortcuts.
	/// </summary>
	readonly Dictionary<WildbloodSetting, WorldSettingBinding> worldBindings = new();
	/// <summary>
	/// Static and shared by all instances; membership decides both the entry type BindSetting
	/// creates and whether Get or Shortcut may read the setting.
	/// </summary>
	static readonly HashSet<WildbloodSetting> Shortcuts = BuildShortcuts();

	static HashSet<WildbloodSetting> BuildShortcuts() {
		_ = WildbloodSettings.All;
		return new HashSet<WildbloodSetting> {
			WildbloodSettings.Display.LoreWindowKey, WildbloodSettings.Recap.RecapKey
		};
	}
	readonly ConfigFile file;

	WildbloodConfig(ConfigFile file) {
		this.file = file;
		// Saving on every set is paused while binding, so the file is written once by the Save
		// below, including any values Upgrade changed. The finally restores the caller's flag even
		// when binding throws.
		bool saveBefore = file.SaveOnConfigSet;
		file.SaveOnConfigSet = false;
		try {
			foreach (var setting in WildbloodSettings.All) BindSetting(setting);
		} catch {
			// World registrations made before a failure are disposed before rethrowing, so none
			// outlive the instance that failed to build.
			ReleaseWorldBindings();
			throw;
		} finally {
			file.SaveOnConfigSet = saveBefore;
		}
		try {
			file.Save();
		} catch {
			ReleaseWorldBindings();
			throw;
		}
	}

	void ReleaseWorldBindings() {
		foreach (var binding in worldBindings.Values) binding.Dispose();
		worldBindings.Clear();
	}

	/// <summary>
	/// Cheats count as locked only when the authority decision comes from the locked file. Every
	/// other source leaves them unlocked. The decision is made again on each call.
	/// </summary>
	static bool CheatLocked() =>
		CyribexAuthority.Decide(Product, ConfigScope.Cheat).Source == ConfigValueSource.FileLocked;

	void BindSetting(WildbloodSetting setting) {
		ConfigEntryBase entry;
		if (Shortcuts.Contains(setting)) {
			// Shortcut defaults are stored as strings, and an empty string maps to
			// KeyboardShortcut.Empty instead of being deserialized.
			string shortcut = (string)setting.DefaultValue;
			entry = CyribexConfig.Bind<KeyboardShortcut>(file, setting.Section, setting.Key,
				shortcut == "" ? KeyboardShortcut.Empty : KeyboardShortcut.Deserialize(shortcut),
				Describe(setting, null), Map(setting.Scope));
		} else {
			// Only int and float settings carry a Minimum and Maximum range, and only strings go
			// through Upgrade. Any other value type throws NotSupportedException, so a new enum
			// type must be added both here and in ResolveWorld.
			entry = setting is WildbloodSetting<bool> boolean
				? Bind(boolean, null)
				: setting is WildbloodSetting<int> integer
					? Bind(integer, new AcceptableValueRange<int>((int)integer.Minimum, (int)integer.Maximum))
					: setting is WildbloodSetting<float> single
						? Bind(single, new AcceptableValueRange<float>((float)single.Minimum, (float)single.Maximum))
						: setting is WildbloodSetting<string> text
							? Upgrade(text, Bind(text, null))
							: setting is WildbloodSetting<Difficulty> regionDifficulty
								? Bind(regionDifficulty, null)
								: setting is WildbloodSetting<StarMode> starMode
									? Bind(starMode, null)
									: setting is WildbloodSetting<ModifierCap> modifierCap
										? Bind(modifierCap, null)
										: setting is WildbloodSetting<LootMode> lootMode
											? Bind(lootMode, null)
											: setting is WildbloodSetting<KarmaMode> karmaMode
												? Bind(karmaMode, null)
												: setting is WildbloodSetting<IconLayout> iconLayout
													? Bind(iconLayout, null)
													: throw new NotSupportedException(
														setting.Id + ": unsupported value type " +
														setting.ValueType.Name + ".");
		}
		// A setting listed twice in All makes Add throw, and the constructor then releases world
		// bindings and rethrows.
		entries.Add(setting, entry);
	}

	// A saved earlier default is replaced by the current one; a customized list is kept and only
	// reported when it lacks the Deep North boss.
	static ConfigEntry<string> Upgrade(WildbloodSetting<string> setting, ConfigEntry<string> entry) {
		// A null result means no replacement applies. A non-null one overwrites the stored value
		// in place.
		string upgrade = DefaultUpgrades.Upgrade(setting, entry.Value);
		if (upgrade != null) {
			entry.Value = upgrade;
			Plugin.NativeLogger?.LogInfo(setting.Section + " / " + setting.Key +
				": saved earlier default updated to \"" + upgrade + "\".");
		} else if (DefaultUpgrades.MissesDeepNorth(setting, entry.Value)) {
			// This branch only logs; the customized value is left as it is.
			Plugin.NativeLogger?.LogInfo(setting.Section + " / " + setting.Key +
				": customized list kept; add defeated_frozenking_p3" +
				" to count Kall Fimbulbringer toward the world tier.");
		}
		return entry;
	}

	ConfigDescription Describe(
		WildbloodSetting setting, AcceptableValueBase acceptable, string text = null) {
		// The dependency lambdas call Get lazily, so the section switch is read when availability
		// is evaluated, not at bind time. With no dependency, the tags array is empty.
		ConfigDependency availability = null;
		// The AI and horde options only matter while their section's switch is on.
		if (ReferenceEquals(setting, WildbloodSettings.AI.Interval) ||
			ReferenceEquals(setting, WildbloodSettings.AI.Chance) ||
			ReferenceEquals(setting, WildbloodSettings.AI.Hold))
			availability = new ConfigDependency(
				() => Get(WildbloodSettings.AI.Enabled),
				() => "Requires " + WildbloodSettings.AI.Enabled.Section + ": " + WildbloodSettings.AI.Enabled.Key + ".");
		if (ReferenceEquals(setting, WildbloodSettings.Horde.SpawnMultiplier) ||
			ReferenceEquals(setting, WildbloodSettings.Horde.HealthMultiplier) ||
			ReferenceEquals(setting, WildbloodSettings.Horde.AttackMultiplier))
			availability = new ConfigDependency(
				() => Get(WildbloodSettings.Horde.Enabled),
				() => "Requires " + WildbloodSettings.Horde.Enabled.Section + ": " + WildbloodSettings.Horde.Enabled.Key + ".");
		if (ReferenceEquals(setting, WildbloodSettings.Display.TraitNamesAboveName))
			availability = new ConfigDependency(
				() => Get(WildbloodSettings.Display.ShowTraitNames),
				() => "Requires " + WildbloodSettings.Display.ShowTraitNames.Section + ": " +
					WildbloodSettings.Display.ShowTraitNames.Key + ".");
		return new ConfigDescription(text ?? setting.Description, acceptable,
			availability == null ? Array.Empty<object>() : new object[] { availability });
	}

	ConfigEntry<T> Bind<T>(WildbloodSetting<T> setting, AcceptableValueBase acceptable) {
		// Cheats are bound through BindCheat with their Safe value and plain description, so they
		// get neither Default nor Describe's dependency tags.
		var entry = setting.Scope == SettingScope.Cheat
			? CyribexConfig.BindCheat(
				file, setting.Section, setting.Key, setting.Safe, setting.Description, acceptable)
			: CyribexConfig.Bind(
				file, setting.Section, setting.Key, setting.Default, Describe(setting, acceptable),
				Map(setting.Scope));
		// World settings are also registered for their per-world value.
		if (setting.Scope == SettingScope.World) {
			// The registration gets the same entry kept in entries, and a callback that hands each
			// world text to CanonicalWorldText for this setting.
			worldBindings.Add(setting, CyribexWorldSettings.Register(Product, WorldSettings.Key(setting), entry,
				text => CanonicalWorldText(setting, text)));
		}
		return entry;
	}

	static T ResolveWorld<T>(WildbloodSetting<T> setting, string worldText, T configValue) {
		// Pattern matching picks the concrete value type. The casts through object convert T to
		// that type and back, and only Item1 of each result is kept. String world text first
		// passes through DefaultUpgrades.Upgrade, so a stored earlier default is upgraded the same
		// way as the config entry.
		object value = setting switch {
			WildbloodSetting<bool> boolean => WorldSettings.Resolve(boolean, worldText, (bool)(object)configValue).Item1,
			WildbloodSetting<int> integer => WorldSettings.Resolve(integer, worldText, (int)(object)configValue).Item1,
			WildbloodSetting<float> single => WorldSettings.Resolve(single, worldText, (float)(object)configValue).Item1,
			WildbloodSetting<string> text => WorldSettings.ResolveText(text,
					DefaultUpgrades.Upgrade(text, worldText) ?? worldText, (string)(object)configValue).Item1,
			WildbloodSetting<Difficulty> regionDifficulty =>
				WorldSettings.Resolve(regionDifficulty, worldText, (Difficulty)(object)configValue).Item1,
			WildbloodSetting<StarMode> starMode =>
				WorldSettings.Resolve(starMode, worldText, (StarMode)(object)configValue).Item1,
			WildbloodSetting<ModifierCap> modifierCap =>
				WorldSettings.Resolve(modifierCap, worldText, (ModifierCap)(object)configValue).Item1,
			WildbloodSetting<LootMode> lootMode =>
				WorldSettings.Resolve(lootMode, worldText, (LootMode)(object)configValue).Item1,
				WildbloodSetting<KarmaMode> karmaMode =>
					WorldSettings.Resolve(karmaMode, worldText, (KarmaMode)(object)configValue).Item1,
				WildbloodSetting<IconLayout> iconLayout =>
					WorldSettings.Resolve(iconLayout, worldText, (IconLayout)(object)configValue).Item1,
				_ => throw new NotSupportedException(setting.Id + ": unsupported World value type " +
					setting.ValueType.Name + ".")
		};
		return (T)value;
	}

	/// <summary>
	/// Counts declared settings in All by scope, independent of any instance, so the log in Bind
	/// reports declared rather than bound settings.
	/// </summary>
	static int Count(SettingScope scope) => WildbloodSettings.All.Count(s => s.Scope == scope);
}
}
