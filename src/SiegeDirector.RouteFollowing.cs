/*
 * Steers raiders along routes on a walking graph and keeps each siege's walking map of the castle
 * plot current. BuildWallRects turns a siege's obstacles into thin wall rectangles and leaves
 * pieces by doors or entrances open as gate frames. Trace, DoorOn and BlockerOn test route steps
 * against doors, walls and blockers, and Follow uses Trace to decide whether a raider walks onto
 * its route, waits at a door or moves on, giving orders through Go. StepPlotMaps runs each frame:
 * it checks whether each heart moved (FollowHeart then drops every cached measurement), finishes
 * at most one map through PostPlot's two stages, starts at most one new map, and floods maps in
 * progress within a millisecond budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace CastleSieges;

public partial class SiegeDirector
{
    // Wall pieces around the castle as flat rectangles (min corner, max corner, height). Pieces framing a door, or entrances themselves,
    // are kept open as gate frames; only thin pieces (at most 2.5 m across) count as walls.
    private static List<(float2 A, float2 B, float H)> BuildWallRects(Siege s)
    {
        // The shorter side decides: a 6 x 2 m piece has cmin 2 and counts as thin, a 4 x 4 m tile
        // does not.
        static bool Thin((float2 A, float2 B, float H) r) => math.cmin(r.B - r.A) <= 2.5f;

        var pieces = new List<(Entity E, (float2 A, float2 B, float H) R)>();
        var doors = new List<(float2 At, float Y, (float2 A, float2 B, float H) R)>();
        // Obstacles that no longer exist are skipped; doors are kept apart with their position and
        // height so they can mark the pieces beside them as frames.
        foreach (Entity obstacle in s.Obstacles)
        {
            if (!Ecs.EM.Exists(obstacle))
            {
                continue;
            }

            if (IsDoor(obstacle))
            {
                float3 at = PiecePos(obstacle);
                doors.Add((XZ(at), at.y, Rect(obstacle)));
            }
            else
            {
                pieces.Add((obstacle, Rect(obstacle)));
            }
        }

        // Nothing here removes a piece from s.Frames, so a piece marked as a frame on an earlier
        // call stays open.
        foreach (var (piece, rect) in pieces)
        {
            if (s.Frames.Contains(piece))
            {
                continue;
            }

            foreach (var (doorAt, doorY, doorRect) in doors)
            {
                // Only doors within 3 m of the piece's height count, so a door on another floor
                // does not open a wall above or below it.
                if (math.abs(rect.H - doorY) >= 3f)
                {
                    continue;
                }

                // A frame is a piece whose rectangle, grown by 0.5 m on each side, holds the
                // door's position, or that overlaps the door's rectangle; for a piece from (0,0)
                // to (4,1), a door at (2,1.3) counts because 1.3 <= 1.5.
                if (math.all(doorAt >= rect.A - 0.5f & doorAt <= rect.B + 0.5f) || Overlap(rect, doorRect))
                {
                    s.Frames.Add(piece);
                    break;
                }
            }

            // Pieces no door has framed are still left open when IsEntrance reports them.
            if (!s.Frames.Contains(piece) && IsEntrance(piece))
            {
                s.Frames.Add(piece);
            }
        }

        // Living neighbour pieces are added with only the thinness test, without the frame or
        // broken checks.
        List<(float2 A, float2 B, float H)> walls = pieces
            .Where(x => !s.Frames.Contains(x.E) && !Broken.Contains(x.E))
            .Select(x => x.R)
            .Where(Thin)
            .ToList();
        walls.AddRange(s.Neighbours
            .Where(w => Ecs.EM.Exists(w) && !Ecs.Has<Dead>(w))
            .Select(w => Rect(w))
            .Where(Thin));

        // _toldWalls is static, so this summary is logged once in total, not once per siege.
        if (!_toldWalls && walls.Count > 0)
        {
            _toldWalls = true;
            List<float2> sizes = walls.Select(r => r.B - r.A).ToList();
            Plugin.Dbg($"PVESieges: {walls.Count} wall pieces ({s.Frames.Count} gate frames left open); typical footprint {sizes.Average(v => math.max(v.x, v.y)):F1} x {sizes.Average(v => math.min(v.x, v.y)):F1} m.");
        }

        return walls;
    }

    // How much wider than an ordinary piece a door is (0 for none).
    private static float WideBy(Entity piece)
    {
        if (piece == Entity.Null)
        {
            return 0f;
        }

        // A door whose half size is 2.5 is wider by 1.0; one at 1.2 gives 0.
        return math.max(0f, Geom(piece).half - 1.5f);
    }

    // The first blocker standing on the inner part of the step from one point to the next.
    private static Entity BlockerOn(float3 from, float3 to, List<(Entity E, float3 P)> blockers)
    {
        float2 a = XZ(from);
        float2 ab = XZ(to) - a;
        foreach (var (piece, at) in blockers)
        {
            // Blockers more than 3 m above or below the step's start are ignored.
            if (math.abs(at.y - from.y) > 3f)
            {
                continue;
            }

            float2 p = XZ(at);
            // t is the blocker's projection on the step as a fraction of its length; the 0.01
            // floor keeps a zero-length step from dividing by zero.
            float t = math.dot(p - a, ab) / math.max(0.01f, math.lengthsq(ab));
            // Projections at or past the first or last 2% of the step are ignored, so a piece
            // standing at a node does not block the steps that start or end there.
            if (t <= 0.02f || t >= 0.98f)
            {
                continue;
            }

            // Doors reach further by their size: a door with half size 2 blocks within 2.5 m of
            // the line, other pieces within 1.5 m.
            float reach = IsDoor(piece) ? math.max(1.5f, Geom(piece).half + 0.5f) : 1.5f;
            if (math.distance(a + ab * t, p) <= reach)
            {
                return piece;
            }
        }

        return Entity.Null;
    }

    // The first door on or beside the step from one point to the next.
    private static Entity DoorOn(float3 from, float3 to, List<(Entity E, float3 P)> doors)
    {
        float2 a = XZ(from);
        float2 ab = XZ(to) - a;
        foreach (var (piece, at) in doors)
        {
            // Entries that are not doors are skipped, so a mixed list may be passed.
            if (!IsDoor(piece) || math.abs(at.y - from.y) > 3f)
            {
                continue;
            }

            float2 p = XZ(at);
            // Unlike BlockerOn, t is clamped to 0..1, so a door past either end still counts when
            // it lies within reach (at least 1.8 m) of the nearer end.
            float t = math.saturate(math.dot(p - a, ab) / math.max(0.01f, math.lengthsq(ab)));
            if (math.distance(a + ab * t, p) <= math.max(1.8f, Geom(piece).half + 0.6f))
            {
                return piece;
            }
        }

        return Entity.Null;
    }

    // Walks a route from the node nearest to p: how far ahead it can go in a straight, unwalled line, and the first door in the way.
    private static bool Trace(WalkGraph g, Route r, float3 p, List<(Entity E, float3 P)> doors, float ahead, out int start, out int reachTo, out Entity firstDoor, float within = 5f, List<(float2 A, float2 B, float H)> walls = null, float straight = 14f)
    {
        // A negative start means no route node was found within reach; reachTo then holds that
        // same value and Trace returns false.
        start = OnRoute(g, r, p, within, walls);
        reachTo = start;
        firstDoor = Entity.Null;
        if (start < 0)
        {
            return false;
        }

        int at = start;
        float walked = 0f;
        int guard = 0;
        // The 600-step guard ends the walk if the Next links ever form a loop.
        while (r.Next[at] >= 0 && guard++ < 600)
        {
            int next = r.Next[at];
            // Lookups are cached per (route, node), a Null result included, so the doors list is
            // only searched the first time each step is traced.
            if (!_stepDoor.TryGetValue((r, at), out Entity door))
            {
                door = DoorOn(g.N[at], g.N[next], doors);
                _stepDoor[(r, at)] = door;
            }

            // A door on a step ends the walk before that step, so reachTo stays at the node in
            // front of the door.
            if (door != Entity.Null)
            {
                firstDoor = door;
                break;
            }

            walked += math.distance(g.N[at], g.N[next]);
            // The walk stops once the distance walked passes ahead, the next node is more than
            // straight metres from p across the ground, or a wall stands between; with ahead 24
            // and 10 m steps, the third step makes walked 30, so reachTo ends two nodes on.
            if (walked > ahead || math.distance(XZ(g.N[next]), XZ(p)) > straight || WallBetween(p, g.N[next], walls))
            {
                break;
            }

            reachTo = next;
            at = next;
        }

        // True even when reachTo never left start.
        return true;
    }

    // The next gate along a route from a node, remembered for every node passed on the way.
    private static Entity DoorsAlong(WalkGraph g, Route r, int start, List<(Entity E, float3 P)> gates, Dictionary<int, Entity> memo, HashSet<Entity> all, Func<int, Entity> atEnd = null)
    {
        // Two passes: walk forward collecting nodes until one already in memo or the route's end,
        // then walk back filling memo.
        var path = new List<int>();
        int at = start;
        int guard = 0;
        Entity door = Entity.Null;
        bool known = false;
        while (guard++ < 600)
        {
            if (memo.TryGetValue(at, out Entity remembered))
            {
                door = remembered;
                known = true;
                break;
            }

            path.Add(at);
            if (r.Next[at] < 0)
            {
                break;
            }

            at = r.Next[at];
        }

        if (!known)
        {
            // Only when the walk really reached the route's end does atEnd supply the door for its
            // last node; a guard stop leaves Null.
            door = atEnd != null && path.Count > 0 && r.Next[path[^1]] < 0 ? atEnd(path[^1]) : Entity.Null;
        }

        // Going backwards gives each node the nearest gate ahead of it: for nodes 0→1→2→3 with a
        // gate on step 1→2, nodes 2 and 3 get the value from the end, nodes 0 and 1 get that gate.
        for (int i = path.Count - 1; i >= 0; i--)
        {
            int step = path[i];
            int next = r.Next[step];
            Entity onStep = next >= 0 ? DoorOn(g.N[step], g.N[next], gates) : Entity.Null;
            if (onStep != Entity.Null)
            {
                // Every gate met on the way is also collected in the caller's set.
                all.Add(onStep);
                door = onStep;
            }

            memo[step] = door;
        }

        return memo.TryGetValue(start, out Entity first) ? first : Entity.Null;
    }

    // Moves a raider along its route: onto the route first, then up to the next door, then on to the end.
    private Lead? Follow(Entity e, float3 p, long k, WalkGraph g, Route r, List<(Entity E, float3 P)> doors, List<Defender> defenders, float within = 5f, bool far = false)
    {
        // far widens the look-ahead from 24 to 60 m and the straight-line limit from 14 to 40 m;
        // null means no route or no node near the raider.
        if (r == null || !Trace(g, r, p, doors, far ? 60f : 24f, out int start, out int reachTo, out Entity door, within, _walls, far ? 40f : 14f))
        {
            return null;
        }

        // A raider more than 5 m from its start node first walks to that node.
        if (math.distance(XZ(p), XZ(g.N[start])) > 5f)
        {
            Go(e, g.N[start], p, defenders);
            return Lead.Moving;
        }

        if (door != Entity.Null)
        {
            // The door ahead is remembered per unit key and dropped once none lies ahead.
            _unitDoor[k] = door;
            float3 doorAt = PiecePos(door);
            // Within WallReach plus the door's extra width, the raider holds its current spot as
            // home and reports AtDoor.
            if (math.distance(XZ(p), XZ(doorAt)) <= Settings.F("WallReach") + WideBy(door))
            {
                SetHome(e, p);
                return Lead.AtDoor;
            }

            // When the door sits on the very first step and the raider is at the start node, it
            // steps to 1.5 m from the door on its own side; the tiny x offset keeps normalize off
            // a zero vector when standing on the door's spot.
            if (reachTo == start && math.distance(XZ(p), XZ(g.N[reachTo])) < 2.5f)
            {
                float2 away = math.normalize(XZ(p) - XZ(doorAt) + new float2(0.001f, 0f));
                Go(e, new float3(doorAt.x + away.x * 1.5f, p.y, doorAt.z + away.y * 1.5f), p, defenders);
                return Lead.Moving;
            }
        }
        else
        {
            _unitDoor.Remove(k);
        }

        // Arrived only at the route's last node and within 3 m of it.
        if (r.Next[reachTo] < 0 && math.distance(XZ(p), XZ(g.N[reachTo])) < 3f)
        {
            return Lead.Arrived;
        }

        // When Trace could not advance, the raider is still aimed one node on so it is not held at
        // the start.
        if (reachTo == start && r.Next[reachTo] >= 0)
        {
            reachTo = r.Next[reachTo];
        }

        Go(e, g.N[reachTo], p, defenders);
        return Lead.Moving;
    }

    // Sends a raider to a point and turns it towards the nearest defender.
    private void Go(Entity e, float3 to, float3 p, List<Defender> defenders)
    {
        // The goal is stored with the current time under the raider's key.
        _goal[Key(e)] = (to, Now);
        SetHome(e, to);
        Sharpen(e);
        Leash(e, 6f);
        AnchorFight(e, p);
        Hurry(e);

        // The nearest defender is chosen by squared distance to p, height included.
        Defender nearest = null;
        float best = float.MaxValue;
        foreach (Defender d in defenders)
        {
            float distSq = math.distancesq(d.Pos, p);
            if (distSq < best)
            {
                best = distSq;
                nearest = d;
            }
        }

        if (nearest != null)
        {
            PointAt(e, nearest.Character);
        }
    }

    // The heart was moved: the raid moves with it and everything measured around the old spot is dropped.
    private static void FollowHeart(Siege s)
    {
        if (!Ecs.Has<Translation>(s.Heart))
        {
            return;
        }

        float3 at = Ecs.Read<Translation>(s.Heart).Value;
        // Moves of under 1 m (squared distance below 1) are ignored.
        if (math.distancesq(at, s.Home) < 1f)
        {
            return;
        }

        Plugin.L.LogInfo($"PVESieges: the castle heart moved {math.distance(at, s.Home):F0} m, to ({at.x:F0},{at.y:F0},{at.z:F0}): the raid follows it (heart scan built again).");
        s.Home = at;
        // Cached shapes, scans, routes and times are dropped; setting PlotRestart makes
        // StepPlotMaps start a new map for this siege when its turn comes.
        _geom.Remove(s.Heart);
        _rect.Remove(s.Heart);
        _geomAt.Remove(s.Heart);
        s.Structure = null;
        s.StructureVer = -2L;
        s.Spots = null;
        s.SpotsAt = -100f;
        s.Sealed = false;
        s.SealedAt = -100f;
        s.SealedFor = null;
        s.EnclosedCache.Clear();
        s.PocketCache.Clear();
        s.GroundList = null;
        s.GroundBuiltAt = -1f;
        s.GroundSpotsAt = -1f;
        s.GroundCut = -1f;
        s.CutY = float.MaxValue;
        s.CutAt = -100f;
        s.Walks = null;
        s.HeartRoute = null;
        s.DefRoutes.Clear();
        s.GatePoint = null;
        s.PlotWide = false;
        s.ToldPlotWay = false;
        s.OpenFor = null;
        s.NextBlockerScan = 0f;
        s.PlotNext = null;
        s.PlotRestart = true;
    }

    // Keeps every raid's walking map current: at most one map started and one finished map wrapped up per frame, and the flooding
    // of maps in progress limited to a few milliseconds.
    private void StepPlotMaps()
    {
        if (_sieges.Count == 0)
        {
            return;
        }

        // Nothing runs until the piece index is ready; the wait is logged once.
        if (!PieceIndex.Ready)
        {
            if (!_toldIndexWait)
            {
                _toldIndexWait = true;
                Plugin.Dbg("PVESieges: the heart scan waits for the castle piece index (server just started).");
            }

            return;
        }

        long ver = PieceIndex.StructureVersion();
        bool started = false;
        bool posted = false;
        foreach (Siege s in _sieges)
        {
            if (s.Heart == Entity.Null || !Ecs.EM.Exists(s.Heart))
            {
                continue;
            }

            // Each siege's heart is checked for movement at most once a second.
            if (Now >= s.HeartCheckAt)
            {
                s.HeartCheckAt = Now + 1f;
                FollowHeart(s);
            }

            // posted lets only one siege finish a map per frame.
            if (s.Plot != null && s.Plot.PostStage > 0 && !posted)
            {
                posted = true;
                long t = Prof.Start();
                try
                {
                    PostPlot(s, s.Plot);
                }
                catch (Exception ex)
                {
                    // After a failure PostStage is set to 0, so the same map is not finished
                    // again.
                    s.Plot.PostStage = 0;
                    Plugin.L.LogWarning($"PVESieges: finishing the heart scan failed: {ex.Message}");
                }

                Prof.Stop("castle scan: finishing a scan", t, null);
            }

            PlotMap plot = s.Plot;
            bool restart = s.PlotRestart;
            // The signature is rechecked only while no map is being built, the structure version
            // has changed, and 10 s have passed. The version is recorded either way, so a changed
            // signature is kept on the siege until its map restarts (another raid may start first).
            if (plot != null && s.PlotNext == null && ver != plot.Ver && Now - plot.SigAt >= 10f)
            {
                plot.SigAt = Now;
                plot.Ver = ver;
                // Both the local and the siege's flag are set, so the restart survives if another
                // siege takes this frame's start.
                if (PlotSig(s, plot) != plot.Sig) restart = s.PlotRestart = true;
            }

            // started allows one new map per frame, and only for a siege with no map in progress.
            if (s.PlotNext == null && (plot == null || restart) && !started)
            {
                StartPlotMap(s, ver);
                started = true;
            }
        }

        long from = Stopwatch.GetTimestamp();
        // The budget is in Stopwatch ticks, at least 0.05 ms: a 2 ms setting with a frequency of
        // 10,000,000 gives 20,000 ticks.
        long budget = (long)(Math.Max(0.05f, Settings.F("CastleScanMsPerFrame")) * Stopwatch.Frequency / 1000d);
        foreach (Siege s in _sieges)
        {
            PlotMap next = s.PlotNext;
            if (next == null)
            {
                continue;
            }

            // A finished map replaces the current one, which is kept as PlotSpare, and PostStage 1
            // queues it for PostPlot.
            if (FloodPlot(s, next, from, budget))
            {
                next.Done = true;
                next.DoneAt = Now;
                s.PlotSpare = s.Plot;
                s.Plot = next;
                s.PlotNext = null;
                next.Next = null;
                next.PostStage = 1;
            }

            // The budget is shared by all sieges; once it is spent, the rest wait for the next
            // frame.
            if (Stopwatch.GetTimestamp() - from > budget)
            {
                return;
            }
        }
    }

    // Wraps up a finished walking map in two frames: first the foot of the way up, then the summary (and a warning when every way in is walled).
    private void PostPlot(Siege s, PlotMap m)
    {
        int stage = m.PostStage;
        // The stage is advanced before any work, so a throw cannot repeat it: 1 goes to 2, 2 goes
        // to 0.
        m.PostStage = stage == 1 ? 2 : 0;
        if (stage == 1)
        {
            // The first stage does work only for maps that read terrain.
            if (m.Terrain)
            {
                long t = Prof.Start();
                try
                {
                    if (!m.FootDone)
                    {
                        FindFoot(s, m);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.L.LogWarning($"PVESieges: looking for the foot of the way up failed: {ex.Message}");
                }

                Prof.Stop("castle scan: foot of the way up", t, null);
                // The debug dump runs once per siege; if no foot was found, failures looking for
                // one through EntranceFormUp are ignored.
                if (!s.ToldPlotWay && Settings.B("DebugLog"))
                {
                    s.ToldPlotWay = true;
                    float3? foot = m.Foot;
                    if (!foot.HasValue)
                    {
                        try
                        {
                            foot = EntranceFormUp(s);
                        }
                        catch
                        {
                        }
                    }

                    DumpPlot(s, m, foot, 45);
                }

                // A raised plot with no foot triggers one wider rescan; PlotWide stays set until
                // FollowHeart clears it.
                if (m.Raised && !m.Foot.HasValue && !s.PlotWide)
                {
                    s.PlotWide = true;
                    Plugin.Dbg($"PVESieges: the plot is raised and the foot of the way up is further out than {m.OutSteps} m: scanning 75 m out.");
                    s.PlotRestart = true;
                }
            }

            return;
        }

        int reach = 0;
        int[] perLayer = new int[m.L + 1];
        // Cells with a finite Dist are counted as reached, and by layer through i / m.NN.
        for (int i = 0; i < m.Dist.Length; i++)
        {
            if (m.Dist[i] < float.MaxValue)
            {
                reach++;
                perLayer[i / m.NN]++;
            }
        }

        string floors = string.Join(", ", Enumerable.Range(0, m.L).Select(k => $"{(k == 0 ? "heart's floor" : $"floor {k} below")} {perLayer[k]} m²"));
        string terrain = m.Terrain ? $"read, {m.TerrBlocked} m² of rock, cliff or trees" : "not used";
        string heights = string.Join(" / ", m.Ys.Select(y => y.ToString("F1")));
        Plugin.Dbg($"PVESieges: plot walking map ready: {reach} m² reach the heart ({floors}{(m.L > 0 ? ", " : "")}open ground {perLayer[m.L]} m²; {m.Stairs} staircase(s), {m.Doors.Count} door(s); terrain {terrain}; floors at {heights}), {Now - m.StartedAt:F1} s to build.");

        float nearestOut = float.MaxValue;
        // Only the last layer's cells are scanned, at index m.L * m.NN + q, taking the smallest
        // Dist among those with Out above 0.
        for (int q = 0; q < m.NN; q++)
        {
            int cell = m.L * m.NN + q;
            if (m.Out[cell] > 0 && m.Dist[cell] < nearestOut)
            {
                nearestOut = m.Dist[cell];
            }
        }

        // ShutIn also holds when no such cell was reached, as nearestOut then stays at
        // float.MaxValue.
        m.ShutIn = nearestOut >= PlotMap.WallCost;
        // The shut-in warning is logged once per siege.
        if (!m.ShutIn || s.ToldSmallPlot)
        {
            return;
        }

        s.ToldSmallPlot = true;
        var byPrefab = new Dictionary<int, int>();
        foreach (var (piece, min, max) in m.Blockers)
        {
            bool touches = false;
            // A blocker counts when any cell of its box, grown by one cell on each side and kept
            // inside the grid, was reached below WallCost.
            for (int row = min.x - 1; row <= max.x + 1 && !touches; row++)
            {
                for (int col = min.y - 1; col <= max.y + 1 && !touches; col++)
                {
                    if (row >= 0 && col >= 0 && row < m.N && col < m.N && m.Dist[row * m.N + col] < PlotMap.WallCost)
                    {
                        touches = true;
                    }
                }
            }

            if (!touches)
            {
                continue;
            }

            // Pieces without a prefab are counted under 0.
            int guid = Ecs.Has<PrefabGUID>(piece) ? Ecs.Read<PrefabGUID>(piece).GuidHash : 0;
            byPrefab[guid] = byPrefab.TryGetValue(guid, out int count) ? count + 1 : 1;
        }

        // The twelve most frequent prefabs are listed as hash x count.
        string top = string.Join(", ", byPrefab.OrderByDescending(kv => kv.Value).Take(12).Select(kv => $"{kv.Key}x{kv.Value}"));
        Plugin.L.LogInfo($"PVESieges: plot walking map: every way in goes through a wall (raiders walk up to it; if it's really an opening, they walk through). Pieces round the heart's side (prefab x spots): {top}.");
        DumpPlot(s, m, null, 20);
    }
}
