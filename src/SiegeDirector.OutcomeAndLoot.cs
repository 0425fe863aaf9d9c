/*
 * Decides how a siege ends, hands out the Raid Captain's loot and tidies up raid entities and
 * effects. End records the finished raid kind for the owner's team, which RaidKindBusy then reads
 * along with running sieges and pending raids. ReleaseCharmed removes raiders that have turned,
 * and when the captain turns it drops per-player loot from RollLoot through DropAt. KindOf,
 * OwnerOf and IsAlive cache component checks in static tables: the kind and owner tables are
 * cleared together on a timer or size cap, and the alive table is cleared every frame. Tell sends
 * every siege message to players near the castle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Shared;
using ProjectM.Network;
using ProjectM.Scripting;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Stunlock.Core;

namespace CastleSieges;

public partial class SiegeDirector
{
    readonly Dictionary<long, int> _lastSiegeNight = new();
    readonly Dictionary<long, float> _homeSince = new();
    readonly HashSet<long> _testSieged = new();
    readonly List<Siege> _sieges = new();
    readonly System.Random _rng = new();

    bool _wasNight = true;
    float _nightStarted = -1;
    bool _nightRolled = true;
    float _dayStarted = -1;
    bool _dayRolled = true;
    /// <summary>
    /// Keyed by an entity whose UserOwner leads to a player, which RaidKindBusy turns into a team
    /// key to see whether a heart raid is pending for that team.
    /// </summary>
    readonly Dictionary<Entity, (FactionRow fac, string kind)> _pendingHeart = new();
    readonly Queue<SpawnJob> _spawnQueue = new(); // raider spawns are spread over several frames

    readonly HashSet<int> _dumped = new();
    readonly List<(Entity e, string name, float at)> _dumps = new();

    // spot approvals .................................................
    readonly Dictionary<(int, int), List<float3>> _footGrid = new();
    int _footGridVer = -1;
    float _footGridAt = -100f;
    readonly List<float3> _nearFootprints = new();
    List<float2> _heartSpots = new(); // sample spots
    float _heartSpotsAt = -100f;

    // castles .........................................................
    readonly HashSet<long> _dirtyCastles = new(); // castles whose pieces/doors changed since last look
    readonly HashSet<long> _loadedCastles = new();
    readonly ConcurrentQueue<(long key, (float3 pos, int gate)[] trails, float3[] spots)> _loaded = new();
    readonly Dictionary<long, CastleTrails> _trailsByCastle = new();
    readonly Dictionary<long, (float3 pos, int seg, float time)> _lastTrail = new();
    readonly Dictionary<long, float> _lastSample = new();
    int _nextSeg = 1;
    readonly Dictionary<long, float3> _lastInside = new(); // your units inside the castle: last floor they stood on
    readonly Dictionary<Entity, BuiltSet> _builtBy = new();
    readonly List<(Entity e, Entity owner, float at)> _pendingDestroy = new();
    readonly Dictionary<Entity, (CastleHeartEvent ev, float at)> _guardHearts = new();
    readonly Dictionary<long, float> _nextSteer = new();
    readonly Dictionary<long, (float3 last, float t)> _stuck = new();
    readonly Dictionary<long, Entity> _unitDoor = new();
    readonly HashSet<long> _engaged = new();
    readonly Dictionary<long, float> _nextSwing = new();
    readonly Dictionary<long, (float3 goal, float t)> _goal = new();
    readonly Dictionary<long, (float from, float until)> _gateWalk = new();
    readonly Dictionary<long, float> _lastNearDefender = new();
    readonly Dictionary<long, (float3 pos, float at)> _still = new();
    readonly Dictionary<long, int> _rescues = new();
    readonly Dictionary<long, Entity> _allyFoe = new();
    readonly Dictionary<long, (Entity e, float at)> _giveUp = new();
    readonly Dictionary<long, float> _plotOff = new();
    readonly List<(int to, float cost)> _edges = new();
    readonly Dictionary<long, float> _plotShort = new();
    readonly List<(float3 pos, float score)> _stepCands = new();
    /// <summary>
    /// Keyed by team entity; RaidKindBusy counts any entry as a busy "vblood" raid for that team.
    /// </summary>
    readonly Dictionary<Entity, FactionRow?> _pendingRaids = new();
    readonly HashSet<long> _sharpened = new();
    readonly Dictionary<long, float> _nextPoint = new();
    bool _externalAggroWorks = true;
    bool _alertWorks = true;

    // VFX entities queued for cleanup, with the time they are destroyed at
    readonly List<(Entity e, float at)> _vfxClean = new();
    /// <summary>
    /// Team key to the last raid kind that ended for it. In this file End only overwrites an entry,
    /// so a kind stays blocked until another kind ends for that team.
    /// </summary>
    readonly Dictionary<Entity, string> _recentKind = new();

    // Plays the heart-lost effect at a point; guid 0 falls back to the
    // configured effect, and an owner lends it its ownership and team.
    void HeartLostVfx(float3 at, int guid = 0, Entity owner = default)
    {
        if (guid == 0) guid = Settings.I("HeartLostEffect");
        // If the setting is also 0 there is no effect to play, so nothing is created.
        if (guid == 0) return;
        try
        {
            var sgm = Ecs.Server.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
            var fx = sgm.InstantiateEntityImmediate(Entity.Null, new(guid));
            if (fx == Entity.Null || !Ecs.EM.Exists(fx))
            {
                Plugin.L.LogWarning($"PVESieges: the heart-lost effect ({guid}) couldn't be made.");
                return;
            }
            // Each component is removed in its own try, so one failed removal doesn't stop the
            // others.
            foreach (var c in VfxStrip)
                try { if (Ecs.EM.HasComponent(fx, c)) Ecs.EM.RemoveComponent(fx, c); } catch { }
            // the effect takes the owner's ownership and team
            if (owner != Entity.Null && Ecs.EM.Exists(owner))
            {
                try { if (Ecs.Has<EntityOwner>(fx))
                          Ecs.Write(fx, new EntityOwner { Owner = owner }); } catch { }
                try { if (Ecs.Has<Team>(fx) && Ecs.Has<Team>(owner))
                          Ecs.Write(fx, Ecs.Read<Team>(owner)); } catch { }
            }
            if (Ecs.Has<Translation>(fx)) Ecs.Write(fx, new Translation { Value = at });
            if (Ecs.Has<LastTranslation>(fx))
                Ecs.Write(fx, new LastTranslation { Value = at });
            // the kill is deferred ten seconds, so the event machinery's closing
            // writes to the entity find it alive
            _vfxClean.Add((fx, Now + 10));
        }
        catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: the heart-lost effect failed: {ex.Message}"); }
    }

    void StepVfxKills()
    {
        // Walks backwards so RemoveAt doesn't shift unvisited entries; entries not yet due stay
        // queued.
        for (int i = _vfxClean.Count - 1; i >= 0; i--)
        {
            if (Now < _vfxClean[i].at) continue;
            var e = _vfxClean[i].e;
            // The entry is removed before the destroy, so a destroy that throws is not retried.
            _vfxClean.RemoveAt(i);
            try
            {
                if (Ecs.EM.Exists(e))
                    DestroyUtility.Destroy(Ecs.EM, e);
                _aliveNow[e] = false; // Exists lags the destroy; don't ask again this frame
            }
            catch { }
        }
    }

    static void DespawnLeftovers(Siege s)
    {
        // Entities that are already dead are skipped, and Tracked itself is left as it is.
        foreach (var e in s.Tracked)
            if (IsAlive(e))
            {
                DestroyUtility.Destroy(Ecs.EM, e);
                _aliveNow[e] = false; // Exists lags the destroy; don't ask again this frame
            }
    }

    /// <summary>
    /// Packs component checks into bits: 1 door, 2 wall, 4 health, 8 translation, 16 heart, plus
    /// Kind.Entrance. A door with health and translation gives 1|4|8 = 13. After 600 seconds or
    /// 200000 entries both this table and the owner table are emptied.
    /// </summary>
    static byte KindOf(Entity e)
    {
        if (Now - _kindsClearedAt > 600 || _kindOf.Count > 200000) // bound it on main worlds
        { _kindsClearedAt = Now; _kindOf.Clear(); _ownerOf.Clear(); }
        if (_kindOf.TryGetValue(e, out var k)) return k;
        // A missing entity gets 0 without being cached, so it is checked again on the next call.
        if (!Ecs.EM.Exists(e)) return 0;
        k = (byte)((Ecs.Has<Door>(e) ? 1 : 0) | (Ecs.Has<CastleWall>(e) ? 2 : 0)
                   | (Ecs.Has<Health>(e) ? 4 : 0) | (Ecs.Has<Translation>(e) ? 8 : 0)
                   | (Ecs.Has<CastleHeart>(e) ? 16 : 0) | (IsEntranceRaw(e) ? Kind.Entrance : 0));
        return _kindOf[e] = k;
    }
    // the castle heart a castle piece is connected to; cached, and a cleared
    // table just re-resolves it once
    static Entity OwnerOf(Entity piece)
    {
        // Entity.Null is cached too, so a piece without a heart connection is only resolved once
        // per clearing.
        if (_ownerOf.TryGetValue(piece, out var o)) return o;
        if (!Ecs.EM.Exists(piece)) return Entity.Null;
        var heart = Ecs.Has<CastleHeartConnection>(piece)
            ? Ecs.Read<CastleHeartConnection>(piece).CastleHeartEntity.GetEntityOnServer()
            : Entity.Null;
        return _ownerOf[piece] = heart;
    }
    static bool IsDoor(Entity e) => (KindOf(e) & 1) != 0;
    static bool IsWall(Entity e) => (KindOf(e) & 2) != 0; // CastleWall is a castle's own stone
    static bool HasHealth(Entity e) => (KindOf(e) & 4) != 0;
    static bool IsHeart(Entity e) => (KindOf(e) & 16) != 0;

    // Dead/destroyed is not "here" (stale-census guard); Health.IsDead flags
    // before the destroy tag lands. Cached per frame.
    static bool IsAlive(Entity e)
    {
        if (_aliveFrame != Time.frameCount) { _aliveNow.Clear(); _aliveFrame = Time.frameCount; }
        if (_aliveNow.TryGetValue(e, out var v)) return v;
        v = Ecs.EM.Exists(e)
            && !Ecs.Has<Dead>(e) && !Ecs.Has<DestroyTag>(e)
            && (!HasHealth(e) || !Ecs.Read<Health>(e).IsDead);
        return _aliveNow[e] = v;
    }

    // Is a raid of this kind already busy for this team: the kind it last
    // ended, a siege of it running now, or a pending raid or heart raid?
    bool RaidKindBusy(Entity team, string kind)
    {
        if (team == Entity.Null) return false;
        if (_recentKind.TryGetValue(team, out var rk) && rk == kind) return true;
        foreach (var s in _sieges)
            if (s.Kind == kind && s.Phase != Phase.Done && s.Owner != Entity.Null
                && Ecs.EM.Exists(s.Owner) && TeamKey(s.Owner) == team) return true;
        if (kind == "vblood")
            return _pendingRaids.ContainsKey(team);
        foreach (var e in _pendingHeart.Keys)
            if (Ecs.EM.Exists(e) && Ecs.Has<UserOwner>(e)
                && Ecs.Read<UserOwner>(e).Owner.GetEntityOnServer() is var o
                && o != Entity.Null && Ecs.EM.Exists(o)
                && TeamKey(o) == team) return true;
        return false;
    }

    /// <summary>
    /// The phase is set to Done before any message goes out. Only a loss despawns the leftover
    /// raiders; a win leaves them in place.
    /// </summary>
    void End(Siege s, bool won)
    {
        // remember the kind per team so it isn't rolled again straight away;
        // standing orders ("command") are exempt
        try { if (s.Kind != "command" && s.Owner != Entity.Null && Ecs.EM.Exists(s.Owner))
                  _recentKind[TeamKey(s.Owner)] = s.Kind; } catch { }
        s.Phase = Phase.Done;
        if (!won)
        {
            DespawnLeftovers(s);
            Tell(s, s.Faction.Defeat);
            Plugin.L.LogInfo($"PVESieges: siege by {s.Faction.Id} ended without victory.");
            return;
        }
        Tell(s, s.Faction.Victory);
        Plugin.L.LogInfo($"PVESieges: VICTORY over {s.Faction.Id}.");
    }

    // A raider that is charmed, imprisoned, or no longer on the team it
    // spawned with.
    static bool Charmed(Entity e)
    {
        if (HasBuff(e, CharmBuff, out _) || HasBuff(e, ImprisonedBuff, out _)) return true;
        // A raider with no recorded spawn team counts as charmed only when it has one of the two
        // buffs.
        return Ecs.Has<Team>(e) && _spawnTeam.TryGetValue(e, out var t) && Ecs.Read<Team>(e).Value != t;
    }

    // Raiders bent to the player's side leave the raid; a charmed Raid Captain
    // bows out and drops his loot.
    void ReleaseCharmed(Siege s)
    {
        // Walks backwards because matching raiders are removed in place.
        for (int i = s.Tracked.Count - 1; i >= 0; i--)
        {
            var e = s.Tracked[i];
            if (!IsAlive(e) || !Charmed(e)) continue;
            s.Tracked.RemoveAt(i);
            ForgetRaider(e);
            // A turned sapper can't carry the bomb, so the bomb is left without a sapper.
            if (s.Bomb != null && s.Bomb.Sapper == e) s.Bomb.Sapper = Entity.Null;
            if (e == s.Captain)
            {
                // The position is saved before Captain is cleared, because DropCaptainLoot drops
                // around CaptainPos.
                if (Ecs.Has<Translation>(e)) s.CaptainPos = Ecs.Read<Translation>(e).Value;
                s.ToldCaptainDown = true;
                Tell(s, "You've bent the Raid Captain (" + s.CaptainName + ") to your will!");
                // LootDropped makes sure the captain's spoils drop only once per siege.
                if (!s.LootDropped)
                {
                    s.LootDropped = true;
                    long t = Prof.Start();
                    DropCaptainLoot(s);
                    Prof.Stop("Raid Captain's spoils", t, "raid upkeep");
                }
                s.Captain = Entity.Null;
            }
            Plugin.Dbg("PVESieges: a raider was charmed; it leaves the raid.");
        }
    }

    /// <summary>
    /// 0 below level 30, 1 for 30–49, 2 for 50–69, 3 from 70 up; for example level 45 gives 1.
    /// </summary>
    static int Difficulty(Siege s) =>                  // from the raid level
        s.RaidLevel >= 30 ? s.RaidLevel >= 50 ? s.RaidLevel >= 70 ? 3 : 2 : 1 : 0;

    void DropCaptainLoot(Siege s)
    {
        try
        {
            // At least one share is rolled even when nobody is near the castle. Each nearby player
            // gets an independent roll, and all shares drop around the same spot.
            int beneficiaries = Math.Max(1, PlayersNear(s.Home, Settings.F("RewardRadius")).Count);
            var per = new List<string>();
            for (int b = 0; b < beneficiaries; b++)
            {
                var loot = RollLoot(s);
                foreach (var (g, amt, _) in loot)
                    DropAt(RingPoint(s.CaptainPos, 0.3f, 1.8f), g, amt);
                per.Add(string.Join(", ", loot.Select(x => x.name)));
            }
            Tell(s, "The Raid Captain dropped its spoils where it fell!");
            foreach (var line in per)
                Tell(s, line.Length > 380 ? line.Substring(0, 377) + "..." : line);
            Plugin.L.LogInfo($"PVESieges: Raid Captain loot ({s.Faction.Id}, raid level {s.RaidLevel}, difficulty {Difficulty(s)}, {beneficiaries} share(s)): {string.Join(" | ", per)}");
        }
        catch (Exception e) { Plugin.L.LogWarning($"PVESieges: dropping the Raid Captain's loot failed: {e.Message}"); }
    }

    static void DropAt(float3 pos, int guid, int amount)
    {
        var items = Ecs.Server.GetExistingSystemManaged<GameDataSystem>().ItemHashLookupMap;
        // A temporary buffer is played back and disposed at once, so the dropped item exists when
        // the call returns.
        var ecb = new EntityCommandBuffer(Allocator.Temp);
        InventoryUtilitiesServer.CreateDroppedItemEntity(Ecs.EM, ecb, items, pos, new PrefabGUID(guid), amount);
        ecb.Playback(Ecs.EM);
        ecb.Dispose();
    }

    List<(int guid, int amount, string name)> RollLoot(Siege s)
    {
        // Difficulty scales material amounts and chooses the shard tier.
        int d = Difficulty(s);
        var mats = new[] { 1756759271, 1124754136, 1369704914, 1013123646, 1843771602, 160546531, 1055966721 };
        var shards = new[] { 835362386, 363919597, 607512541, 102045332, 835231114, 831365144, 829181643, 831262995, 829130851 };
        var loot = new List<(int, int, string)>();
        // Faction ids are matched exactly. "legion" below raid level 70 shares the lesserlegion
        // table; from level 70 up it falls through to the default table.
        switch (s.Faction.Id)
        {
            case "bandits": case "treants": case "skeletons":
                Mat(R(1, 3)); Shard(R(1, 2));
                break;
            case "militia": case "dunley":
                Mat(R(1, 3)); Shard(1); CoinRange(50, 200);
                if (_rng.NextDouble() < Settings.F("RareWeaponShardChance")) Weapon(false);
                break;
            case "legion" when s.RaidLevel < 70:
            case "lesserlegion":
                Mat(R(1, 3)); Shard(1); CoinRange(200, 500); Coin(1);
                if (_rng.NextDouble() < Settings.F("CommonWeaponShardChance")) Weapon(false);
                break;
            case "ghosts": case "transcendum":
                Mat(R(2, 4)); Shard(R(1, 2)); Coin(1);
                break;
            default: // any other faction, and the legion from raid level 70 up
                Mat(R(2, 4)); Shard(R(1, 3)); Coin(R(1, 2));
                Weapon(false); Weapon(true);
                break;
        }
        return loot;

        // Both bounds are inclusive: R(1, 3) yields 1, 2 or 3.
        int R(int min, int max) => _rng.Next(min, max + 1);
        int Pick(PrefabGUID[] pool) => pool[_rng.Next(pool.Length)].GuidHash;
        // The amount is n × (1 + d), so 2 rolled at difficulty 2 gives 6. An item with no known
        // name is labelled "raid loot".
        void Mat(int n, int floor = 0) { var i = floor + _rng.Next(mats.Length - floor); loot.Add((mats[i], n * (1 + d), Ecs.Names.TryGetValue(mats[i], out var t) ? t : "raid loot")); }
        // The tier index is idx[min(d, 8)]. Because d is at most 3, only idx entries 0–3 are used,
        // which select shards[0] or shards[1].
        void Shard(int n) { var idx = new[] { 0, 1, 1, 1, 2, 3, 5, 6, 6 }; int pick = Math.Min(d, idx.Length - 1); int g = shards[idx[pick]]; loot.Add((g, n, Ecs.Names.TryGetValue(g, out var t) ? t : "shard")); }
        // Next's upper bound is exclusive, so CoinRange(50, 200) gives 50 to 199.
        void CoinRange(int min, int max, int floor = 0) => Coin(floor + _rng.Next(min, max));
        void Coin(int n) => loot.Add((-1782564447, n, "Wads of Bills"));
        void Weapon(bool unique)
        {
            var g = unique ? Pick(ShatteredWeapons.Purple) : Pick(ShatteredWeapons.Blue);
            loot.Add((g, 1, Ecs.Names.TryGetValue(g, out var t) ? t : (unique ? "Unique Weapon" : "Common Weapon")));
        }
    }

    void Tell(Siege s, string text)
    {
        var msg = new FixedString512Bytes($"<color={s.Faction.Color}>[Castle Siege]</color> {text}");
        // everyone within twice the reward radius
        foreach (var d in PlayersNear(s.Home, Settings.F("RewardRadius") * 2))
            if (WantsMessages(d.User))
                ServerChatUtils.SendSystemMessageToClient(Ecs.EM, d.User, ref msg);
    }
}
