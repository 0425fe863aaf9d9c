using System;
using System.Linq;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;

namespace CastleSieges;

/// <summary>Steers the raiders of each siege; owns the per-raider steering maps.</summary>
public partial class SiegeDirector
{
    // There is no swing button for NPCs, so a raider at the heart is told to cast the ability on
    // its first slot itself. If that throws, it is said once and the raiders just stand there.
    void HeartSwing(Siege s, Entity e, long k)
    {
        long prof = Prof.Start();
        try
        {
            if (!Settings.B("HeartAttackAnimations")) return;
            if (_nextSwing.TryGetValue(k, out float t) && Now < t) return;
            // The next swing comes 0.8 to 1.4 s later, picked at random per raider. It is set
            // before the cast is tried, so a cast that throws still waits out the gap.
            _nextSwing[k] = Now + 0.8f + (float)_rng.NextDouble() * 0.6f;
            try
            {
                float3 aim = HeartCenter(s.Heart, s.Home);
                Face(e, aim);
                // The cast event names the caster by its NetworkId, so a raider without one, or
                // without ability slots, is only turned to face the heart.
                if (!Ecs.Has<NetworkId>(e) || !Ecs.EM.HasBuffer<AbilityGroupSlotBuffer>(e)) return;
                var slots = Ecs.EM.GetBuffer<AbilityGroupSlotBuffer>(e, false);
                if (slots.Length == 0) return;
                var ag = slots[0].BaseAbilityGroupOnSlot;
                if (ag.GuidHash == 0) return;
                // The cast goes out under the siege owner's user; its User index is passed along
                // with it.
                if (s.Owner == Entity.Null || !Ecs.EM.Exists(s.Owner)) return;
                var ev = new CastAbilityServerDebugEvent
                {
                    AbilityGroup = ag,
                    Who = Ecs.Read<NetworkId>(e),
                    AimPosition = new Il2CppSystem.Nullable_Unboxed<float3>(aim),
                };
                var from = new FromCharacter { User = s.Owner, Character = e };
                Ecs.Server.GetExistingSystemManaged<DebugEventsSystem>()
                    .CastAbilityServerDebugEvent(Ecs.Read<User>(s.Owner).Index, ref ev, ref from);
            }
            catch (Exception err)
            {
                // Only the first failure is logged. After that, failures pass silently for as long
                // as this director lives.
                if (!_toldSwing)
                {
                    _toldSwing = true;
                    Plugin.L.LogWarning($"PVESieges: raiders couldn't swing at the heart ({err.Message}); they just stand there.");
                }
            }
        }
        finally { Prof.Stop("heart swings", prof, "steering raiders"); }
    }

    static bool AnyWithin(List<Defender> defs, float3 p, float r)
    {
        foreach (var d in defs) if (math.distance(d.Pos, p) <= r) return true;
        return false;
    }

