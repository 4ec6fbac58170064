using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Recap;

/// <summary>
/// The blows the local hero took lately, oldest first, for the recap of a death.
/// </summary>
internal static class HitLog
{
  /// <summary>Blows kept at most; the oldest go first.</summary>
  private const int Capacity = 256;

  private static readonly List<HitRecord> _hits = [];
  private static readonly ConditionalWeakTable<HitData, string> _sources = new();
  private static HitData _last;

  /// <summary>
  /// Names the attacker of a hit while it is still there to be named; Record prefers this name.
  /// </summary>
  public static void NoteSource(HitData hit)
  {
    string name = AttackerName(hit);
    if (name.Length > 0)
      _sources.AddOrUpdate(hit, name);
  }

  /// <summary>
  /// Records a blow after it took its toll. The same hit is recorded once.
  /// </summary>
  public static void Record(Player player, HitData hit)
  {
    if (player == null || hit == null || ReferenceEquals(hit, _last))
      return;
    _last = hit;
    HitRecord record = new()
    {
      Time = Time.time,
      Damage = hit.GetTotalDamage(),
      Attacker = _sources.TryGetValue(hit, out string noted) ? noted : AttackerName(hit),
      Source = hit.m_hitType.ToString(),
      Health = Mathf.Max(0f, player.GetHealth()),
      MaxHealth = player.GetMaxHealth(),
    };
    HitData.DamageTypes d = hit.m_damage;
    Part(record, "blunt", d.m_blunt); Part(record, "slash", d.m_slash); Part(record, "pierce", d.m_pierce);
    Part(record, "chop", d.m_chop); Part(record, "pickaxe", d.m_pickaxe); Part(record, "fire", d.m_fire);
    Part(record, "frost", d.m_frost); Part(record, "lightning", d.m_lightning); Part(record, "poison", d.m_poison);
    Part(record, "spirit", d.m_spirit);
    _hits.Add(record);
    if (_hits.Count > Capacity)
      _hits.RemoveAt(0);
  }

  private static void Part(HitRecord record, string type, float amount)
  {
    if (amount > 0f)
      record.Parts.Add(new KeyValuePair<string, float>(WildbloodText.Text("damage_" + type), amount));
  }

  private static string AttackerName(HitData hit)
  {
    Character attacker = hit.GetAttacker();
    if (attacker == null)
      return "";
    string name = attacker.GetHoverName();
    return global::Localization.instance != null ? global::Localization.instance.Localize(name) : name;
  }

  /// <summary>The blows from a time on, oldest first.</summary>
  public static List<HitRecord> Since(float from) => _hits.FindAll(hit => hit.Time >= from);

  public static void Clear()
  {
    _hits.Clear();
    _last = null;
  }
}
