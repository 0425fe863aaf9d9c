using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Shared;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using static CastleSieges.PieceIndex;
using Entity = Unity.Entities.Entity;

namespace CastleSieges;

public partial class SiegeDirector
{
    const float GeomRecheck = 2f;

    // Distances to the heart. With a plot map the walk graph is seeded from the map's own
    // distances, so the route follows the castle's floor rather than a straight line to the heart.
    Route HeartWay(WalkGraph g, Siege s)
    {
        var plot = s.Plot;
        if (plot == null) return RouteTo(g, s.HeartRoute, s.Home, 6f);
        var old = s.HeartRoute;
        // Reused only for the same plot object and graph object. A rebuilt graph or plot makes
        // fresh distances even if the node count matches.
        if (old != null && ReferenceEquals(old.Plot, plot) && ReferenceEquals(old.G, g) && old.Dist.Length == g.N.Count)
            return old;
        long started = Prof.Start();
        try
        {
            int count = g.N.Count;
            var route = new Route { At = Now, G = g, Target = s.Home, Plot = plot, Dist = new float[count], Next = new int[count] };
            Array.Fill(route.Dist, float.MaxValue);
            Array.Fill(route.Next, -1);
            var open = new PriorityQueue<int, float>();
            // Multi-source start. Every node that lands on a plot cell begins at that cell's plot
            // distance, so the search only spreads outward from the floor the map covers.
            for (int i = 0; i < count; i++)
            {
                int cell = PlotNode(s, plot, g.N[i]);
                if (cell < 0) continue;
                route.Dist[i] = plot.Dist[cell];
                open.Enqueue(i, route.Dist[i]);
            }
            while (open.TryDequeue(out int at, out float dist))
            {
                // PriorityQueue has no decrease-key, so a node can be queued several times.
                // Entries whose distance has since been beaten are stale and skipped.
                if (dist > route.Dist[at]) continue;
                foreach (int next in g.Adj[at])
                {
                    float via = dist + math.distance(g.N[at], g.N[next]);
                    if (via >= route.Dist[next]) continue;
                    route.Dist[next] = via;
                    route.Next[next] = at;
                    open.Enqueue(next, via);
                }
            }
            return route;
        }
        finally { Prof.Stop("routes", started, "steering raiders"); }
    }

    // The first standing door on the way down the plot map from a point. Every cell walked is
    // remembered with the door ahead of it, so later walks stop where an earlier one went.
    Entity PlotDoorsFrom(Siege s, float3 p, HashSet<Entity> all, Dictionary<int, Entity> memo)
    {
        var plot = s.Plot;
        int cell = PlotNode(s, plot, p);
        if (cell < 0) return Entity.Null;
        if (memo.TryGetValue(cell, out var known)) return known;
        var path = new List<int>(128);
        var doors = new List<Entity>(128);
        Entity ahead = Entity.Null;
        // TrailPerCastle bounds the walk, so a plot with no way down cannot loop forever.
        for (int step = 0; step < TrailPerCastle; step++)
        {
            if (memo.TryGetValue(cell, out var seen)) { ahead = seen; break; }
            path.Add(cell);
            // Distance 0 is the heart itself. Nothing further down can hold a door.
            if (plot.Dist[cell] == 0f) { doors.Add(Entity.Null); break; }
            int down = Downhill(plot, cell);
            if (down < 0) { doors.Add(Entity.Null); break; }
            short slot = plot.DoorAt[down];
            Entity door = Entity.Null;
            // DoorAt holds one-based slots, with 0 meaning no door. A step between two cells of
            // the same door is not a crossing.
            if (slot != 0 && slot != plot.DoorAt[cell])
            {
                var candidate = plot.Doors[slot - 1];
                if (DoorStands(candidate)) { door = candidate; all.Add(candidate); }
            }
            if (door == Entity.Null && _tickGates != null)
            {
                var gate = DoorOn(plot.Center(cell, plot.Y), plot.Center(down, plot.Y), _tickGates);
                if (gate != Entity.Null && DoorStands(gate)) { door = gate; all.Add(gate); }
            }
            doors.Add(door);
            cell = down;
        }
        // Walked backwards, so each cell is remembered with the first standing door at or after it
        // on the way down. The last stretch keeps whatever an earlier memo hit or the heart gave.
        for (int i = path.Count - 1; i >= 0; i--)
        {
            if (i < doors.Count && doors[i] != Entity.Null) ahead = doors[i];
            memo[path[i]] = ahead;
        }
        return memo.TryGetValue(path[0], out var first) ? first : Entity.Null;
    }