    // A raider near a gate is walked up to it and stops there; one that cannot reach it in 15 s
    // gives up on it for 20 s.
    bool GateApproach(Siege s, Entity e, float3 p, long k, List<(Entity Door, float3 Pos)> doorList, List<Defender> defenders, float reach, out bool arrived)
    {
        arrived = false;
        // Gave up on its gate a moment ago: left alone until that runs out.
        if (_gateWalk.TryGetValue(k, out var rest) && Now < rest.until) return false;
        // Once the route is known, only gates on that route or the main gate count; before that,
        // any door does.
        bool Usable(Entity d) => d != Entity.Null && IsDoor(d)
            && (!s.RouteKnown || s.WayDoors.Contains(d) || d == s.MainDoor);
        // The gate the raider is walking at, if it is at one: what it is heading for, else the
        // main gate.
        Entity door = Entity.Null;
        float3 doorPos = default;
        if (_unitDoor.TryGetValue(k, out Entity head) && Usable(head))
            foreach (var door0 in doorList) if (door0.Door == head) { door = head; doorPos = door0.Pos; break; }
        if (door == Entity.Null && Usable(s.MainDoor))
            foreach (var door0 in doorList) if (door0.Door == s.MainDoor) { door = s.MainDoor; doorPos = door0.Pos; break; }
        if (door == Entity.Null) { _gateWalk.Remove(k); return false; }
        // The gate being bombed is left to the sapper.
        if (s.Bomb != null && s.Bomb.Door == door) { _gateWalk.Remove(k); return false; }
        // The distance is measured flat. Height is checked on its own against 4 m, so a gate on
        // the floor above is never approached.
        float to = math.distance(XZ(p), XZ(doorPos));
        // Too far from the gate, or on another floor.
        if (to > GateApproachRange + WideBy(door) || math.abs(doorPos.y - p.y) > 4f)
            { _gateWalk.Remove(k); return false; }
        // Already nearer the heart than the gate: it is through.
        if (math.distance(XZ(p), XZ(s.Home)) < math.distance(XZ(doorPos), XZ(s.Home)) - 0.5f)
            { _gateWalk.Remove(k); return false; }
        _unitDoor[k] = door;
        // Here: stand by it.
        if (to <= reach + WideBy(door))
        {
            SetHome(e, p);
            _gateWalk.Remove(k);
            _stuck.Remove(k);
            arrived = true;
            return true;
        }
        // On the way: to a point just outside the gate, on the side the raider comes from.
        float2 dir = XZ(p) - XZ(doorPos);
        // A raider standing on the gate's spot gives no direction, so it falls back to
        // heart-to-gate, which points outward.
        dir = math.lengthsq(dir) < 0.01f ? XZ(doorPos) - XZ(s.Home) : dir;
        // The 0.001 nudge keeps the vector nonzero when the gate sits on the heart, so normalize
        // never sees zero.
        dir = math.normalize(dir + new float2(0.001f, 0f));
        // For a gate 10 wide, the goal is 2 + 10 × 0.3 = 5 m beyond the gate's centre, at the
        // raider's own height.
        var after = new float3(doorPos.x + dir.x * (2f + WideBy(door) * 0.3f), p.y, doorPos.z + dir.y * (2f + WideBy(door) * 0.3f));
        if (WallBetween(p, after, _walls)) { _gateWalk.Remove(k); return false; }
        // The first time through, it stamps the walk start; the give-up end of 0 never blocks the
        // check at the top.
        if (!_gateWalk.TryGetValue(k, out rest)) _gateWalk[k] = rest = (Now, 0f);
        if (Now - rest.from > 15f)
        {
            // The raider is left out until 20 s from now, and its next walk is timed from then.
            _gateWalk[k] = (Now + 20f, Now + 20f);
            Plugin.Dbg("PVESieges: a raider couldn't reach the door in front of it in 15 s; stepping again for a while.");
            return false;
        }
        Go(e, after, p, defenders);
        return true;
    }

    static bool NearStanding(List<(float2 Mid, float Reach)> standing, float2 p, float r)
    {
        foreach (var (pos, reach) in standing) if (math.distance(pos, p) <= r + reach) return true;
        return false;
    }

    static IEnumerable<int> NodesNear(WalkGraph g, float3 p, float r)
    {
        // Cells are 2 m square, the same as the walked-way map's grid. For example, a radius of 3
        // around x = 5 covers cells 1 to 4.
        int x0 = (int)math.floor((p.x - r) / 2f), x1 = (int)math.floor((p.x + r) / 2f);
        int z0 = (int)math.floor((p.z - r) / 2f), z1 = (int)math.floor((p.z + r) / 2f);
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
                if (g.Grid.TryGetValue((x, z), out var nodes))
                    foreach (var t in nodes)
                        if (math.distance(XZ(g.N[t]), XZ(p)) <= r)
                            yield return t;
    }

