/*
 * Attributes kills to players and applies "bad luck" counter changes to each killer's luck table
 * across the network. Tick keeps per-player RPC handlers registered and drops expired claims.
 * TryCredit captures the kill at the peer that owns the dead creature. Send packs the counter
 * deltas and delivers them to the killer's owner, either by direct call or by RPC. Receive
 * validates the packet against the dead creature's prefab and reserves the kill in the pending
 * set. AfterDeathSync then waits for the death to appear in the synced state before it writes the
 * deltas and records the kill as completed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Luck;
using ZalraRia.Wildblood.Runtime;
using HarmonyLib;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
namespace ZalraRia.Wildblood.AdoptedLuck
{
    internal static class LuckAttributionRuntime
    {
        internal const string Rpc = "wildblood.luck";
        internal const string WorldKey = "wildblood.luck.world";
        internal const string PityProtocolKey = "wildblood.luck.weighted.protocol";
        private const int MaximumRows = 128;
        private const int MaximumClaims = 256;
        private const int MaximumPacketBytes = 8192;
        /// <summary>
        /// Kills whose deltas are waiting on AfterDeathSync. The set is keyed by the dead
        /// creature's ZDOID, so each kill can have only one claim in flight.
        /// </summary>
        private static readonly HashSet<ZDOID> pending=new HashSet<ZDOID>();
        /// <summary>
        /// Kills already applied, mapped to the realtimeSinceStartup value at which Prune forgets
        /// them. Duplicate claims for the same kill are refused until that time.
        /// </summary>
        private static readonly Dictionary<ZDOID,float> completed=new Dictionary<ZDOID,float>();
        /// <summary>
        /// Session generation these caches belong to. The value -1 means no generation has been
        /// seen yet, so the next Tick always resets.
        /// </summary>
        private static long generation=-1L;
        /// <summary>
        /// Succeeds only when a world is loaded, authority is ready, luck mode is Attributed, and
        /// the live world UID is nonzero and matches the session's world. The world and generation
        /// are returned for callers to capture and compare later.
        /// </summary>
        private static bool Session(out long world,out long currentGeneration){
            world=0L;
            currentGeneration=ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
            if(!global::ZNet.instance||global::ZNet.m_world==null||!ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady||StorageManager.CurrentMode != ZalraRia.Wildblood.Luck.LuckMode.Attributed)return false;
            world=global::ZNet.instance.GetWorldUID();
            return world!=0L&&ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId==world;
        }
        internal static void Tick(){
            if(!Session(out long world,out long currentGeneration))return;
            // A new session generation clears both caches and releases handler ownership, so
            // claims from an earlier session cannot carry over.
            if(generation != currentGeneration){Reset();generation=currentGeneration;}
            if(global::Player.m_localPlayer)StorageManager.EnsureLoaded(global::Player.m_localPlayer,world);
            // Register is attempted for every player whose view is missing, invalid or not yet
            // owned by the luck handlers. Register returns early for null or invalid views.
            foreach(var player in global::Player.GetAllPlayers())
                if(!player||!player.m_nview||!player.m_nview.IsValid()||!NativeRpcOwnership.OwnsView(player.m_nview,NativeRpcOwner.LuckPlayer))Register(player);
            Prune();
        }
        /// <summary>
        /// Adds the luck RPC and the death-admission RPC on the player's view under the LuckPlayer
        /// owner. The handlers capture the world and generation current at registration, and
        /// Receive compares them again before acting.
        /// </summary>
        internal static void Register(global::Player player){
            if(!player||!LuckDeathAdmission.Session(out var world,out var currentGeneration))return;
            var view=player.m_nview;
            if(!view||!view.IsValid())return;
            NativeRpcOwnership.View(view,NativeRpcOwner.LuckPlayer,()=>{
                view.Register<ZPackage>(Rpc,(sender,pkg)=>Receive(player,view,world,currentGeneration,sender,pkg));
                // Admission packets larger than MaximumPacketBytes are dropped before their bytes
                // are read.
                view.Register<ZPackage>(LuckDeathAdmission.Rpc,(sender,pkg)=>{if(pkg is not null&&pkg.Size()<=MaximumPacketBytes)LuckDeathAdmission.Receive(player,view,sender,pkg.GetArray());});
            },Rpc,LuckDeathAdmission.Rpc);
        }
        /// <summary>
        /// Handler ownership is kept while death admission still has unsettled work. The pending
        /// and completed caches are cleared either way.
        /// </summary>
        internal static void Reset(){if(!LuckDeathAdmission.HasUnsettled)NativeRpcOwnership.Release(NativeRpcOwner.LuckPlayer);pending.Clear();completed.Clear();generation=-1L;}
        /// <summary>
        /// Returns an empty map when the table cannot be converted, so callers never receive null.
        /// </summary>
        internal static Dictionary<int,int> NativeCounters(LuckTable table){return NativeLuckCounters.TryConvert(table,prefab=>global::StringExtensionMethods.GetStableHashCode(prefab),out var counters)?counters:new Dictionary<int,int>();}
        /// <summary>
        /// A player attacker is credited directly. A tamed creature is credited through
        /// KillerAttribution, using the player it follows and the living players with their
        /// distances to it. The range defaults to 30 when no settings are loaded, and any other
        /// attacker yields null.
        /// </summary>
        internal static Player Resolve(Character attacker){
            if(!attacker)return null;
            var direct=attacker as Player;
            if(direct)return direct;
            if(!attacker.IsTamed())return null;
            var alive=global::Player.GetAllPlayers().Where(candidate=>candidate&&!candidate.IsDead()).Select(candidate=>new NearbyPlayer(candidate.GetPlayerID(),Vector3.Distance(candidate.transform.position,attacker.transform.position))).ToArray();
            var followed=attacker.GetComponent<MonsterAI>()?.GetFollowTarget();
            var tamer=followed?followed.GetComponent<Player>():null;
            var range=Plugin.Settings?.Get(WildbloodSettings.Luck.TameCreditRange)??30f;
            var killer=KillerAttribution.Resolve(KillFacts.ByTame(tamer?.GetPlayerID()),alive,range);
            return killer is null?null:global::Player.GetAllPlayers().FirstOrDefault(candidate=>candidate&&candidate.GetPlayerID()==killer.Value);
        }
        /// <summary>
        /// Runs on the peer that owns the dead creature's view. It refuses unless the killer's view
        /// is luck-owned and the killer's ZDO advertises the same world under WorldKey.
        /// </summary>
        internal static bool TryCredit(CharacterDrop drop,out Credit credit){credit=null;
            if(!Session(out var world,out var currentGeneration))return false;
            var dead=drop.m_character;
            var view=dead?.m_nview;
            if(!dead||!view||!view.IsValid()||!view.IsOwner() || !Finite(dead.transform.position))return false;
            var attacker=dead.m_lastHit?.GetAttacker();
            var player=Resolve(attacker);
            if(!attacker||!player)return false;Register(player);
            var attackerView=player.m_nview;
            if(!attackerView||!NativeRpcOwnership.OwnsView(attackerView,NativeRpcOwner.LuckPlayer))return false;
            var attackerZdo=attackerView.GetZDO();
            if(attackerZdo==null||attackerZdo.GetLong(WorldKey,0L)!=world)return false;
            LuckTable table;
            // The local player's table comes from storage. A remote killer's table is parsed from
            // the string published on their ZDO, after checks on its byte size and format.
            if(player==global::Player.m_localPlayer){
                if(!StorageManager.TryGetTable(player,world,out table))return false;
            }else{
                var wire=attackerZdo.GetString(Rpc,"");
                if(System.Text.Encoding.UTF8.GetByteCount(wire)>LuckCodec.PublishBytes||!StorageManager.CanPreserveFormat(wire))return false;
                table=LuckCodec.Parse(wire);
            }
            if(!NativeLuckCounters.TryConvert(table,prefab=>global::StringExtensionMethods.GetStableHashCode(prefab),out var adoptedCounters))return false;
            var capturedBuckets=new Dictionary<int,string>();
            // Maps each table entry's bucket to its prefab, so two different prefabs that fall
            // into one bucket can be detected.
            foreach(var entry in table.Entries)capturedBuckets[NativeLuckCounters.Bucket(global::StringExtensionMethods.GetStableHashCode(entry.Prefab),entry.Chance)]=entry.Prefab;
            foreach(var stored in drop.m_drops){
                if(stored is null||!stored.m_prefab)continue;
                var effective=CharacterDropPatch.EffectiveChance(drop,stored);
                // Only drops whose effective chance is above zero and at most the bad-luck
                // threshold take part in the collision check.
                if(!(effective>0f&&effective<=Loot.LootMath.BadLuckThreshold))continue;
                var bucket=NativeLuckCounters.Bucket(global::StringExtensionMethods.GetStableHashCode(stored.m_prefab.name),effective);
                // A bucket already claimed by a different prefab makes the credit ambiguous, so
                // the whole credit is refused instead of guessing which prefab owns it.
                if(capturedBuckets.TryGetValue(bucket,out var peer)&&peer != stored.m_prefab.name)return false;
                capturedBuckets[bucket]=stored.m_prefab.name;
            }
            var deadId=dead.GetZDOID();
            var attackerId=attacker.GetZDOID();
            if(deadId.IsNone()||attackerId.IsNone()||attackerZdo.GetOwner()==0L)return false;
            credit=new Credit{
                Player=player,View=attackerView,Dead=deadId,Attacker=attackerId,
                Position=dead.transform.position,World=world,Generation=currentGeneration,Owner=view.GetZDO().GetOwner(),Table=table,WeightedSupported=attackerZdo.GetInt(PityProtocolKey,0)==1
            };return true;
        }
        /// <summary>
        /// Sends nothing when a session or world check fails, the generation has changed, the
        /// LuckyKills cheat is on, ownership of the view was lost, or there are more than
        /// MaximumRows deltas.
        /// </summary>
        internal static void Send(Credit credit,List<LuckDelta> deltas){
            if(StorageManager.CurrentMode==LuckMode.Attributed)return;
            if(!Session(out var world,out var generation)||world!=credit.World||generation!=credit.Generation||(Plugin.Settings?.Get(WildbloodSettings.Cheats.LuckyKills)??false)||!NativeRpcOwnership.OwnsView(credit.View,NativeRpcOwner.LuckPlayer)||deltas.Count>MaximumRows)return;
            var weighted=deltas.Exists(delta=>delta.Weighted);
            // Weighted deltas require that both the captured credit and the killer's current ZDO
            // advertise pity protocol 1.
            if(weighted && (!credit.WeightedSupported||credit.View.GetZDO()?.GetInt(PityProtocolKey,0)!=1))return;
            // Packet layout is world, dead ZDOID, attacker ZDOID, kill position, delta count, then
            // one wire string per delta. Receive reads the fields in this exact order.
            var packet=new ZPackage();packet.Write(world);packet.Write(credit.Dead);packet.Write(credit.Attacker);packet.Write(credit.Position);packet.Write(deltas.Count);
            foreach(var delta in deltas)packet.Write(delta.ToWire());
            // The dead ZDO must still be owned by the capturing peer. The read position is rewound
            // because the local path reads this same package object.
            if(packet.Size()>MaximumPacketBytes||credit.Owner!=ZNet.GetUID())return;var deadZdo=ZDOMan.instance?.GetZDO(credit.Dead);if(deadZdo is null||deadZdo.GetOwner()!=credit.Owner)return;packet.SetPos(0);
            // When the killer is the local player and this peer owns their view, Receive is called
            // directly with this peer as sender. Otherwise the packet goes by RPC to the owner of
            // the killer's view.
            if(credit.Player==global::Player.m_localPlayer&&credit.View.IsOwner())Receive(credit.Player,credit.View,world,generation,credit.Owner,packet);
            else credit.View.InvokeRPC(credit.View.GetZDO().GetOwner(),Rpc,packet);
        }
        internal static void SendDecision(Player player,long target,byte[] bytes){
            if(!player||!player.m_nview||!player.m_nview.IsValid()||bytes is null||bytes.Length>MaximumPacketBytes||!NativeRpcOwnership.OwnsView(player.m_nview,NativeRpcOwner.LuckPlayer))return;
            // A decision addressed to this peer is handed to LuckDeathAdmission directly and does
            // not go over the network.
            if(target==ZNet.GetUID())LuckDeathAdmission.Receive(player,player.m_nview,ZNet.GetUID(),bytes);
            else player.m_nview.InvokeRPC(target,LuckDeathAdmission.Rpc,new ZPackage(bytes));
        }
        /// <summary>
        /// True only for the local player's own luck-owned view when the world and generation match
        /// those captured at registration and the LuckyKills cheat is not on.
        /// </summary>
        private static bool OwnedLocal(Player player,ZNetView view,long world,long capturedGeneration){return player&&player==global::Player.m_localPlayer&&player.m_nview==view&&view.IsValid()&&view.IsOwner()&&NativeRpcOwnership.OwnsView(view,NativeRpcOwner.LuckPlayer)&&Session(out var currentWorld,out var currentGeneration)&&world==currentWorld&&capturedGeneration==currentGeneration&&Plugin.Settings?.Get(WildbloodSettings.Cheats.LuckyKills)!=true;}
        private static void Receive(Player player,ZNetView view,long world,long capturedGeneration,long sender,ZPackage package){
            if(StorageManager.CurrentMode==LuckMode.Attributed||LuckDeathAdmission.Holds(player,world))return;
            if(!OwnedLocal(player,view,world,capturedGeneration)||package is null||package.Size()>MaximumPacketBytes||ZDOMan.instance is null||!ZNetScene.instance||!ZNet.instance)return;
            // The reserved flag stays true between adding the kill to pending and starting the
            // coroutine. If starting the coroutine throws, the finally block removes the
            // reservation.
            var deadId=ZDOID.None;var reserved=false;
            try{
            if(package.ReadLong()!=world)return;
            deadId=package.ReadZDOID();var attackerId=package.ReadZDOID();var position=package.ReadVector3();var size=package.ReadInt();Prune();
            // Prune runs first so that expired entries do not count against the MaximumClaims cap.
            // Repeated or in-flight kills are refused.
            if(deadId.IsNone()||attackerId.IsNone()||size<1||size>MaximumRows||!Finite(position)||completed.ContainsKey(deadId)||pending.Contains(deadId)||pending.Count>=MaximumClaims||completed.Count+pending.Count>=MaximumClaims)return;
            // The sender must own the dead ZDO, and its position must lie within 4 units of the
            // reported position (a squared distance of 16).
            var dead=ZDOMan.instance.GetZDO(deadId);if(sender==0L||dead is null||dead.GetOwner()!=sender||!Finite(dead.GetPosition())||(dead.GetPosition()-position).sqrMagnitude>16f)return;
            // On the server, a remote sender must be a connected and ready peer.
            if(ZNet.instance.IsServer()&&sender != ZNet.GetUID()){var peer=ZNet.instance.GetPeer(sender);if(peer is null||!peer.IsReady())return;}
            var attacker=ZNetScene.instance.FindInstance(attackerId)?.GetComponent<Character>();if(Resolve(attacker)!=player)return;
            var prefab=ZNetScene.instance.GetPrefab(dead.GetPrefab());var source=prefab?.GetComponent<CharacterDrop>();var sourceCharacter=prefab?.GetComponent<Character>();if(!source||!sourceCharacter||sourceCharacter.IsPlayer())return;
            var deltas=new List<LuckDelta>(size);var seen=new HashSet<int>();var pityCatalog=NativeWeightedPity.Catalog();
            // Each delta string is limited to 256 characters, must parse, and must use a bucket
            // not seen earlier in this packet. A weighted delta also needs pity protocol 1 on this
            // view.
            for(int i=0;i<size;++i){var text=package.ReadString();if(text.Length>MaximumClaims||!LuckDelta.TryParse(text,out var delta)||(delta.Weighted && view.GetZDO()?.GetInt(PityProtocolKey,0)!=1)||!seen.Add(NativeLuckCounters.Bucket(global::StringExtensionMethods.GetStableHashCode(delta.Prefab),delta.Chance))||!ValidDeltaWithCatalog(source,dead,delta,pityCatalog))return;deltas.Add(delta);}
            // Leftover bytes after the last delta cause the packet to be rejected.
            if(package.GetPos()!=package.Size())return;pending.Add(deadId);reserved=true;ZNet.instance.StartCoroutine(AfterDeathSync(player,view,world,capturedGeneration,sender,deadId,position,ZDOMan.instance,deltas,pityCatalog));reserved=false;
            }catch(Exception ex){Plugin.NativeLogger?.LogDebug("Luck claim refused: "+ex.GetType().Name);}
            finally{if(reserved)pending.Remove(deadId);}
        }
        private static bool ValidDelta(CharacterDrop source,ZDO dead,LuckDelta delta){return ValidDeltaWithCatalog(source,dead,delta,NativeWeightedPity.Catalog());}
        /// <summary>
        /// A counter of -1 means a reset. For weighted deltas, the first matching safe entry whose
        /// weight resolves decides the result: a reset must consume exactly that weight, and
        /// anything else must consume nothing and stay within MaximumReset.
        /// </summary>
        internal static bool ValidDeltaWithCatalog(CharacterDrop source,ZDO dead,LuckDelta delta,IReadOnlyList<PitySource> pityCatalog,int? capturedLevel=null){
            // Rejects chances outside the range above zero up to the bad-luck threshold, counters
            // below -1 and negative consumption.
            if(!(delta.Chance>0f&&delta.Chance<=Loot.LootMath.BadLuckThreshold)||delta.NewCounter<-1||delta.Consumed<0)return false;
            const int minimum=1;const float exponent=2f;int eligible=0;var chances=new List<float>();
            if(delta.Weighted){
                if(pityCatalog is null)return false;
                foreach(var entry in source.m_drops){if(entry is null||!entry.m_prefab||entry.m_prefab.name!=delta.Prefab||entry.m_chance!=delta.Chance||!NativeWeightedPity.SafeSource(source,entry,pityCatalog))continue;
                    if(WeightedPity.TryWeight(capturedLevel??dead.GetInt(global::ZDOVars.s_level,1),entry.m_levelMultiplier,out var weight))return delta.NewCounter==-1?delta.Consumed==weight:delta.Consumed==0&&delta.NewCounter<=NativeLuckCounters.MaximumReset(delta.Chance);}
                return false;
            }
            foreach(var entry in source.m_drops){if(entry is null||!entry.m_prefab||entry.m_prefab.name!=delta.Prefab)continue;
                // A level multiplier scales the chance by 2^(level-1), with a minimum factor of 1.
                // For example, 0.05 at level 3 becomes 0.05 × 4 = 0.2.
                var scaled=entry.m_levelMultiplier?entry.m_chance*Mathf.Max(minimum,(int)Mathf.Pow(exponent,(capturedLevel??dead.GetInt(global::ZDOVars.s_level,1))-1)):entry.m_chance;
                chances.Add(entry.m_chance);chances.Add(scaled);
                // Buckets are compared with hash 0, so only the chance decides whether an entry is
                // eligible.
                if(NativeLuckCounters.Bucket(0,entry.m_chance)==NativeLuckCounters.Bucket(0,delta.Chance)||NativeLuckCounters.Bucket(0,scaled)==NativeLuckCounters.Bucket(0,delta.Chance))eligible++;}
            if(eligible==0||!NativeLuckCounters.TryMaximumReset(delta.Chance,chances,out var maximum))return false;
            // A reset may consume between 1 and the number of eligible entries. Otherwise nothing
            // may be consumed, and the counter may not exceed the maximum derived from the
            // collected chances.
            return delta.NewCounter==-1?delta.Consumed>0&&delta.Consumed<=eligible:delta.Consumed==0&&delta.NewCounter<=maximum;
        }
        private static IEnumerator AfterDeathSync(Player player,ZNetView view,long world,long capturedGeneration,long sender,ZDOID deadId,Vector3 position,ZDOMan authority,List<LuckDelta> deltas,IReadOnlyList<PitySource> pityCatalog)
        {
            // Polls once per frame for 2 real seconds. If the death is not seen by then, nothing
            // is applied.
            float deadline=Time.realtimeSinceStartup+2f;
            try{while(Time.realtimeSinceStartup<=deadline){
                if(LuckDeathAdmission.Holds(player,world))yield break;
                if(!OwnedLocal(player,view,world,capturedGeneration)||ZDOMan.instance!=authority)yield break;
                // An existing ZDO that has changed owner or moved more than 4 units ends the
                // claim.
                var deadZdo=authority.GetZDO(deadId);if(deadZdo!=null&&(deadZdo.GetOwner()!=sender||!Finite(deadZdo.GetPosition())||(deadZdo.GetPosition()-position).sqrMagnitude>16f))yield break;
                var instance=ZNetScene.instance?ZNetScene.instance.FindInstance(deadId):null;var deadCharacter=instance?instance.GetComponent<Character>():null;
                // A death counts as seen when the ZDO is gone, the dead flag is set, the synced
                // health is 0 or less, or the live character is dead.
                if(deadZdo==null||deadZdo.GetBool(global::ZDOVars.s_dead,false)||deadZdo.GetFloat(global::ZDOVars.s_health,float.PositiveInfinity)<=0f||deadCharacter && (deadCharacter.IsDead()||deadCharacter.GetHealth()<=0f))
                {
                    if(!StorageManager.TryGetTable(player,world,out var current))yield break;
                    // Deltas are applied to a round-tripped copy. A failed weighted apply aborts
                    // before any change reaches the stored table.
                    var updated=LuckCodec.Parse(LuckCodec.Write(current));
                    foreach(var delta in deltas)
                        if(delta.Weighted){if(pityCatalog is null||!NativeWeightedPity.Apply(updated,pityCatalog,delta))yield break;}
                        else updated.Apply(delta);
                    foreach(var entry in updated.Entries)current.Set(entry.Prefab,entry.Chance,entry.Counter);
                    // Keeps the kill in completed for 300 seconds, so a repeated packet for it is
                    // refused.
                    completed[deadId]=Time.realtimeSinceStartup+300f;
                    StorageManager.UpdateMemoryCache(player,world);
                    yield break;
                }
                yield return null;
            }}finally{pending.Remove(deadId);}
        }
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x)&&!float.IsInfinity(value.x) && !float.IsNaN(value.y)&&!float.IsInfinity(value.y) && !float.IsNaN(value.z)&&!float.IsInfinity(value.z);
        }
        /// <summary>
        /// Expired keys are gathered into a separate list first because the dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private static void Prune(){Expired.Clear();foreach(var row in completed)if(row.Value<=Time.realtimeSinceStartup)Expired.Add(row.Key);foreach(var id in Expired)completed.Remove(id);}
        private static readonly List<ZDOID> Expired=new List<ZDOID>();
        /// <summary>
        /// Values captured by TryCredit and passed to Send, which rechecks them against the live
        /// session.
        /// </summary>
        internal sealed class Credit{internal Player Player;internal ZNetView View;internal ZDOID Dead;internal ZDOID Attacker;internal Vector3 Position;internal long World,Generation,Owner;internal LuckTable Table;internal bool WeightedSupported;internal LuckDeathAdmission.DeathScope Decision;}
    }
    /// <summary>
    /// Registers the luck handlers as each player is created. Tick repeats the registration for any
    /// view that is still not owned.
    /// </summary>
    [HarmonyPatch(typeof(Player),"Awake")]internal static class PlayerLuckRpcPatch{private static void Postfix(Player __instance){LuckAttributionRuntime.Register(__instance);}}
}