    // Distances over the walk graph to a target, reused while the target has not moved by 3 m.
    Route RouteTo(WalkGraph g, Route old, float3 target, float arrive)
    {
        long started = Prof.Start();
        try
        {
            // The cached route is kept while the target has moved less than 3 m, and then either
            // on the same graph object or, on a rebuilt graph, only if it is under 3 s old. The
            // length check keeps the arrays the same size as the node list.
            if (old != null && math.distance(old.Target, target) < 3f && old.Dist.Length == g.N.Count
                && (ReferenceEquals(old.G, g) || Now - old.At < 3f))
                return old;
            int count = g.N.Count;
            var route = new Route { At = Now, G = g, Target = target, Dist = new float[count], Next = new int[count] };
            Array.Fill(route.Dist, float.MaxValue);
            Array.Fill(route.Next, -1);
            var open = new PriorityQueue<int, float>();
            foreach (int i in NodesNear(g, target, arrive))
            {
                if (math.abs(g.N[i].y - target.y) > 3f) continue;
                // Seeds start at their horizontal distance to the target. A node 4 m off begins at
                // 4, not 0. Nodes more than 3 m above or below are not seeds.
                route.Dist[i] = math.distance(XZ(g.N[i]), XZ(target));
                open.Enqueue(i, route.Dist[i]);
            }
            while (open.TryDequeue(out int at, out float dist))
            {
                if (dist > route.Dist[at]) continue;
                foreach (int next in g.Adj[at])
                {
                    float via = dist + math.distance(g.N[at], g.N[next]);
                    if (via >= route.Dist[next]) continue;
                    route.Dist[next] = via;
                    route.Next[next] = at;
                    open.Enqueue(next, via);
                }
            }
            return route;
        }
        finally { Prof.Stop("routes", started, "steering raiders"); }
    }

    // The nearest reachable node of a route on the same level, not behind a wall.
    static int OnRoute(WalkGraph g, Route r, float3 p, float within = 5f, List<(float2 lo, float2 hi, float floor)> walls = null)
    {
        int best = -1;
        float bestDist = float.MaxValue;
        foreach (int i in NodesNear(g, p, within))
        {
            if (r.Dist[i] == float.MaxValue) continue;
            float dy = math.abs(g.N[i].y - p.y);
            if (dy > 2.5f) continue;
            // Height difference is added to the horizontal distance. A node 2 m away and 1 m lower
            // scores 3.
            float d = math.distance(XZ(g.N[i]), XZ(p)) + dy;
            if (d >= bestDist) continue;
            // The wall test is the costly one, so it runs only for a node that would win. It is
            // skipped within 1.5 m.
            if (walls != null && d > 1.5f && WallBetween(p, g.N[i], walls)) continue;
            bestDist = d;
            best = i;
        }
        return best;
    }