    // Raiders that have lost the fight: put back near the others, or removed.
    void CullLost(Siege s)
    {
        var defs = OnlinePlayers();
        int removed = 0;
        // A raider is put back at most twice, and only after it has stood still this long.
        const int maxRescues = 2;
        const float lingerSeconds = 8f;
        float reachPad = Settings.F("WallReach");
        float loseSeconds = Settings.F("StragglerSeconds");
        float aggroRange = Settings.F("RaiderAggroRange");
        float standOff = Settings.F("HeartStandOff");
        // Standing blockers with their widths; a raider near one still has something to hit, so it
        // is neither put back nor called idle.
        var standing = s.Blockers.Where(b => Ecs.EM.Exists(b) && !Ecs.Has<Dead>(b)).Select(b => (XZ(PiecePos(b)), WideBy(b))).ToList();
        // Where raiders are on the move: a raider put back is set down beside one of them.
        var movers = s.Tracked.Where(t => IsAlive(t) && Ecs.Has<Translation>(t) && _still.TryGetValue(Key(t), out var q) && Now - q.at < lingerSeconds).Select(Pos).ToList();
        int parked = 0; int kept = 0; int far = 0; int dug = 0; int idle = 0; int off = 0;
        List<(float2, float2, float)>? walls = null;
        List<(Entity, float3)>? doors = null;
        foreach (Entity e in s.Tracked)
        {
            if (!Ecs.EM.Exists(e) || Ecs.Has<Dead>(e)) continue;
            long k = Key(e);
            // Switched off by the game because no player is near: switched back on.
            if (KeepAwake(e)) { kept++; continue; }
            // Still disabled after KeepAwake returned false means the game turned it off for
            // another reason, and it is destroyed.
            if (Ecs.Has<Disabled>(e)) { DestroyUtility.Destroy(Ecs.EM, e); _aliveNow[e] = false; removed++; off++; continue; }
            if (!Ecs.Has<Translation>(e) || !IsAlive(e)) continue;
            float3 p = Pos(e);
            // The still timer restarts whenever the raider has drifted more than 1.5 m from where
            // it was last seen.
            if (!_still.TryGetValue(k, out var st) || math.distance(st.pos, p) > 1.5f) { _still[k] = (p, Now); st = _still[k]; }
            // No player within 60 m.
            bool alone = !AnyWithin(defs, p, 60f);
            // Alone and standing still: set down beside a raider on the move that is no further in,
            // not behind a wall or a closed gate, and on the same side of the bombed gate; else back
            // at the form-up point. The sapper and raiders at the bombed gate stay where they are.
            _rescues.TryGetValue(k, out int tries);
            // It must also be 8 s into the wave, not fighting, not at a blocker, and more than 3 m
            // beyond the heart stand-off.
            bool putBack = alone && tries < maxRescues && Now - st.at >= lingerSeconds
                && Now - s.WaveStartedAt >= 8f
                && !_engaged.Contains(k) && !NearStanding(standing, XZ(p), reachPad + 0.5f)
                && math.distance(XZ(p), XZ(s.Home)) > standOff + 3f
                && !(s.Bomb != null && (e == s.Bomb.Sapper || math.distance(XZ(p), XZ(s.Bomb.DoorPos)) <= 14f));
            if (putBack)
            {
                // With no bombed gate, gateR is -1. That makes inside false and drops the
                // same-side test below.
                float gateR = s.Bomb == null ? -1f : math.distance(XZ(s.Bomb.DoorPos), XZ(s.Home));
                bool inside = gateR > 0f && math.distance(XZ(p), XZ(s.Home)) < gateR;
                walls ??= WallRects(s);
                // Walls and closed standing doors are gathered only when some raider is actually
                // put back, and then once per pass.
                doors ??= s.Obstacles.Where(b => Ecs.EM.Exists(b) && IsDoor(b) && !IsOpenDoor(b) && DoorStands(b)).Select(b => (b, PiecePos(b))).ToList();
                float myToHeart = math.distance(XZ(p), XZ(s.Home));
                var candidates = movers.Where(m =>
                    math.distance(m, p) > 3f &&
                    !defs.Any(d => math.distance(d.Pos, m) <= GateApproachRange) &&
                    (gateR < 0f || math.distance(XZ(m), XZ(s.Home)) < gateR == inside) &&
                    math.distance(XZ(m), XZ(s.Home)) >= myToHeart - 2f &&
                    !WallBetween(p, m, walls) &&
                    DoorOn(p, m, doors) == Entity.Null
                ).OrderBy(m => math.distance(m, p)).ToList();
                float3 target = candidates.Count > 0 ? candidates[0] : s.FormUp;
                Place(e, RingPoint(target, 0.5f, 1.5f));
                // Its timers are cleared so the jump is not read as standing still or being stuck.
                _rescues[k] = tries + 1; _still.Remove(k); _stuck.Remove(k); _lastNearDefender.Remove(k);
                parked++; continue;
            }
            // From 30 s into the wave: a raider long far from every defender and stuck, one idle in
            // one spot, or one under the ground is removed; the captain is walked back instead.
            if (Now - s.WaveStartedAt >= 30f)
            {
                bool farFromAll = !AnyWithin(defs, p, 70f) && math.distance(p, s.Home) > 40f;
                // While far from everyone, the first moment it went far is kept; being near anyone
                // resets it to now.
                if (farFromAll) { if (!_lastNearDefender.TryGetValue(k, out _)) _lastNearDefender[k] = Now; }
                else _lastNearDefender[k] = Now;
                // Both conditions are needed: far from every defender for StragglerSeconds, and
                // stuck for as long. A raider with no stuck entry is never a stray.
                bool stray = farFromAll && Now - _lastNearDefender[k] >= loseSeconds && _stuck.TryGetValue(k, out var sk) && Now - sk.t >= loseSeconds;
                bool leftIdle = !_engaged.Contains(k) && !AnyWithin(defs, p, aggroRange)
                    && math.distance(XZ(p), XZ(s.Home)) > standOff + 3f
                    && !NearStanding(standing, XZ(p), reachPad + 0.5f)
                    && math.distance(XZ(p), XZ(s.FormUp)) > 15f
                    && !(s.Bomb != null && math.distance(XZ(p), XZ(s.Bomb.DoorPos)) <= Settings.F("BombStandBack") + 8f)
                    && Now - st.at >= loseSeconds;
                // A raider is only counted as underground when no player is within 10 m of its
                // height, so fights in cellars stay.
                bool under = Underground(s, p) && !defs.Any(d => math.abs(d.Pos.y - p.y) < 10f);
                if (stray || leftIdle || under)
                {
                    if (stray) far++;
                    else if (under) dug++;
                    else idle++;
                    // The captain is moved back to the form-up point instead. It is not counted as
                    // removed, but its tally above still grows.
                    if (e == s.Captain) { Place(e, RingPoint(s.FormUp, 0.5f, 2f)); _still.Remove(k); _stuck.Remove(k); continue; } // can't vanish; walks back
                    DestroyUtility.Destroy(Ecs.EM, e);
                    _aliveNow[e] = false; _still.Remove(k); removed++;
                    continue;
                }
            }
        }
        // Said once per wave.
        if (kept > 0 && s.WokeLoggedWave != s.Wave)
        {
            s.WokeLoggedWave = s.Wave;
            Plugin.Dbg($"PVESieges: wave {s.Wave}: the game switches off raiders with no player near; they're kept awake (noted once per wave).");
        }
        if (parked > 0) { Plugin.Dbg($"PVESieges: put {parked} stuck raider(s) back with the army."); }
        if (removed > 0)
            Plugin.L.LogInfo($"PVESieges: wave {s.Wave}: removed {removed} lost raider(s): {far} far from every defender too long, {idle} stuck in one spot with nothing to do, {dug} under the ground, {off} switched off by the game.");
    }

