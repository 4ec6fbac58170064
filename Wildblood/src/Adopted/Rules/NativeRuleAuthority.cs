/*
 * Keeps a YAML rule file on disk and a hidden server-scoped config entry in step, then adopts the
 * entry's effective text as the live creature rules. A peer whose authority decision allows it
 * owns the file: Tick creates a default file if it is missing, polls it, validates it and copies
 * valid text into the carrier entry. Every peer then reads the carrier's effective value, parses
 * it, prepares every registered section, and only when all of that succeeds commits the
 * projection, creature rules, sections and RuleState. Invalidate clears the attempt caches so the
 * next Tick reprocesses everything; config changes, section registration and
 * ServerLock.PublishReload all call it. The data-file registration gives an editor a read,
 * validate and compare-and-swap write path into the same flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using Plugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace ZalraRia.Wildblood.Adopted.Rules;

internal sealed class NativeRuleAuthority : IDisposable
{
  /// <summary>
  /// Size cap in bytes. It is checked against the file length on disk and against the UTF-8 byte
  /// count of text, so multi-byte characters count by their encoded size.
  /// </summary>
  const int MaximumBytes = 1048576;
  /// <summary>
  /// A rule section owned by other code. Prepare turns the whole rules text into an opaque state
  /// and throws to reject it. Commit receives that state. Default is appended to a newly generated
  /// rules file.
  /// </summary>
  sealed class Section
  {
    internal string Name = "";
    internal Func<string, object> Prepare;
    internal Action<object> Commit;
    internal string Default = "";
  }
  /// <summary>
  /// Handle returned by RegisterSection. The field is nulled before the callback runs, so a second
  /// Dispose does nothing.
  /// </summary>
  sealed class SectionLease(Action release) : IDisposable
  {
    Action release = release;
    public void Dispose() { var action = release; release = null; action?.Invoke(); }
  }

  /// <summary>
  /// Hidden server-scoped string entry holding the full rules text. Its effective value is what
  /// every peer adopts, so connected players follow the host's file.
  /// </summary>
  readonly ConfigEntry<string> carrier;
  readonly List<Section> sections = [];
  readonly IDisposable fileLease;
  readonly CyribexLog log;
  readonly string path;
  readonly ConfigFile config;
  /// <summary>
  /// attemptedLocal is the last disk text handled, attemptedRemote the last snapshot tried, applied
  /// the last snapshot adopted, and errorSignature the last reported message. Empty means none, so
  /// clearing one forces a retry on the next poll.
  /// </summary>
  string attemptedLocal = "", attemptedRemote = "", applied = "", errorSignature = "";
  /// <summary>
  /// Session generation that applied belongs to. When the session generation moves, Tick clears the
  /// attempted and applied text.
  /// </summary>
  long generation = -1;
  string worldStamp = "";
  string projectionStamp = "";
  /// <summary>
  /// Time.unscaledTime of the next allowed poll. Zero lets the next Tick run at once.
  /// </summary>
  float nextPoll;
  bool disposed;
  /// <summary>
  /// Holds the last file text, keyed by length and last write time.
  /// </summary>
  readonly FileTextCache polled = new();
  /// <summary>
  /// True only after a snapshot was adopted in the current session generation, while the session
  /// has a role and the product is active.
  /// </summary>
  internal bool IsReady => !disposed && applied.Length > 0 && generation == CruciblePlugin.Session.Generation
    && CruciblePlugin.Session.Role != SessionRole.Unavailable
    && CyribexAuthority.ProductActive("com.cyribex.wildblood", out _);

  /// <summary>
  /// The constructor wires four callers into one instance: the editor through the data-file
  /// registration, ServerLock, config change events, and Tick from outside.
  /// </summary>
  internal NativeRuleAuthority(ConfigFile config, CyribexLog log)
  {
    this.log = log; this.config = config;
    path = Path.Combine(Paths.ConfigPath, "Cyribex", "wildblood", "rules.yml");
    // BepInEx saves the config file on bind while SaveOnConfigSet is on. Turning it off keeps
    // binding from writing the file, and finally restores the previous value even if binding
    // throws.
    var previous = config.SaveOnConfigSet; config.SaveOnConfigSet = false;
    try { carrier = CyribexConfig.BindHidden(config, "Cyribex", "NativeRulesSnapshot", "", "Wildblood rule snapshot, managed by the authority.", ConfigScope.Server, null); }
    finally { config.SaveOnConfigSet = previous; }
    fileLease = CyribexDataFiles.Register(new DataFileRegistration(
      "com.cyribex.wildblood", "Creature rules", path, ReadForEditor, Validate, Apply));
    // Replaces any earlier handler. Dispose clears it only while it still points here.
    ServerLock.PublishReload = Invalidate;
    config.SettingChanged += SettingChanged;
  }

  /// <summary>
  /// A change to any other setting in this file clears attemptedRemote through Invalidate, so the
  /// current snapshot is applied again against the new settings. Carrier changes are picked up by
  /// the snapshot comparison in Tick.
  /// </summary>
  void SettingChanged(object sender, SettingChangedEventArgs args)
  { if (!ReferenceEquals(args.ChangedSetting, carrier)) Invalidate(); }

  /// <summary>
  /// Names must be unique by exact match. The typed delegates are wrapped as object delegates, and
  /// Invalidate makes the next Tick re-adopt the current snapshot with the new section included.
  /// The section's default text reaches disk only when Tick creates a missing file.
  /// </summary>
  internal IDisposable RegisterSection<T>(string name, Func<string, T> prepare,
    Action<T> commit, string defaultText = "")
  {
    if (disposed) throw new ObjectDisposedException(nameof(NativeRuleAuthority));
    if (sections.Any(row => row.Name == name))
      throw new InvalidOperationException("Duplicate Wildblood rule section: " + name);
    // Commit only ever receives the object its own Prepare returned in Tick, so the cast back to T
    // matches.
    var section = new Section { Name = name, Prepare = text => prepare(text),
      Commit = state => commit((T)state), Default = defaultText };
    sections.Add(section);
    Invalidate();
    return new SectionLease(() =>
    {
      // Remove returns false on a second release or after Dispose cleared the list, so only the
      // first release of a live section invalidates.
      if (sections.Remove(section) && !disposed) Invalidate();
    });
  }

  /// <summary>
  /// Returns the error list; an empty list means the text is acceptable. Parser warnings are not
  /// included. Each section's Prepare runs only as a check here: its result is dropped and an
  /// exception becomes "name: message".
  /// </summary>
  IReadOnlyList<string> Validate(string text)
  {
    // Null text is rejected here as if it were too large.
    if (text == null || Encoding.UTF8.GetByteCount(text) > MaximumBytes) return ["Wildblood rules exceed the 1 MiB limit."];
    var parsed = RuleParser.Parse(text);
    // A parse with no rules and no errors still counts as invalid.
    if (parsed.Rules == null && parsed.Errors.Count == 0) parsed.Errors.Add("No valid creature rules.");
    foreach (var section in sections)
      try { section.Prepare(text); } catch (Exception ex) { parsed.Errors.Add(section.Name + ": " + ex.Message); }
    return parsed.Errors;
  }

  /// <summary>
  /// True when this peer may write the file and feed the carrier. The session checks run first, so
  /// an unavailable session never reaches the authority decision.
  /// </summary>
  bool OwnsAuthority()
  {
    if (disposed || !Plugin.Ready || CruciblePlugin.Session.Role == SessionRole.Unavailable) return false;
    var decision = CyribexAuthority.Decide("com.cyribex.wildblood", ConfigScope.Server, true);
    return decision.ProductActive && decision.Allowed && !decision.RequiresServerAmendment;
  }

  /// <summary>
  /// The owner edits the file itself. Any other peer sees the carrier value, which is the server's
  /// copy.
  /// </summary>
  string ReadForEditor() => OwnsAuthority() && File.Exists(path) ? ReadDisk() : carrier.Value;

  /// <summary>
  /// Length is checked before reading, so an oversized file throws InvalidDataException without
  /// being loaded.
  /// </summary>
  string ReadDisk()
  {
    if (new FileInfo(path).Length > MaximumBytes) throw new InvalidDataException("Wildblood rules exceed 1 MiB.");
    return File.ReadAllText(path);
  }

  /// <summary>
  /// Same cap as ReadDisk. An unchanged length and write time return the cached text, so the
  /// two-second poll does not reread an unchanged file. Invalidate clears the cache.
  /// </summary>
  string ReadDiskPolled()
  {
    var info = new FileInfo(path);
    if (info.Length > MaximumBytes) throw new InvalidDataException("Wildblood rules exceed 1 MiB.");
    return polled.Get(info.Length, info.LastWriteTimeUtc, () => File.ReadAllText(path));
  }

  /// <summary>
  /// Compare-and-swap write from the editor. expected is the text the editor last read, with a
  /// missing file counting as "". Returns false when this peer is not the owner, the candidate has
  /// errors, or the disk no longer matches expected.
  /// </summary>
  bool Apply(string expected, string candidate)
  {
    if (!OwnsAuthority() || Validate(candidate).Count != 0) return false;
    if (!string.Equals(File.Exists(path) ? ReadDisk() : "", expected, StringComparison.Ordinal)) return false;
    // The GUID in "N" format makes the temp name unique, so parallel writes never share a temp
    // file.
    var temp = path + ".write-" + Guid.NewGuid().ToString("N") + ".tmp";
    try
    {
      File.WriteAllText(temp, candidate, new UTF8Encoding(false));
      // Ownership and disk text are checked again after the slow write, to narrow the gap before
      // the swap.
      if (!OwnsAuthority() || (File.Exists(path) ? ReadDisk() : "") != expected) return false;
      // An existing file is swapped with File.Replace, which keeps the old content under a name
      // carrying the current UTC tick count; a first file is simply moved into place.
      if (File.Exists(path))
        File.Replace(temp, path, path + "." + DateTime.UtcNow.Ticks + ".bak");
      else File.Move(temp, path);
      // Invalidate sets nextPoll to 0, so this Tick is not throttled. It reads the new file,
      // amends the carrier and adopts the snapshot, and true is returned only if the adopted text
      // equals candidate.
      Invalidate(); Tick();
      return applied == candidate;
    }
    finally { if (File.Exists(temp)) File.Delete(temp); }
  }

  /// <summary>
  /// applied is left alone, so IsReady and the last good rules survive until a new snapshot is
  /// adopted.
  /// </summary>
  internal void Invalidate()
  { attemptedLocal = attemptedRemote = ""; nextPoll = 0; polled.Clear(); }

  /// <summary>
  /// Runs at most once every two seconds of unscaled time, unless nextPoll was reset.
  /// </summary>
  internal void Tick()
  {
    if (disposed || !Plugin.Ready || Plugin.Settings == null || Time.unscaledTime < nextPoll) return;
    nextPoll = Time.unscaledTime + 2f;
    var world = Plugin.Settings.WorldValuesStamp;
    // A change in world values or projection inputs clears attemptedRemote, so the same snapshot
    // is projected again with the new inputs. These stamps update before the role check, even
    // while the session is unavailable.
    if (world != worldStamp) { worldStamp = world; attemptedRemote = ""; }
    var projectionInputs = NativeRuleProjection.InputsStamp(Plugin.Settings);
    if (projectionInputs != projectionStamp) { projectionStamp = projectionInputs; attemptedRemote = ""; }
    if (CruciblePlugin.Session.Role == SessionRole.Unavailable) return;
    // A new session drops applied, so IsReady stays false until this session adopts a snapshot.
    if (generation != CruciblePlugin.Session.Generation)
    { generation = CruciblePlugin.Session.Generation; attemptedLocal = attemptedRemote = applied = ""; }
    if (!CyribexAuthority.Decide("com.cyribex.wildblood", ConfigScope.Server, true).ProductActive) return;
    // While rules may not be adopted yet, nextPoll is reset, so the check repeats on every Tick
    // instead of every two seconds.
    if (!TamedStars.MayAdoptRules(CruciblePlugin.Session.Role == SessionRole.DedicatedServer, CruciblePlugin.Session.AuthorityReady))
    { nextPoll = 0; return; }

    try
    {
      if (OwnsAuthority())
      {
        // The generated file is the built-in template plus each registered section's default, each
        // preceded by a newline, in registration order. Because it is written only when missing,
        // sections registered later never add their defaults to an existing file.
        if (!File.Exists(path))
        {
          Directory.CreateDirectory(Path.GetDirectoryName(path)!);
          File.WriteAllText(path,
"# Cyribex Wildblood - creature rules. Run \"wildblood reference\" in game for what every block does.\n" +
"# Percentages are 0-100. Lists by star count start at 0 stars; past the end the\n" +
"# last entry repeats. Biome names: Meadows, BlackForest, Swamp, Mountain, Plains,\n" +
"# Mistlands, AshLands, DeepNorth, Ocean.\n\n" +
"# How hard creatures get as the world's bosses fall: Easy, Medium, Hard, Very Hard\n" +
"# or Extreme. Custom uses the biomes' star and mutation rows below with the world\n" +
"# tier boosts instead; a file without this line is Custom.\n" +
"difficulty: Medium\n\n" +
"# false: creatures (not bosses) get no stars from this mod and keep the stars the\n" +
"# game or another mod gave them; they still roll mutations, at the 0-star chance.\n" +
"creature stars: true\n\n" +
"# Connected players use the server's copy of this file.\n" +
"lock to server: true\n\n" +
"# Most mutations one creature can carry. 0 = no cap.\n" +
"max mutations: 1\n\n" +
"# false turns a mutation off everywhere.\n" +
"mutations enabled:\n" +
"  Mad: true\n" +
"  Bloated: true\n" +
"  Cloaked: true\n" +
"  Splintering: true\n" +
"  Leeching: true\n" +
"  Warding: true\n" +
"  Plated: true\n" +
"  Miasmic: true\n" +
"  Devouring: true\n" +
"  Thieving: true\n" +
"  Gilded: true\n" +
"  Blinking: true\n" +
"  Relentless: true\n" +
"  Juggernaut: true\n" +
"  Screecher: true\n" +
"  Frostbound: true\n" +
"  Mudbound: true\n" +
"  Corrodent: true\n" +
"  Cloning: true\n" +
"  Flamebound: true\n" +
"  # Off unless turned on here (EliteCreaturesReborn 3.22).\n" +
"  Piercing: false\n" +
"  Howling: false\n" +
"  Binding: false\n\n" +
"defaults:\n" +
"  # How much stronger a mutation is on a large star (worth 5).\n" +
"  large star power: 1\n\n" +
"  # Multipliers by star count: size, health, damage, attack speed, move speed, loot.\n" +
"  # 6 to 8 stars happen only on Extreme.\n" +
"  star power:\n" +
"    growth:      [0.06, 0.10, 0.15, 0.20, 0.25, 0.30, 0.35, 0.40, 0.45]\n" +
"    hp:          [1,    1.4,  1.95, 2.6,  3.3,  4.0,  4.7,  5.4,  6.1]\n" +
"    attack:      [1,    1.15, 1.3,  1.5,  1.75, 2,    2.25, 2.5,  2.75]\n" +
"    swing speed: [1,    1.02, 1.05, 1.08, 1.12, 1.16, 1.19, 1.22, 1.25]\n" +
"    speed:       [1,    1,    1.03, 1.06, 1.1,  1.15, 1.18, 1.21, 1.24]\n" +
"    drops:       [1,    1,    1.5,  2,    2.5,  3,    3.5,  4,    4.5]\n\n" +
"  # Chance of each mutation by star count. On Custom every mutation rolls separately;\n" +
"  # on a difficulty these only decide which one a mutated creature gets.\n" +
"  mutation chance: [2.5, 3.5, 5, 6, 7.5, 10]\n\n" +
"  # Mutations with a curve of their own instead of the one above.\n" +
"  mutation chances:\n" +
"    Devouring:   [0.6, 0.9, 1.2, 1.5, 1.8, 2.4]\n" +
"    Gilded:      [0.2, 0.25, 0.35, 0.45, 0.55, 0.7]\n\n" +
"  # Field meanings: reference, Mutation power fields.\n" +
"  mutation power:\n" +
"    Mad:         { move: 1.6, attack speed: 1.5, health: 0.5 }\n" +
"    Bloated:     { health: 2.0, delay: 1.5, damage: 40, radius: 4, blast effect: fx_dynamite_explosion, blast sound: sfx_bombdynamite_explosion, warning effect: vfx_Smoked }\n" +
"    Cloaked:     { reveal distance: 10, fade time: 0.5, fade margin: 1 }\n" +
"    Splintering: { damage: 0.6, max generations: 0, max descendants: 0 }\n" +
"    Leeching:    { regen: 0.5, lifesteal: 10, regen cap: 20, combat cooldown: 5 }\n" +
"    Warding:     { reflect: 30, knockback: 4, max reflect: 7.5 }\n" +
"    Plated:      { armour: 40, damage: 60, max reduction: 55 }\n" +
"    Miasmic:     { cloud life: 6, cloud damage: 5, clouds per second: 1, cloud radius: 4, cloud effect: vfx_blob_death, body effect: vfx_blob_death }\n" +
"    Devouring:   { move: 1, absorb health: 50, absorb damage: 25, slow per 100 health: 2, player threshold: 0.333, devour cooldown: 60, max prey health: 100, min meals: 1 }\n" +
"    Thieving:    { max items: 1 }\n" +
"    Gilded:      { loot: 3, bonus item: Coins, bonus amount: 20, flee distance: 30, glitter effect: vfx_Potion_stamina_medium }\n" +
"    Blinking:    { health: 0.75, every: 30, distance: 4, tell time: 0.5, blink effect: vfx_ghost_spawn, tell effect: vfx_WishbonePing, tell sound: sfx_WishbonePing_near }\n" +
"    Relentless:  { chase distance: 150 }\n" +
"    Screecher:   { threshold: 15, radius: 20, mute time: 4, cooldown: 15, shriek sound: sfx_fallenvalkyrie_screech }\n" +
"    Frostbound:  { aura radius: 6, stamina regen: 50, frost heal: 100, aura effect: vfx_Frost, trail life: 10, patch radius: 1.5, patch spacing: 1.5, grip: 5, slow: 15, trail effect: vfx_blob_frost_death }\n" +
"    Mudbound:    { trail life: 10, patch radius: 1.5, patch spacing: 1.5, slow: 40, trail effect: vfx_blobtar_death }\n" +
"    Corrodent:   { durability: 3 }\n" +
"    Cloning:     { times: 1, range: 12, decoy life: 20, cooldown: 30, reveal effect: vfx_spawn_small, reveal sound: sfx_spawn, vanish effect: vfx_odin_despawn }\n" +
"    Flamebound:  { trail life: 7, patch radius: 1, patch spacing: 1.5, slow: 0, damage: 6, trail effect: vfx_blobtar_death }\n" +
"    Piercing:    { ignore armour: 15 }\n" +
"    Howling:     { count: 4, radius: 30, howl sound: sfx_fenring_howl }\n" +
"    Binding:     { root time: 1, cooldown: 5 }\n\n" +
"# Bringing back the creatures the game places only once. Days are world days\n" +
"# (30 real minutes). Only creatures and dungeon chest contents come back, never\n" +
"# buildings, nests, rocks or pickables.\n" +
"respawning:\n" +
"  # Places out in the world: Fuling and Draugr villages, ruins, towers, camps.\n" +
"  camps: false\n" +
"  camp days: 5\n" +
"  # Inside dungeons, behind a loading door: crypts, caves, mines.\n" +
"  dungeons: false\n" +
"  dungeon days: 7\n" +
"  # Dungeon chests refill only once fully emptied.\n" +
"  dungeon loot: false\n" +
"  dungeon loot days: 14\n\n" +
"# Each boss's first defeat raises the world tier by one. `wildblood tier` shows it.\n" +
"world tiers:\n" +
"  enabled: true\n" +
"  # The world key each boss sets when it dies. `wildblood tier` lists every boss's key.\n" +
"  bosses: [defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader, defeated_frozenking_p3]\n" +
"  # Custom only (a difficulty has its own): by tier, from tier 0. star boost multiplies\n" +
"  # each star count's weight once per star; mutation boost multiplies every mutation chance.\n" +
"  star boost:     [1, 1.1,  1.2, 1.3,  1.4, 1.5,  1.6, 1.7]\n" +
"  mutation boost: [1, 1.15, 1.3, 1.45, 1.6, 1.75, 1.9, 2]\n\n" +
"breeding:\n" +
"  enabled: true\n" +
"  # Chance a newborn takes one of its parents' mutations when either has one.\n" +
"  mutation chance: 100\n\n" +
"# Bosses roll on their own table and take an aspect instead of mutations.\n" +
"bosses:\n" +
"  stars: true\n" +
"  star chances: [90, 6, 3, 1]\n" +
"  rewards: true\n" +
"  harder each kill: true\n" +
"  star power:\n" +
"    growth:      [0,   0.05, 0.10, 0.15, 0.20, 0.20]\n" +
"    hp:          [1,   1.5,  2.25, 3.4,  5.1,  7.6]\n" +
"    attack:      [1,   1.25, 1.55, 1.9,  2.3,  2.75]\n" +
"    swing speed: [1]\n" +
"    speed:       [1]\n" +
"    # No drops line: a boss's stars pay in heads, its other drops are never multiplied by stars.\n\n" +
"  aspects:\n" +
"    enabled: true\n" +
"    # Real seconds between altar shifts, each rolling the boss's stars and aspect again. 0 fixes each altar.\n" +
"    shift seconds: 15\n\n" +
"    # Weights, not percentages. none is the fight as the game ships it.\n" +
"    chances:\n" +
"      none: 42\n" +
"      Reflective: 10\n" +
"      Shielded: 10\n" +
"      Mending: 10\n" +
"      Summoner: 10\n" +
"      Elementalist: 10\n" +
"      Enraged: 10\n" +
"      Twin: 10\n" +
"      Phantom: 10\n" +
"      Adaptive: 10\n" +
"      Fixated: 10\n" +
"      Stormbound: 10\n" +
"      Gravitic: 10\n" +
"      Colossal: 10\n" +
"      Tethered: 10\n" +
"      Bountiful: 10\n" +
"      Portalbound: 10\n" +
"      Nightfall: 10\n" +
"      Brutal: 10\n" +
"      Echoing: 10\n\n" +
"    # Multiplies everything the boss drops, even in Vanilla loot mode.\n" +
"    loot:\n" +
"      none: 1\n" +
"      Twin: 1\n" +
"      Shielded: 1.1\n" +
"      Enraged: 1.2\n" +
"      Elementalist: 1.2\n" +
"      Mending: 1.3\n" +
"      Phantom: 1.3\n" +
"      Reflective: 1.4\n" +
"      Summoner: 1.5\n" +
"      Stormbound: 1.2\n" +
"      Colossal: 1.2\n" +
"      Adaptive: 1.3\n" +
"      Fixated: 1.3\n" +
"      Gravitic: 1.3\n" +
"      Tethered: 1\n" +
"      Bountiful: 2\n" +
"      Portalbound: 1.2\n" +
"      Nightfall: 1.3\n" +
"      Brutal: 1.2\n" +
"      Echoing: 1.3\n\n" +
"    # Field meanings: reference, Boss aspect power fields.\n" +
"    power:\n" +
"      Reflective:   { reflect: 15 }\n" +
"      Shielded:     { arrow reduction: 30 }\n" +
"      Mending:      { regen: 0.2 }\n" +
"      Summoner:     { every: 33, count: 2, stars: 2 }\n" +
"      Elementalist: { elemental bonus: 20 }\n" +
"      Enraged:      { physical bonus: 20 }\n" +
"      Twin:         { less health: 25, less damage: 25 }\n" +
"      Phantom:      { split at: [66, 33], per player: 1, health per tier: 25, less damage: 50 }\n" +
"      Adaptive:     { resist: 50, window: 15 }\n" +
"      Fixated:      { marked bonus: 50, others less: 30, every: 30 }\n" +
"      Stormbound:   { every: 20, tell time: 2, radius: 2.5, damage: 8, range: 40 }\n" +
"      Gravitic:     { every: 20, range: 30, pull time: 1.5, pull speed: 6, slam radius: 6, slam damage: 10 }\n" +
"      Colossal:     { bigger: 40, more health: 15, slower: 15, shockwave radius: 8 }\n" +
"      Tethered:     { less health: 25, less damage: 25, attack speed: 50, armour: 50, full gap: 50 }\n" +
"      Bountiful:    { extra aspects: 2 }\n" +
"      Portalbound:  { min height: 5, clearance: 2, range: 20 }\n" +
"      Nightfall:    { range: 60, every: 18, every max: 28, life: 10, form time: 1.5, tornado speed: 40, damage: 25, top width: 9, base width: 1.5, height: 14, toss distance: 10 }\n" +
"      Brutal:       { launch: 20, lift: 3 }\n" +
"      Echoing:      { delay: 15 }\n\n" +
"    # Per boss, by prefab name: summons is what Summoner calls (no list, no Summoner);\n" +
"    # aspects, if set, limits which aspects it rolls.\n" +
"    per boss:\n" +
"      - match: Eikthyr\n" +
"        summons: [Boar, Neck]\n" +
"      - match: gd_king\n" +
"        summons: [Greydwarf_Elite, Greydwarf_Shaman]\n" +
"      - match: Bonemass\n" +
"        summons: [Draugr_Elite, BlobElite]\n" +
"      - match: Dragon\n" +
"        summons: [Hatchling]\n" +
"      - match: GoblinKing\n" +
"        summons: [GoblinBrute, GoblinShaman]\n" +
"      - match: SeekerQueen\n" +
"        summons: [SeekerBrute, Seeker]\n" +
"      - match: Fader\n" +
"        summons: [Charred_Melee, Charred_Archer]\n" +
"      - match: FrozenKing\n" +
"        summons: [JotunWarrior, JotunWitch]\n" +
"      - match: FrozenKing_p3\n" +
"        summons: [JotunWarrior, JotunWitch]\n" +
"      # Elite Creatures Pack's kraken holds one ship: never Twin, Phantom, Tethered, Brutal or Echoing.\n" +
"      - match: ECP_Kraken\n" +
"        aspects: [none, Reflective, Shielded, Mending, Summoner, Elementalist, Enraged, Adaptive, Fixated, Stormbound, Gravitic, Colossal, Bountiful, Nightfall]\n\n" +
"# mode: Vanilla (drops untouched), Scaled (quantities times the star drops line),\n" +
"# Rolled (the drop table rolled again per star) or Curated (only the creatures: rules).\n" +
"loot:\n" +
"  mode: Rolled\n" +
"  # Chance of each extra roll, by star count.\n" +
"  extra roll chance: [0, 100]\n" +
"  # 0 = no cap.\n" +
"  max extra rolls: 5\n" +
"  # Multiply every dropped quantity after the mode. Bosses take both.\n" +
"  global multiplier: 1\n" +
"  boss multiplier: 1\n" +
"  multiply trophies: false\n\n" +
"# Per creature, by prefab name. `wildblood reference` writes every creature's name and\n" +
"# drop table to creature_reference.yml. Keys: reference, Per-creature rules.\n" +
"creatures:\n" +
"  - match: Troll\n" +
"    mutation power:\n" +
"      Cloaked:     { reveal distance: 15 }\n" +
"  - match: Lox\n" +
"    mutation power:\n" +
"      Cloaked:     { reveal distance: 15 }\n" +
"  # The Rime Giant, from Elite Creatures Pack.\n" +
"  - match: ECP_RimeGiant\n" +
"    mutation power:\n" +
"      Cloaked:     { reveal distance: 15 }\n" +
"  # Drakes are never Cloaked.\n" +
"  - match: Hatchling\n" +
"    mutation chances:\n" +
"      Cloaked:     [0]\n" +
"  # Bats are never Mad or Cloaked.\n" +
"  - match: Bat\n" +
"    mutation chances:\n" +
"      Mad:         [0]\n" +
"      Cloaked:     [0]\n" +
"#  - match: Troll\n" +
"#    drops: [1, 1.5, 2, 3, 4, 5]\n" +
"#    multiply trophies: true\n" +
"#    drop overrides:\n" +
"#      - item: TrollHide\n" +
"#        amount: [2, 5]\n" +
"#        chance: 100\n" +
"#      - item: Coins\n" +
"#        remove: true\n" +
"#    extra drops:\n" +
"#      - item: Ruby\n" +
"#        chance: 10\n" +
"#        amount: [1, 1]\n" +
"#        per star: true\n\n" +
"# A biome overrides only what it names; the rest comes from defaults. star chances\n" +
"# (Custom only): the chance of each star count, summing to 100; six entries allow\n" +
"# up to five stars.\n" +
"# An unlisted or modded biome takes the Meadows row.\n" +
"# Distance Scaling (a setting, off by default) reads a band from a biome or creature\n" +
"# entry: distanceScaling: [damageStep, healthStep, stepMeters, maxSteps], for example\n" +
"# [0.03, 0.08, 1000, 5]; modifierDistanceScaling: [chanceStep, stepMeters, maxSteps].\n" +
"biomes:\n" +
"  - match: Meadows\n" +
"    star chances:    [73, 10, 10, 5, 1, 1]\n" +
"    mutation chance: [2.5,  3.5,  5,    6,    7.5,  10]\n\n" +
"  - match: BlackForest\n" +
"    star chances:    [62, 15, 12, 6, 3, 2]\n" +
"    mutation chance: [3.5,  4.5,  6,    8,    10,   12.5]\n" +
"    mutation chances:\n" +
"      Thieving:    [6,  8,  11, 14, 17, 21]\n\n" +
"  - match: Swamp\n" +
"    star chances:    [52, 18, 14, 8, 5, 3]\n" +
"    mutation chance: [4,    6,    8,    10,   12.5, 16]\n" +
"    mutation chances:\n" +
"      Miasmic:     [11, 16, 22, 28, 34, 42]\n" +
"      Leeching:    [8,  12, 16, 21, 25, 31]\n\n" +
"  - match: Mountain\n" +
"    star chances:    [42, 20, 17, 10, 7, 4]\n" +
"    mutation chance: [5,    7,    9,    12,   15,   18.5]\n" +
"    mutation chances:\n" +
"      Plated:      [16, 22, 30, 38, 46, 56]\n" +
"      Cloaked:     [2,  3,  4,  5,  6,  7]\n\n" +
"  - match: Plains\n" +
"    star chances:    [32, 22, 20, 13, 8, 5]\n" +
"    mutation chance: [6,    8,    11,   14,   17,   21.5]\n" +
"    mutation chances:\n" +
"      Mad:         [22, 30, 40, 50, 60, 72]\n" +
"      Devouring:   [1.5, 2, 3, 4, 5, 6]\n" +
"      Thieving:    [8,  11, 14, 18, 22, 27]\n\n" +
"  - match: Mistlands\n" +
"    star chances:    [22, 22, 22, 16, 11, 7]\n" +
"    mutation chance: [6.5,  9,    12.5, 16,   20,   25]\n" +
"    mutation chances:\n" +
"      Cloaked:     [30, 40, 52, 64, 76, 90]\n" +
"      Devouring:   [2, 3, 4, 5, 6, 8]\n" +
"      Thieving:    [7,  10, 13, 17, 21, 26]\n\n" +
"  - match: AshLands\n" +
"    star chances:    [16, 22, 26, 21, 11, 4]\n" +
"    mutation chance: [7.5,  10.5, 14,   18,   22,   28]\n" +
"    mutation chances:\n" +
"      Bloated:     [38, 50, 64, 78, 92, 100]\n" +
"      Splintering: [28, 37, 48, 58, 69, 82]\n\n" +
"  - match: DeepNorth\n" +
"    star chances:    [16, 22, 26, 21, 11, 4]\n" +
"    mutation chance: [7.5,  10.5, 14,   18,   22,   28]\n" +
"    mutation chances:\n" +
"      Plated:      [38, 50, 64, 78, 92, 100]\n\n" +
"  - match: Ocean\n" +
"    star chances:    [68, 12, 10, 6, 3, 1]\n" +
"    mutation chance: [3,    4,    5.5,  7,    8.5,  11]\n" +
string.Concat(sections.Select(row => "\n" + row.Default)),
            new UTF8Encoding(false));
        }
        // Disk text is handled once per change. Valid text is pushed into the carrier. If the
        // amend does not apply, attemptedLocal is cleared so the next poll tries again. Invalid
        // text is reported, and attemptedLocal keeps it so it is not revalidated until it changes.
        var disk = ReadDiskPolled();
        if (disk != attemptedLocal)
        {
          attemptedLocal = disk;
          var local = Validate(disk);
          if (local.Count == 0)
          {
            if (!CyribexConfig.Amend(carrier, "com.cyribex.wildblood", ConfigScope.Server,
                  disk, null, true).Applied)
              attemptedLocal = "";
          }
          else Report(string.Join("; ", local));
        }
      }
      // Every peer, the owner included, adopts from the carrier's effective value, never straight
      // from disk. An empty value means there is nothing to adopt.
      var snapshot = CyribexConfig.Effective(carrier, "com.cyribex.wildblood",
        ConfigScope.Server, "", true);
      // attemptedRemote is set before any checks, so a rejected snapshot is not retried until it
      // changes or Invalidate runs.
      if (snapshot.Length == 0 || snapshot == attemptedRemote) return;
      attemptedRemote = snapshot;
      if (Encoding.UTF8.GetByteCount(snapshot) > MaximumBytes)
      { Report("Authority rules exceed 1 MiB; last good rules retained."); return; }
      var parsed = RuleParser.Parse(snapshot);
      if (parsed.Rules == null || parsed.Errors.Count > 0)
      { Report("Invalid authority rules; last good rules retained."); return; }
      // All sections prepare before anything is committed. If any Prepare throws, the catch
      // reports it and the previous rules stay in place.
      var prepared = Array.ConvertAll(sections.ToArray(),
        section => Tuple.Create(section, section.Prepare(snapshot)));
      foreach (var warning in parsed.Warnings) log.Warning("Wildblood rules: " + warning);
      // Commits run in a fixed order: settings projection, creature rules, section commits, then
      // RuleState. applied is recorded only after all of them return.
      NativeRuleProjection.Apply(parsed.Rules, Plugin.Settings);
      NativeCreatureRules.Project(parsed.Rules);
      foreach (var section in prepared) section.Item1.Commit(section.Item2);
      RuleState.Adopt(parsed.Rules);
      // Clearing errorSignature lets a later repeat of an earlier error be reported again.
      applied = snapshot; errorSignature = "";
    }
    catch (Exception ex) { attemptedLocal = ""; Report(ex.GetType().Name + ": " + ex.Message); }
  }

  /// <summary>
  /// Drops a message identical to the last one reported, so a failure repeating every poll is
  /// logged once.
  /// </summary>
  void Report(string message)
  {
    if (errorSignature == message) return;
    errorSignature = message;
    log.Warning("Wildblood rules: " + message);
  }

  /// <summary>
  /// Idempotent. Clearing sections makes any outstanding lease's release a no-op, and the file
  /// registration is released last.
  /// </summary>
  public void Dispose()
  {
    if (disposed) return;
    disposed = true;
    // Delegates built from the same method on the same instance compare equal, so the hook is
    // cleared only when it still belongs to this instance.
    if (ServerLock.PublishReload == (Action)Invalidate) ServerLock.PublishReload = null;
    config.SettingChanged -= SettingChanged;
    sections.Clear();
    fileLease.Dispose();
  }
}

/// <summary>
/// Single static slot that lets other code ask the current authority to reprocess its rules. The
/// last assignment wins, and OnLocalReloaded does nothing while the slot is null.
/// </summary>
internal static class ServerLock
{
  internal static Action PublishReload;

  public static void OnLocalReloaded() => PublishReload?.Invoke();
}