    // A fight that has gone nowhere for a while is dropped for 30 seconds, unless the raider
    // is still actually aggroed on that target.
    bool GoodFight(Entity e, long k, Entity target, float dist, bool stalled, float stillSince, float idle)
    {
        if (_giveUp.TryGetValue(k, out var given) && given.e == target && Now < given.at) return false;
        // Giving up needs all of these: stalled, more than 4 m off, and still for idle + 3 s. With
        // idle 5 that is 8 s.
        if (!stalled || dist <= 4f || Now - stillSince < idle + 3f) return true;
        try
        {
            if (Ecs.Has<AggroConsumer>(e) && Ecs.Read<AggroConsumer>(e).AggroTarget.GetEntityOnServer() == target)
                return true;
        }
        catch { }
        _giveUp[k] = (target, Now + 30f);
        _engaged.Remove(k);
        return false;
    }

    // Once a second: creatures near a fought castle that belong to its players' teams, or that
    // are attacking that siege's raiders, count as allies the raiders may fight.
    void ScanAlliesAll()
    {
        if (Now < _nextAllyScan) return;
        _nextAllyScan = Now + 1f;
        var fighting = _sieges.Where(x => x.Phase == Phase.Fighting).ToList();
        // Allies are cleared for every fighting siege before the early return, so a stale list
        // never survives a scan.
        foreach (var siege in fighting) siege.Allies.Clear();
        if (fighting.Count == 0) return;

        var homes = fighting.Select(x => XZ(x.Home)).ToArray();
        var teams = new HashSet<int>[fighting.Count];
        var raiderOf = new Dictionary<Entity, int>();
        for (int i = 0; i < fighting.Count; i++)
        {
            teams[i] = new HashSet<int>();
            foreach (var d in PlayersNear(fighting[i].Home, 200f))
                if (Ecs.Has<Team>(d.Character)) teams[i].Add(Ecs.Read<Team>(d.Character).Value);
            foreach (var raider in fighting[i].Tracked) raiderOf[raider] = i;
        }

        var (ents, positions) = Ecs.QueryPos(new ComponentType[] { Ecs.RO<Team>(), Ecs.RO<AggroConsumer>(), Ecs.RO<Translation>() });
        for (int n = 0; n < ents.Count; n++)
        {
            float3 p = positions[n];
            float2 q = XZ(p);
            bool near = false;
            // 8100 is 90 squared, the same reach the loops below use.
            for (int i = 0; i < homes.Length && !near; i++) near = math.distancesq(q, homes[i]) <= 8100f;
            if (!near) continue;
            var c = ents[n];
            if (raiderOf.ContainsKey(c) || Ecs.Has<PlayerCharacter>(c) || !IsAlive(c)) continue;
            int team = Ecs.Read<Team>(c).Value;

            for (int i = 0; i < fighting.Count; i++)
            {
                if (!UndeadRaid(fighting[i]) || math.distance(q, homes[i]) > 90f) continue;
                try
                {
                    if (HasBuff(c, GhostBuff, out var buff))
                    {
                        DestroyUtility.Destroy(Ecs.EM, buff, DestroyDebugReason.None, null, 0);
                        fighting[i].GhostOthers++;
                    }
                }
                catch { }
                // Only the first undead siege within 90 m handles a creature's ghost buff, so
                // GhostOthers is counted once per buff.
                break;
            }

            Entity aggro = Entity.Null;
            bool readAggro = false;
            for (int i = 0; i < fighting.Count; i++)
            {
                if (math.distance(q, homes[i]) > 90f) continue;
                bool sameTeam = teams[i].Contains(team);
                bool hitsRaiders = false;
                if (!sameTeam)
                {
                    // Aggro is read at most once per creature, and only when some siege in reach
                    // is not its team.
                    if (!readAggro)
                    {
                        readAggro = true;
                        try { aggro = Ecs.Read<AggroConsumer>(c).AggroTarget.GetEntityOnServer(); } catch { }
                    }
                    // Attacking a raider counts only for the siege that raider belongs to. A
                    // creature may still be an ally of several sieges.
                    hitsRaiders = aggro != Entity.Null && raiderOf.TryGetValue(aggro, out int of) && of == i;
                }
                if (!sameTeam && !hitsRaiders) continue;
                fighting[i].Allies.Add((c, p));
                // Logged once for the whole run, not per siege.
                if (hitsRaiders && !_toldAllies)
                {
                    _toldAllies = true;
                    int guid = Ecs.Has<PrefabGUID>(c) ? Ecs.Read<PrefabGUID>(c).GuidHash : 0;
                    Plugin.Dbg($"PVESieges: a creature (prefab {guid}) is attacking the raiders; they fight back.");
                }
            }
        }
    }