    // Well below both the heart and the form-up point, and under the ground there or with none.
    bool Underground(Siege s, float3 p)
    {
        // Anything above the lower of heart and form-up, less GateApproachRange, is never
        // underground.
        if (p.y >= math.min(s.Home.y, s.FormUp.y) - GateApproachRange) return false;
        var ground = GroundAt(p, s.FormUp.y);
        return ground.n == 0 || p.y < ground.h - 15f;
    }

    // The game switches off units with no player near; a raider is kept on. True when it had
    // been switched off and was switched back on.
    static bool KeepAwake(Entity e)
    {
        bool woke = false;
        try
        {
            // The marker is removed as well, so the game does not switch the raider off again.
            if (Ecs.Has<DisableWhenNoPlayersInRangeOfChunk>(e))
                Ecs.EM.RemoveComponent(e, Ecs.RO<DisableWhenNoPlayersInRangeOfChunk>());
            if (Ecs.Has<DisabledDueToNoPlayersInRange>(e))
            {
                Ecs.EM.RemoveComponent(e, Ecs.RO<DisabledDueToNoPlayersInRange>());
                // Disabled is lifted only when the no-players marker was present; other disables
                // are left alone.
                if (Ecs.Has<Disabled>(e))
                    Ecs.EM.RemoveComponent(e, Ecs.RO<Disabled>());
                woke = true;
            }
        }
        catch (Exception err)
        {
            Plugin.L.LogWarning($"PVESieges: couldn't keep a raider awake: {err.Message}");
        }
        return woke;
    }

