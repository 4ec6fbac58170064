using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Raids;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Raids;

/// <summary>
/// One paid raid at its chest. After the countdown the raiders come from the creatures that spawn
/// in the chest's biome; the raid is won when every raider is dead before the deadline and expires
/// at the deadline.
/// </summary>
public sealed class RaidRunner
{
    /// <summary>Running from the start until End; Ended then says how.</summary>
    public sealed class RaidState
    {
        public bool Running { get; internal set; } = true;
        public RaidEnd? Ended { get; internal set; }
    }

    private const float Ring = 10f;
    private readonly List<Character> raiders = new List<Character>();

    public RaidStakePlan Plan { get; }
    public Vector3 Position { get; }
    public RaidState State { get; } = new RaidState();

    /// <summary>Only the peer that started the raid runs it.</summary>
    public bool IsOwner => ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.GetSessionID() == Plan.InitialRunnerPeer;

    /// <summary>The raiders have come.</summary>
    public bool Arrived => raiders.Count != 0;

    public RaidRunner(RaidStakePlan plan, Vector3 position)
    {
        Plan = plan;
        Position = position;
    }

    public void Tick(long nowMs)
    {
        if (!State.Running || !IsOwner) return;
        if (!Arrived)
        {
            if (nowMs < Plan.CountdownUntilMs) return;
            // A biome with no creature to send ends the raid before it began.
            if (!Arrive()) { RaidFinish.End(this, RaidEnd.Stopped); return; }
        }
        // A raider that is gone from the scene counts as beaten.
        if (raiders.All(raider => !raider || raider.IsDead())) RaidFinish.End(this, RaidEnd.Won);
        else if (nowMs >= Plan.DeadlineMs) RaidFinish.End(this, RaidEnd.Expired);
    }

    /// <summary>Two raiders, plus one per stake band, spread on a ring around the chest and alerted.</summary>
    private bool Arrive()
    {
        Heightmap.Biome biome = Heightmap.FindBiome(Position);
        List<GameObject> kinds = SpawnSystem.instance == null ? new List<GameObject>() : SpawnSystem.instance.m_spawners
            .Where(spawn => spawn.m_enabled && spawn.m_prefab && (spawn.m_biome & biome) != 0 && spawn.m_prefab.GetComponent<MonsterAI>() &&
                spawn.m_prefab.GetComponent<Character>() && spawn.m_prefab.GetComponent<Character>().m_faction != Character.Faction.AnimalsVeg)
            .Select(spawn => spawn.m_prefab).Distinct().ToList();
        if (kinds.Count == 0) return false;
        for (int i = 0; i < 2 + Plan.Band; i++)
        {
            Vector2 offset = Random.insideUnitCircle.normalized * Ring;
            GameObject body = Object.Instantiate(kinds[Random.Range(0, kinds.Count)], Position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
            body.GetComponent<MonsterAI>()?.SetAlerted(true);
            Character raider = body.GetComponent<Character>();
            if (raider) raiders.Add(raider);
        }
        return Arrived;
    }
}