    // The ally a raider goes for: the one it already has while it stays in reach, else the
    // nearest in sight that no blocker or wall stands in front of.
    Entity AllyFoe(Siege s, long k, float3 p, float sight, float chase, List<(Entity, float3)> blockers)
    {
        if (_allyFoe.TryGetValue(k, out var cur))
        {
            var held = s.Allies.FirstOrDefault(a => a.Item1 == cur);
            // A missing ally comes back from FirstOrDefault as a default tuple whose entity is
            // Entity.Null.
            if (held.Item1 != Entity.Null && IsAlive(cur) && math.abs(held.Item2.y - p.y) <= 2.5f && math.distance(held.Item2, p) <= chase)
                return cur;
            _allyFoe.Remove(k);
        }
        Entity best = Entity.Null;
        float bestDist = sight;
        foreach (var (ally, at) in s.Allies)
        {
            if (math.abs(at.y - p.y) > 2.5f) continue;
            float d = math.distance(at, p);
            if (d > bestDist) continue;
            // Within 3 m nothing is treated as in the way.
            if (d > 3f && (BlockerOn(p, at, blockers) != Entity.Null || WallBetween(p, at, _walls))) continue;
            bestDist = d;
            best = ally;
        }
        // Liveness is checked only on the winner, so a dead nearest ally gives no foe this call
        // rather than the next-nearest.
        if (best != Entity.Null && !IsAlive(best)) best = Entity.Null;
        if (best != Entity.Null) _allyFoe[k] = best;
        return best;
    }

    static (float3 pos, float half) Geom(Entity b)
    {
        if (_geom.TryGetValue(b, out var g))
        {
            // A structure can be picked up and put down somewhere else. When the answer is in hand
            // and the piece has been checked before, one comparison says whether it is still where
            // it was found; if it is not, what was recorded about it goes with it.
            if (!_geomAt.TryGetValue(b, out var at) || Now - at.since < GeomRecheck) return g;
            // Moving 0.1 m or more (0.01 squared) counts as moved. Both the centre and the
            // rectangle are then worked out again.
            if (math.distancesq(Ecs.Read<Translation>(b).Value, at.at) < 0.01f)
            {
                _geomAt[b] = (at.at, Now);
                return g;
            }
            _geom.Remove(b); _rect.Remove(b);
        }

        var pos = Ecs.Read<Translation>(b).Value;
        _geomAt[b] = (pos, Now);
        if (_geomAt.Count > 200_000) _geomAt.Clear();
        g = (pos, 0.9f);
        try
        {
            // Bounds are two corners, not a half.
            if (Ecs.Has<TileBounds>(b))
            {
                var t = Ecs.Read<TileBounds>(b).Value;
                float2 a2 = SpaceConversion.TileToWorld(t.Min);
                float2 b2 = SpaceConversion.TileToWorld(t.Max);
                float2 c = (a2 + b2) / 2f;
                float2 wdt = math.abs(b2 - a2);
                // Half is half the longer side. Corners (0,0) and (5,2.5) give a centre of
                // (2.5,1.25) and a half of 2.5. Sizes outside 0.2–12 m, or centres more than 10 m
                // from the pivot, keep the 0.9 m default.
                float half = math.max(wdt.x, wdt.y) / 2f;
                if (half > 0.2f && half < 12f && math.distance(c, XZ(pos)) < 10f)
                {
                    g = (new float3(c.x, pos.y, c.y), half);
                    _rect[b] = (math.min(a2, b2), math.max(a2, b2), pos.y);

                    // A doorway is open ground: someone in it is through the wall, and holding them
                    // against it holds them outside.
                    if (!IsDoor(b) && math.min(wdt.x, wdt.y) > 2.5f && Ecs.Has<CastleWall>(b))
                    {
                        var line = WallLine(b, pos);
                        if (line != null) { _rect[b] = line.Value; g = (pos, 2.5f); }
                    }
                }

                // Logged once per prefab.
                int prefab = Ecs.Has<PrefabGUID>(b) ? Ecs.Read<PrefabGUID>(b).GuidHash : 0;
                // The key -1 is used for the failure log, so each warning kind is printed once.
                if (IsDoor(b) && _toldGeom.Add(prefab))
                {
                    Plugin.Dbg($"PVESieges: door {prefab}: {half * 2:F1} m wide, middle {math.distance(c, XZ(pos)):F1} m off its pivot.");
                }
            }
        }
        catch (Exception e) { if (_toldGeom.Add(-1)) Plugin.L.LogWarning($"PVESieges: couldn't read a piece's footprint: {e.Message}"); }
        _geom[b] = g;
        return g;
    }