    // A siege's pieces and raiders leave the shared maps.
    void Forget(Siege s)
    {
        foreach (Entity b in s.Obstacles) { _geom.Remove(b); _rect.Remove(b); }
        foreach (Entity nb in s.Neighbours) { _geom.Remove(nb); _rect.Remove(nb); }
        foreach (Entity bd in s.Blockers) _bombsTaken.Remove(bd);
        foreach (Entity e in s.Tracked) ForgetRaider(e);
    }

    void ForgetRaider(Entity e)
    {
        long k = Key(e);
        _stuck.Remove(k);
        _still.Remove(k);
        _rescues.Remove(k);
        _nextPoint.Remove(k);
        _unitDoor.Remove(k);
        _lastNearDefender.Remove(k);
        _sharpened.Remove(k);
        _engaged.Remove(k);
        _allyFoe.Remove(k);
        _giveUp.Remove(k);
        _nextSteer.Remove(k);
        // These two maps are keyed by entity; the rest are keyed by Key(e).
        _spawnTeam.Remove(e);
        _posCache.Remove(e);
        _gateWalk.Remove(k);
        _nextSwing.Remove(k);
        _goal.Remove(k);
        _plotOff.Remove(k);
        _plotShort.Remove(k);
    }

    static float2 XZ(float3 v) => new float2(v.x, v.z);

