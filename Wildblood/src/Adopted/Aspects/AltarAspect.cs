using System.Linq;
using System.Text;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Localization;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// A boss altar's next boss: the stars and Aspects it will come with, rolled by the altar's owner
/// and kept on the altar's ZDO so every player reads the same roll on the altar. The roll shifts
/// every shift seconds (0 keeps it), holds still from the offering to the spawn, and is handed to
/// the boss the altar spawns.
/// </summary>
public sealed class AltarAspect : MonoBehaviour
{
	private const float CheckEvery = 1f;
	private OfferingBowl _bowl;
	private float _next;
	private bool _locked, _suspended;

	private void Awake() => _bowl = GetComponent<OfferingBowl>();

	private ZDO Zdo => _bowl != null && _bowl.m_nview != null && _bowl.m_nview.IsValid() ? _bowl.m_nview.GetZDO() : null;

	private string Boss => _bowl != null && _bowl.m_bossPrefab != null ? _bowl.m_bossPrefab.name : "";

	private void Update()
	{
		if (_suspended || Time.time < _next) return;
		_next = Time.time + CheckEvery;
		AdoptedLibs.PatchGuard.Guard.Run("AltarAspect.Update", Step);
	}

	/// <summary>Stops the altar at world exit; its roll stays on the ZDO.</summary>
	public void SuspendForShutdown()
	{
		_suspended = true;
		enabled = false;
	}

	private void Step()
	{
		ZDO zdo = Zdo;
		if (zdo == null || !zdo.IsOwner() || !Plugin.NativeRulesReady || !WildbloodModules.Active(WildbloodModule.Bosses)) return;
		if (_locked || _bowl.IsBossSpawnQueued()) return;
		long at = TraitKeys.Long(zdo, TraitKeys.AltarShiftAt);
		if (at != 0 && NetTime.NowMs() < at) return;
		Roll(zdo);
	}

	/// <summary>The roll holds from the offering until the boss is handed it.</summary>
	internal void Lock() => _locked = true;

	private void Roll(ZDO zdo)
	{
		RuleSet set = RuleState.Active;
		string boss = Boss;
		int stars = 0;
		if (set.Boss.Enabled)
		{
			float boost = Mathf.Max(0f, BossProgress.StarBoost(boss));
			float[] boosted = (set.Boss.StarChances ?? new float[0]).Select((weight, count) => weight * Mathf.Pow(boost, count)).ToArray();
			float[] weights = StarWeights.Effective(boosted, set.MaxStars, set.RespectLevelUpRate, Game.m_enemyLevelUpRate);
			stars = StarRoller.Decide(new StarRequest(StarMode.Wildblood, SpawnSource.BossAltar, false, false, 1, weights, set.MaxStars), UnityDice.Instance).Stars;
		}
		AspectRules aspects = set.Boss.Aspects;
		Aspect headline = Headline(aspects, boss, out int extras);
		float shift = aspects.ShiftSeconds;
		TraitKeys.MigrateAuxiliary(zdo);
		zdo.Set(TraitKeys.AltarStars, stars);
		zdo.Set(TraitKeys.AltarAspect, (int)headline);
		zdo.Set(TraitKeys.AltarExtra, extras);
		zdo.Set(TraitKeys.AltarShiftAt, shift > 0f ? NetTime.NowMs() + (long)(shift * 1000f) : long.MaxValue);
	}

	/// <summary>The boss's rolled Aspects: the headline, and a Bountiful one's extras as bits; None while Aspects are off.</summary>
	internal static Aspect Headline(AspectRules aspects, string boss, out int bits)
	{
		Aspect headline = Aspect.None;
		int extras = 0;
		if (aspects.Enabled && Plugin.Settings?.Get(WildbloodSettings.Bosses.Aspects) != false)
		{
			headline = Pick(aspects, boss, Bosses.Aspects.Outcomes.ToArray());
			if (headline == Aspect.Bountiful)
				for (int i = 0; i < aspects.BountifulExtras; i++)
				{
					Aspect extra = Pick(aspects, boss, Bosses.Aspects.InOrder.Where(a => a != Aspect.Bountiful && (extras & Bosses.Aspects.Bit(a)) == 0).ToArray());
					if (extra != Aspect.None) extras |= Bosses.Aspects.Bit(extra);
				}
		}
		bits = extras;
		return headline;
	}

	/// <summary>One weighted pick among the offered Aspects the boss's rotation allows; None when nothing weighs.</summary>
	private static Aspect Pick(AspectRules rules, string boss, Aspect[] offered)
	{
		Aspect[] allowed = offered.Where(a => rules.InRotation(boss, a) && rules.ChanceOf(a) > 0f).ToArray();
		if (allowed.Length == 0) return Aspect.None;
		return allowed[UnityDice.Instance.PickWeighted(allowed.Select(rules.ChanceOf).ToArray())];
	}

	/// <summary>The boss just spawned here takes the roll; the altar rolls anew at its next check.</summary>
	internal void Hand(Character boss)
	{
		ZDO altar = Zdo, zdo = boss.m_nview.GetZDO();
		_locked = false;
		if (altar == null || zdo == null || !zdo.IsOwner() || TraitKeys.Long(altar, TraitKeys.AltarShiftAt) == 0) return;
		TraitStore.SetSire(zdo, new CreatureTraits(TraitKeys.Int(altar, TraitKeys.AltarStars), 0));
		zdo.Set(TraitKeys.Aspect, TraitKeys.Int(altar, TraitKeys.AltarAspect));
		zdo.Set(TraitKeys.AspectExtra, TraitKeys.Int(altar, TraitKeys.AltarExtra));
		zdo.Set(TraitKeys.Source, (int)SpawnSource.BossAltar);
		if (altar.IsOwner()) altar.Set(TraitKeys.AltarShiftAt, 0L);
	}

	/// <summary>The altar's hover line: the next boss's stars and Aspects and its material reward.</summary>
	internal string Line()
	{
		ZDO zdo = Zdo;
		if (zdo == null || TraitKeys.Long(zdo, TraitKeys.AltarShiftAt) == 0 || !WildbloodModules.Active(WildbloodModule.Bosses)) return "";
		int stars = TraitKeys.Int(zdo, TraitKeys.AltarStars);
		var traits = new CreatureTraits(stars, (Aspect)TraitKeys.Int(zdo, TraitKeys.AltarAspect)) { ExtraAspects = TraitKeys.Int(zdo, TraitKeys.AltarExtra) };
		var line = new StringBuilder("\n").Append('\u2605', stars);
		float factor = 1f;
		bool any = false;
		foreach (Aspect aspect in traits.Aspects())
		{
			line.Append(line.Length > 1 ? " " : "").Append(WildbloodText.Text(WildbloodTextKeys.AspectName(aspect)));
			factor *= RuleState.Active.Boss.Aspects.LootOf(aspect);
			any = true;
		}
		if (!any) factor = RuleState.Active.Boss.Aspects.LootOf(Aspect.None);
		return (line.Length > 1 ? line.ToString() : "") + BossMaterialRewards.AltarLine(Boss, stars, factor);
	}
}