    static float3 PiecePos(Entity b) => Geom(b).pos;
    // Which way a wall piece runs. Where there is floor to learn the run from, that answers first.
    static (float2 lo, float2 hi, float floor)? WallLine(Entity b, float3 pos)
    {
        var floors = PieceIndex.Near(PieceIndex.Kind.Floor, XZ(pos), 6f, p => math.abs(p.y - pos.y) <= 2f, true);
        bool across;
        if (floors.Count > 0)
        {
            float2 near = XZ(Geom(floors.OrderBy(x => math.distancesq(XZ(x.pos), XZ(pos))).First().e).pos);
            float2 d = XZ(pos) - near;
            // Off is how far an offset sits from a 5 m tile edge. The double modulo keeps negative
            // offsets in 0–5, so -2.4 gives 2.6 and an Off of 0.1.
            float Off(float a) => math.abs(((a % 5f) + 5f) % 5f - 2.5f);
            // The wall lies on the edge it is nearest to. For d = (2.4, 0.3), Off gives 0.1
            // against 2.2, so the box is 0.7 m across x and 5 m along z.
            across = Off(d.x) < Off(d.y);
        }
        else if (Ecs.Has<Rotation>(b))
        {
            // No floor in 6 m: the answer is the heading.
            float3 n = math.mul(Ecs.Read<Rotation>(b).Value, new float3(1, 0, 0));
            across = math.abs(n.z) > math.abs(n.x);
        }
        else return null;
        float2 c = XZ(pos);
        float2 e = across ? new float2(0.35f, 2.5f) : new float2(2.5f, 0.35f);
        return (c - e, c + e, pos.y);
    }
    static (float2 min, float2 max, float top) Rect(Entity b)
    {
        // Geom must run first. It drops the rectangle of a piece that has moved, before the lookup
        // below can return it.
        var (p, _) = Geom(b);
        if (_rect.TryGetValue(b, out var o)) return o;
        float2 c = XZ(p);
        return (c - 0.9f, c + 0.9f, p.y);
    }
    // Who is in the way of whom. Past 48 walls they are cut into 8 m cells, and a crossing is
    // asked only of the walls in the cells a segment stands on.
    static WallGrid GridOf(List<(float2 lo, float2 hi, float floor)> walls)
    {
        // Cached per list instance and rebuilt when the count changes.
        if (_wallGrids.TryGetValue(walls, out var g) && g.Count == walls.Count) return g;
        g = new WallGrid { Count = walls.Count, Stamp = new int[walls.Count] };
        for (int j = 0; j < walls.Count; j++)
        {
            var (lo, hi, _) = walls[j];
            // Floor division keeps negative coordinates in the right cell, so -0.5 falls in cell
            // -1. A wall spanning several cells is listed in each.
            for (int x = (int)math.floor(lo.x / 8); x <= (int)math.floor(hi.x / 8); x++)
                for (int z = (int)math.floor(lo.y / 8); z <= (int)math.floor(hi.y / 8); z++)
                {
                    if (!g.Cells.TryGetValue((x, z), out var l)) g.Cells[(x, z)] = l = new List<int>();
                    l.Add(j);
                }
        }
        _wallGrids.AddOrUpdate(walls, g);
        return g;
    }
    static bool WallBetween(float3 a3, float3 b3, List<(float2 lo, float2 hi, float floor)> walls)
    {
        if (walls == null) return false;
        if (walls.Count > 48)
        {
            var g = GridOf(walls);
            // Stamps mark walls already tested by this call, so a wall listed in several cells is
            // tested once without clearing the array. It is cleared only when the counter wraps.
            int mk = ++g.Mark;
            if (mk == int.MaxValue) { g.Mark = 1; Array.Clear(g.Stamp); }
            float2 lo = math.min(XZ(a3), XZ(b3)), hi = math.max(XZ(a3), XZ(b3));
            for (int x = (int)math.floor(lo.x / 8); x <= (int)math.floor(hi.x / 8); x++)
                for (int z = (int)math.floor(lo.y / 8); z <= (int)math.floor(hi.y / 8); z++)
                {
                    if (!g.Cells.TryGetValue((x, z), out var l)) continue;
                    foreach (int j in l)
                    {
                        if (g.Stamp[j] == mk) continue;
                        g.Stamp[j] = mk;
                        if (Crosses(a3, b3, walls[j])) return true;
                    }
                }
            return false;
        }
        foreach (var w in walls) if (Crosses(a3, b3, w)) return true;
        return false;
    }