    // The walked-way map around the heart: spots on the siege trail, linked along each walk and to
    // close neighbours, but never through a wall. Rebuilt when the trail changed, at most every 20 s.
    WalkGraph WalksFor(Siege s)
    {
        long p0 = Prof.Start();
        try
        {
            // The cached map is kept when the trail is unchanged. It is also kept when it is under
            // 20 s old, even if the trail has changed.
            if (s.Walks != null && (s.Walks.Ver == s.TrailVer || Now - s.Walks.At < 20f)) return s.Walks;
            var g = new WalkGraph { At = Now, Ver = s.TrailVer };
            var trail = SiegeTrail(s);
            var nodeOf = new Dictionary<int, int>();
            var inside = new bool[trail.Count];
            for (int t = 0; t < trail.Count; t++)
                inside[t] = math.distance(XZ(trail[t].P), XZ(s.Home)) <= 140f && InTerritory(s, trail[t].P);
            // Spots outside the territory are kept, and inside it only those next to a spot outside
            // on the same walk.
            for (int t = 0; t < trail.Count; t++)
            {
                float3 q = trail[t].P;
                if (math.distance(XZ(q), XZ(s.Home)) > 140f) continue;
                // A spot inside the territory is kept only when a neighbour on the same walk lies
                // outside it. This joins the outer net to the way in.
                bool edge = (t > 0 && trail[t - 1].Seg == trail[t].Seg && !inside[t - 1])
                    || (t + 1 < trail.Count && trail[t + 1].Seg == trail[t].Seg && !inside[t + 1]);
                if (inside[t] && !edge) continue;
                // nodeOf maps a trail index to a node index. Dropped spots have no entry, so links
                // to them are skipped.
                nodeOf[t] = g.N.Count;
                var cell = ((int)math.floor(q.x / 2f), (int)math.floor(q.z / 2f));
                if (!g.Grid.TryGetValue(cell, out var list)) g.Grid[cell] = list = new List<int>();
                list.Add(g.N.Count);
                g.N.Add(q);
                g.Adj.Add(new List<int>());
            }
            var wallList = WallRects(s);
            var nearWall = new bool[g.N.Count];
            // The costly wall test runs only when one end lies within 2 m of a wall. Pairs far
            // from walls are linked without it.
            bool CrossesWall(int u, int v) => (nearWall[u] || nearWall[v]) && WallBetween(g.N[u], g.N[v], wallList);
            if (wallList.Count > 0)
            {
                var wallGrid = GridOf(wallList);
                for (int t = 0; t < g.N.Count; t++)
                {
                    float3 q = g.N[t];
                    float2 q2 = XZ(q);
                    // Wall cells are 8 m; the loops stop as soon as the spot is marked.
                    for (int cx = (int)math.floor((q.x - 2f) / 8f); cx <= (int)math.floor((q.x + 2f) / 8f) && !nearWall[t]; cx++)
                        for (int cz = (int)math.floor((q.z - 2f) / 8f); cz <= (int)math.floor((q.z + 2f) / 8f) && !nearWall[t]; cz++)
                            if (wallGrid.Cells.TryGetValue((cx, cz), out var inCell))
                                foreach (int w in inCell)
                                {
                                    var r = wallList[w];
                                    // This is the flat distance from the spot to the wall
                                    // rectangle. For a rectangle (0,0)-(4,4) and a spot at (5,1),
                                    // the gap is (1,0), length 1, so within 2 m.
                                    if (math.abs(r.floor - q.y) <= 3f && math.length(math.max(math.max(r.lo - q2, q2 - r.hi), float2.zero)) <= 2f)
                                    {
                                        nearWall[t] = true;
                                        break;
                                    }
                                }
                }
            }
            int cut = 0;
            // Along each walk.
            for (int t = 1; t < trail.Count; t++)
            {
                // Only neighbours on the same walk where both spots were kept.
                if (trail[t].Seg != trail[t - 1].Seg || !nodeOf.TryGetValue(t, out int a) || !nodeOf.TryGetValue(t - 1, out int b)) continue;
                // Steps longer than 8 m, or more than 2.5 m in height, are not linked.
                if (math.distance(XZ(g.N[a]), XZ(g.N[b])) > 8f || math.abs(g.N[a].y - g.N[b].y) > 2.5f) continue;
                if (CrossesWall(a, b)) cut++;
                else { g.Adj[a].Add(b); g.Adj[b].Add(a); }
            }
            // Between close spots of any walk.
            for (int a = 0; a < g.N.Count; a++)
            {
                float3 q = g.N[a];
                int x0 = (int)math.floor((q.x - 1.2f) / 2f), x1 = (int)math.floor((q.x + 1.2f) / 2f);
                int z0 = (int)math.floor((q.z - 1.2f) / 2f), z1 = (int)math.floor((q.z + 1.2f) / 2f);
                for (int x = x0; x <= x1; x++)
                    for (int z = z0; z <= z1; z++)
                        if (g.Grid.TryGetValue((x, z), out var cellNodes))
                            foreach (int b in cellNodes)
                            {
                                // Each pair is taken once and no spot links to itself, so
                                // adjacency lists hold no doubles from this pass.
                                if (b <= a) continue;
                                float3 o = g.N[b];
                                // 1.44 is 1.2 squared: spots within 1.2 m flat and 1 m in height
                                // are linked.
                                if (math.abs(o.y - q.y) > 1f || math.distancesq(XZ(o), XZ(q)) > 1.44f) continue;
                                if (CrossesWall(a, b)) cut++;
                                else { g.Adj[a].Add(b); g.Adj[b].Add(a); }
                            }
            }
            if (cut > 0) Plugin.Dbg($"PVESieges: walked way: {cut} step(s) through a wall left out ({g.N.Count} walked spots).");
            return s.Walks = g;
        }
        finally { Prof.Stop("walked-way map", p0, "steering raiders"); }
    }
}