    // Segment against a box drawn in by a quarter metre on each side.
    static bool Crosses(float3 a3, float3 b3, (float2 lo, float2 hi, float floor) w)
    {
        float2 a = XZ(a3), b = XZ(b3), v = b - a;
        var (lo0, hi0, floor) = w;
        // Only walls whose floor is within 3 m of the first point's height count.
        if (math.abs(floor - a3.y) > 3f) return false;
        float2 lo = lo0 + 0.25f, hi = hi0 - 0.25f;
        // Boxes 0.5 m or thinner on either side vanish after the shrink and never block.
        if (math.any(lo >= hi)) return false;
        // A point inside the box is standing in the wall or doorway, not behind it.
        if (math.all(a > lo & a < hi) || math.all(b > lo & b < hi)) return false;
        float t0 = 0f, t1 = 1f;
        for (int i = 0; i < 2; i++)
        {
            // A segment parallel to an axis hits only if it already lies between that axis's
            // faces.
            if (math.abs(v[i]) < 1e-5f) { if (a[i] <= lo[i] || a[i] >= hi[i]) return false; continue; }
            float u = (lo[i] - a[i]) / v[i], t = (hi[i] - a[i]) / v[i];
            if (u > t) (u, t) = (t, u);
            t0 = math.max(t0, u); t1 = math.min(t1, t);
            if (t0 > t1) return false;
        }
        return true;
    }
    // Rebuilt only when the blocker scan or the count of broken pieces has moved on.
    static List<(float2 lo, float2 hi, float floor)> WallRects(Siege s)
    {
        // The wall list is rebuilt whenever a blocker scan has run or a piece has broken since the
        // last build.
        if (s.WallCache != null && s.WallCacheScan == s.NextBlockerScan && s.WallCacheBroken == Broken.Count)
            return s.WallCache;
        s.WallCacheScan = s.NextBlockerScan;
        s.WallCacheBroken = Broken.Count;
        return s.WallCache = BuildWallRects(s);
    }
}
