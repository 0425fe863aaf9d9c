/*
 * Steers siege raiders across a plot map whose nodes are indexed as layer × NN + cell, with the
 * floor layers first and the ground layer at index L. FloodPlot runs a resumable Dijkstra flood
 * that fills Dist, where 0 marks the goal. It also fills Out, which counts steps taken outside the
 * territory. Downhill and AlongWay then follow Dist downward. FindFoot and MiddleOfWayUp use those
 * downhill ways to choose where an army forms up below a raised plot. PlotStep, ThroughOpening and
 * StepToward each move one unit a step and report doors it must break. They share the _edges
 * buffer and the per-unit dictionaries keyed by k (_goal, _plotOff, _plotShort, _unitDoor).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
namespace CastleSieges
{
    public partial class SiegeDirector
    {
        /// <summary>
        /// Samples outer ground cells, follows each one's downhill way in, and finds the first
        /// point where a climb of 3 m or more begins after flat ground. It prefers ways whose
        /// formation spot leads to a door. It returns the spot and stores it in m.Foot, or returns
        /// null and sets FootWhy.
        /// </summary>
        private float3? FindFoot(Siege s, PlotMap m)
        {
            // The flag is set before any search, so it stays set whether a foot is found, none is
            // found, or the method returns early.
            m.FootDone = true;
            int n = m.N;
            // Ground-layer nodes start after the L floor layers, so a ground node is groundBase
            // plus x × n + z.
            int groundBase = m.L * m.NN;
            List<int> way = new List<int>(256);
            int bestFoot = -1;
            int bestBack = -1;
            float bestDist = float.MaxValue;
            int ways = 0;
            float climb = 0f;
            List<(int Foot, int Back)> feet = new List<(int, int)>();
            // Caches each downhill step, because many sampled walks merge onto the same nodes
            // further in.
            Dictionary<int, int> next = new Dictionary<int, int>();
            // Only every fourth cell in each direction is sampled. For example, n = 100 gives 25 ×
            // 25 = 625 possible starts.
            for (int x = 0; x < n; x += 4)
            {
                for (int z = 0; z < n; z += 4)
                {
                    int start = groundBase + x * n + z;
                    if (m.Dist[start] == float.MaxValue)
                        continue;
                    // Only starts the flood reached far outside the territory are used. For
                    // example, with OutSteps 20 a start needs Out of at least 15.
                    if (m.Out[start] < m.OutSteps - 5)
                        continue;
                    if (float.IsNaN(m.GroundH[x * n + z]))
                        continue;
                    way.Clear();
                    // A walk stops at the goal (Dist 0), at a dead end (NextOnWay gives -1), or
                    // after 700 nodes.
                    for (int cell = start, steps = 0; steps < 700 && cell >= 0; steps++)
                    {
                        way.Add(cell);
                        if (m.Dist[cell] == 0f)
                            break;
                        cell = NextOnWay(m, next, cell);
                    }
                    // A way this short cannot hold three flat nodes before a climb.
                    if (way.Count < 4)
                        continue;
                    // highest[i] is the highest known ground from way[i] to the way's end. For
                    // heights 10, 10, 12, 15 it is 15, 15, 15, 15. Unread (NaN) nodes take the
                    // value from further on.
                    float[] highest = new float[way.Count];
                    float top = float.MinValue;
                    for (int i = way.Count - 1; i >= 0; i--)
                    {
                        float h = GroundH(m, way[i]);
                        if (!float.IsNaN(h))
                        {
                            top = math.max(top, h);
                        }
                        highest[i] = top;
                    }
                    // edge is the first node on the plot. A way that starts on the plot or never
                    // reaches it (index 0 or -1) is skipped.
                    int edge = way.FindIndex(c => ReachedPlot(m, c));
                    if (edge <= 0)
                        continue;
                    for (int i = 0; i < way.Count - 1; i++)
                    {
                        float here = GroundH(m, way[i]);
                        if (float.IsNaN(here))
                            continue;
                        float ahead = float.MinValue;
                        // Takes the highest known ground among the next six nodes.
                        for (int j = i + 1; j < Math.Min(way.Count, i + 7); j++)
                        {
                            float h = GroundH(m, way[j]);
                            if (!float.IsNaN(h))
                            {
                                ahead = math.max(ahead, h);
                            }
                        }
                        // Raised only picks the message used when no foot is found. It is set when
                        // the way's top stands 3 m above its start.
                        if (highest[0] - GroundH(m, way[0]) >= 3f)
                        {
                            m.Raised = true;
                        }
                        // A climb needs a rise of at least 1.5 m within six nodes and at least 3 m
                        // overall. For example, here 10 m with ahead 11 m is skipped.
                        if (ahead - here < 1.5f || highest[i] - here < 3f)
                            continue;
                        // The three nodes before the climb must be known and within 1 m of it.
                        // Otherwise the whole way is abandoned, because only its first steep point
                        // is considered.
                        bool flat = i >= 3;
                        for (int j = i - 1; flat && j >= i - 3; j--)
                        {
                            float other = GroundH(m, way[j]);
                            if (float.IsNaN(other) || math.abs(other - here) > 1f)
                            {
                                flat = false;
                            }
                        }
                        if (!flat)
                            break;
                        // The foot is pulled back to the last node before the plot, so the army
                        // never forms up on the plot itself.
                        int foot = ((i < edge) ? i : (edge - 1));
                        float footH = GroundH(m, way[foot]);
                        if (float.IsNaN(footH))
                            break;
                        // ways and climb count every climb that passed the checks, even one whose
                        // foot then falls in a NoGo spot.
                        ways++;
                        climb = math.max(climb, highest[i] - here);
                        if (NoGo(s, m.Center(way[foot], m.Y)))
                            break;
                        // Steps back up to five nodes from the foot while the ground stays within
                        // 1 m of it, stays allowed, and is not deep outside the territory (Out no
                        // more than OutSteps − 10). This gives a spot a little before the climb.
                        int back = way[foot];
                        for (int j = foot - 1; j >= Math.Max(0, foot - 5); j--)
                        {
                            if (m.Out[way[j]] > m.OutSteps - 10)
                                break;
                            float h = GroundH(m, way[j]);
                            if (float.IsNaN(h) || math.abs(h - footH) > 1f || NoGo(s, m.Center(way[j], m.Y)))
                                break;
                            back = way[j];
                        }
                        feet.Add((way[foot], back));
                        // Among all feet, the one with the lowest flood cost to the goal wins.
                        if (m.Dist[way[foot]] < bestDist)
                        {
                            bestDist = m.Dist[way[foot]];
                            bestFoot = way[foot];
                            bestBack = back;
                        }
                        break;
                    }
                }
            }
            if (bestFoot < 0)
            {
                // Raised may have been set by any sampled way.
                m.FootWhy = (m.Raised ? "the climb starts further out than the map reaches" : "no climb of 3 m or more on the ways in");
                return null;
            }
            string extra = "";
            try
            {
                HashSet<Entity> looked = new HashSet<Entity>();
                Dictionary<int, Entity> cache = new Dictionary<int, Entity>();
                List<(int Foot, int Back, float Dist, Entity Door)> withDoor = new List<(int, int, float, Entity)>();
                // Checks each foot's back spot for a door. The looked and cache collections are
                // shared across the calls so repeated lookups are avoided.
                foreach (var (footCell, backCell) in feet)
                {
                    Entity door = PlotDoorsFrom(s, m.Center(backCell, m.Y), looked, cache);
                    if (door != Entity.Null)
                    {
                        withDoor.Add((Foot: footCell, Back: backCell, Dist: m.Dist[footCell], Door: door));
                    }
                }
                if (withDoor.Count > 0)
                {
                    // The door way with the lowest Dist wins even when a doorless way is cheaper.
                    // OrderBy keeps the earlier-found way on ties.
                    var (doorFoot, doorBack, _, doorPiece) = withDoor.OrderBy(x => x.Dist).First();
                    if (doorFoot != bestFoot)
                    {
                        extra = ", the way up to a " + (IsWideGate(doorPiece) ? "wide door" : "door or gate") + " chosen over a shorter one with none";
                    }
                    else
                    {
                        extra = ", the way up leads to a " + (IsWideGate(doorPiece) ? "wide door" : "door or gate");
                    }
                    bestFoot = doorFoot;
                    bestBack = doorBack;
                }
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning($"PVESieges: looking for a way up with a gate failed: {ex.Message}");
            }
            // If the search throws, wide stays 0 and bestBack keeps its earlier value.
            int wide = 0;
            try
            {
                bestBack = MiddleOfWayUp(s, m, feet, bestFoot, bestBack, out wide);
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning($"PVESieges: looking for the middle of the way up failed: {ex.Message}");
            }
            // bestBack % NN gives the node's map cell, whose read ground height replaces the layer
            // height when known.
            float3 spot = m.Center(bestBack, m.Y);
            if (!float.IsNaN(m.GroundH[bestBack % m.NN]))
            {
                spot.y = m.GroundH[bestBack % m.NN];
            }
            Plugin.Dbg($"PVESieges: the plot is on high ground ({((wide > 1) ? $"a wide way up, {wide} ways side by side, formed up across its middle" : "a narrow way up")}{extra}): the army forms up at the foot of the way up ({math.distance(XZ(spot), XZ(s.Home)):F0} m from the heart, {math.distance(XZ(spot), XZ(m.Center(bestFoot, m.Y))):F0} m before the climb starts; the way climbs up to {climb:F1} m; {ways} way(s) up found).");
            m.Foot = spot;
            return spot;
        }
        /// <summary>
        /// Joins every found way chained side by side with the best one, so wide is the group's
        /// size. It then searches 7 × 7 cells around each group member's back spot for open ground
        /// at the best back spot's height. The ground with the longest straight run toward the
        /// heart wins, and lower Dist breaks ties.
        /// </summary>
        private int MiddleOfWayUp(Siege s, PlotMap m, List<(int Foot, int Back)> found, int bestFoot, int bestBack, out int wide)
        {
            int n = m.N;
            int groundBase = m.L * m.NN;
            List<(int Foot, int Back)> chosen = new List<(int, int)>
            {
                // bestFoot always comes from found, so First finds it.
                found.First(f => f.Foot == bestFoot)
            };
            List<(int Foot, int Back)> rest = found.Where(f => f.Foot != bestFoot).ToList();
            bool moved = true;
            // Passes repeat until none adds a way, so chains link. If C stands beside B and B
            // beside A, C joins even when it is not beside A.
            while (moved)
            {
                moved = false;
                // Walking backward keeps RemoveAt from shifting entries that are still to be
                // visited.
                for (int i = rest.Count - 1; i >= 0; i--)
                {
                    var f = rest[i];
                    if (chosen.Any(c => SideBySide(m, c, f)))
                    {
                        chosen.Add(f);
                        rest.RemoveAt(i);
                        moved = true;
                    }
                }
            }
            wide = chosen.Count;
            float y = GroundH(m, bestBack);
            // Without a known height at the best back spot there is nothing to compare against, so
            // it is kept.
            if (float.IsNaN(y))
            {
                return bestBack;
            }
            int end = bestBack;
            int bestRun = -1;
            float bestDist = float.MaxValue;
            HashSet<int> seen = new HashSet<int>();
            foreach (var (_, back) in chosen)
            {
                int2 at = CellXY(m, back);
                for (int i = -3; i <= 3; i++)
                {
                    for (int j = -3; j <= 3; j++)
                    {
                        int x = at.x + i;
                        int z = at.y + j;
                        if (x < 0 || z < 0 || x >= n || z >= n)
                            continue;
                        int cell = x * n + z;
                        int node = groundBase + cell;
                        // The squares around nearby back spots overlap, so each node is scored
                        // once.
                        if (!seen.Add(node))
                            continue;
                        float h = m.GroundH[cell];
                        if (float.IsNaN(h) || math.abs(h - y) > 1f)
                            continue;
                        if (m.Blocked[node])
                            continue;
                        if (m.Dist[node] == float.MaxValue)
                            continue;
                        // Out 0 means the node is on the plot, and Out above OutSteps − 10 means
                        // it is too far out. Both are excluded.
                        if (m.Out[node] == 0)
                            continue;
                        if (m.Out[node] > m.OutSteps - 10)
                            continue;
                        // A longer run wins. For example, run 8 at Dist 30 beats run 6 at Dist 20.
                        // On an equal run, the lower Dist wins.
                        int run = UpRun(m, x, z, h);
                        if (run < bestRun)
                            continue;
                        if (run == bestRun && m.Dist[node] >= bestDist)
                            continue;
                        // NoGo is tested last, only for a cell that would otherwise win.
                        if (NoGo(s, m.Center(node, m.Y)))
                            continue;
                        end = node;
                        bestRun = run;
                        bestDist = m.Dist[node];
                    }
                }
            }
            return end;
        }
        // The height a node stands at: its floor's for a floor node, the ground's for a ground node, NaN where
        // the ground there was not read.
        private static float GroundH(PlotMap m, int cell)
        {
            return m.Center(cell, float.NaN).y;
        }
        // A node's cell as (x, z) on the map.
        private static int2 CellXY(PlotMap m, int cell)
        {
            int c = cell % m.NN;
            // A cell index is x × N + z, so division gives x and the remainder gives z.
            return new int2(c / m.N, c % m.N);
        }
        // The next node on the way in from a node (-1 at a dead end), remembered in next for the walks that
        // pass it again.
        private int NextOnWay(PlotMap m, Dictionary<int, int> next, int cell)
        {
            if (!next.TryGetValue(cell, out int to))
            {
                to = Downhill(m, cell);
                next[cell] = to;
            }
            return to;
        }
        // Whether a node of a way lies on the plot: the flood took no step outside the territory to reach it.
        private static bool ReachedPlot(PlotMap m, int cell)
        {
            return m.Out[cell] == 0;
        }
        // Two ways up stand side by side when their climbs start within 5 cells of each other, at known ground
        // no more than 1 m apart.
        private static bool SideBySide(PlotMap m, (int Foot, int Back) a, (int Foot, int Back) b)
        {
            int2 p = CellXY(m, a.Foot);
            int2 q = CellXY(m, b.Foot);
            // This uses Chebyshev distance, so feet 5 cells apart diagonally still count as side
            // by side.
            if (Math.Max(Math.Abs(p.x - q.x), Math.Abs(p.y - q.y)) > 5)
                return false;
            float ha = GroundH(m, a.Foot);
            float hb = GroundH(m, b.Foot);
            return !float.IsNaN(ha) && !float.IsNaN(hb) && math.abs(ha - hb) <= 1f;
        }
        // How far open ground runs from a cell straight toward the heart (the middle of the map): whole cells,
        // each within MaxRise of the one before, until a floor, rock, a wall, unread ground, the plot itself
        // or the map's edge.
        private static int UpRun(PlotMap m, int x, int z, float h)
        {
            // The heart is taken as cell (N/2, N/2) by integer division. For example, N = 101
            // gives 50.
            float2 dir = new float2(m.N / 2 - x, m.N / 2 - z);
            if (math.lengthsq(dir) < 1f)
                return 0;
            dir = math.normalize(dir);
            int run = 0;
            float last = h;
            for (int step = 1; step <= m.N; step++)
            {
                // Steps one cell length at a time from the cell's centre (+0.5) and floors the
                // result to the cell it lands in.
                int i = (int)math.floor(x + 0.5f + dir.x * step);
                int j = (int)math.floor(z + 0.5f + dir.y * step);
                if (i < 0 || j < 0 || i >= m.N || j >= m.N)
                    break;
                int cell = i * m.N + j;
                int node = m.L * m.NN + cell;
                float g = m.GroundH[cell];
                if (m.Lowest[cell] >= 0 || m.Out[node] == 0 || m.Blocked[node] || m.Wall[node] || float.IsNaN(g) || math.abs(g - last) > PlotMap.MaxRise)
                    break;
                last = g;
                run++;
            }
            return run;
        }
        /// <summary>
        /// Reads one cell's ground height and blocked flag at most once. Cells with a floor (Lowest
        /// ≥ 0) or a castle cell are marked done but never read. A failed read also leaves the cell
        /// done and unread.
        /// </summary>
        private static void ReadTerrain(PlotMap m, int cell)
        {
            if (m.TerrDone[cell])
                return;
            m.TerrDone[cell] = true;
            if (m.Lowest[cell] >= 0)
                return;
            if (m.Castle[cell])
                return;
            // O.x and O.y are the map's x and z origin. The sample is taken at the cell's centre
            // at the map's height Y.
            if (!Terrain.Ground(new float3(m.O.x + cell / m.N + 0.5f, m.Y, m.O.y + cell % m.N + 0.5f), out float height, out bool blocked))
                return;
            m.GroundH[cell] = height;
            if (blocked)
            {
                // Only the ground-layer node is marked blocked. TerrBlocked counts such cells.
                m.Blocked[m.L * m.NN + cell] = true;
                m.TerrBlocked++;
            }
        }
        /// <summary>
        /// Territory is tested once per 2 × 2 block and cached in PlotBlock as 0 unknown, 1 inside
        /// or 2 outside. For example, cell x 7, z 4 is block (3, 2). The row width is N/2 + 1 so an
        /// odd N still fits.
        /// </summary>
        private bool InPlotBlock(Siege s, PlotMap m, int cell)
        {
            int bx = cell / m.N / 2;
            int bz = cell % m.N / 2;
            int block = bx * (m.N / 2 + 1) + bz;
            byte known = m.PlotBlock[block];
            if (known == 0)
            {
                float3 pos = new float3(m.O.x + bx * 2 + 1f, m.Y, m.O.y + bz * 2 + 1f);
                known = (InTerritory(s, pos) ? ((byte)1) : ((byte)2));
                m.PlotBlock[block] = known;
            }
            return known == 1;
        }
        /// <summary>
        /// Continues a Dijkstra flood from whatever is queued in m.Pq. It returns false when the
        /// time budget runs out, re-queueing the current node so the next call resumes there. It
        /// returns true once the queue empties, and then drops Pq.
        /// </summary>
        private bool FloodPlot(Siege s, PlotMap m, long t0, long budget)
        {
            PriorityQueue<int, float> pq = m.Pq;
            while (pq.TryDequeue(out var node, out var dist))
            {
                // Skips stale queue entries that were superseded by a cheaper path.
                if (dist > m.Dist[node])
                    continue;
                m.Steps++;
                // The clock is checked every 64 steps, and also whenever terrain blocks were read
                // since the last step, since those reads cost time. t0 and budget are Stopwatch
                // ticks.
                if (((m.Steps & 0x3F) == 0 || (m.Terrain && Terrain.BlocksRead != m.BlocksSeen)) && Stopwatch.GetTimestamp() - t0 > budget)
                {
                    m.BlocksSeen = Terrain.BlocksRead;
                    pq.Enqueue(node, dist);
                    return false;
                }
                m.BlocksSeen = Terrain.BlocksRead;
                // Reads the terrain of the 3 × 3 cells around each settled node before its edges
                // are taken.
                if (m.Terrain)
                {
                    int cell = node % m.NN;
                    int cx = cell / m.N;
                    int cz = cell % m.N;
                    for (int i = -1; i <= 1; i++)
                    {
                        for (int j = -1; j <= 1; j++)
                        {
                            int x = cx + i;
                            int z = cz + j;
                            if (x >= 0 && z >= 0 && x < m.N && z < m.N)
                            {
                                ReadTerrain(m, x * m.N + z);
                            }
                        }
                    }
                }
                m.Edges(node, _edges);
                foreach (var (to, cost) in _edges)
                {
                    // Out counts steps made outside the territory along the path. It resets to 0
                    // on entering a territory block. A node already at OutSteps cannot extend
                    // outward, but can still step back in.
                    byte outSteps = 0;
                    if (!InPlotBlock(s, m, to % m.NN))
                    {
                        if (m.Out[node] >= m.OutSteps)
                            continue;
                        outSteps = (byte)(m.Out[node] + 1);
                    }
                    float step = cost;
                    // DoorAt holds a door number starting at 1 (0 means no door). The door cost is
                    // paid once, on entering a closed door's nodes from outside that door.
                    if (m.DoorAt[to] != 0 && m.DoorAt[node] != m.DoorAt[to] && !m.DoorOpen[m.DoorAt[to] - 1])
                    {
                        step += PlotMap.DoorCost;
                    }
                    // The wall cost is paid on stepping onto a wall from open ground, not for
                    // moving along a wall.
                    if (m.Wall[to] && !m.Wall[node])
                    {
                        step += PlotMap.WallCost;
                    }
                    float total = dist + step;
                    if (!(total >= m.Dist[to]))
                    {
                        // Out is rewritten together with Dist, so it always describes the cheapest
                        // path found so far.
                        m.Dist[to] = total;
                        m.Out[to] = outSteps;
                        pq.Enqueue(to, total);
                    }
                }
            }
            m.Pq = null;
            return true;
        }
        /// <summary>
        /// Searches square rings 1 to r around p, on the ground layer, for the nearest node the
        /// flood reached without a wall cost. The node must not be blocked and must stand within 3
        /// m of p's height. p may lie off the map, in which case its offset from the origin is
        /// used.
        /// </summary>
        private float3? NearestOnMap(Siege s, PlotMap m, float3 p, int r)
        {
            int cell = m.Cell(p);
            int cx;
            int cz;
            if (cell >= 0)
            {
                cx = cell / m.N;
                cz = cell % m.N;
            }
            else
            {
                cx = (int)math.floor(p.x - m.O.x);
                cz = (int)math.floor(p.z - m.O.y);
            }
            for (int ring = 1; ring <= r; ring++)
            {
                for (int i = -ring; i <= ring; i++)
                {
                    for (int j = -ring; j <= ring; j++)
                    {
                        if (math.max(math.abs(i), math.abs(j)) != ring)
                            continue;
                        int x = cx + i;
                        int z = cz + j;
                        if (x < 0 || z < 0 || x >= m.N || z >= m.N)
                            continue;
                        int node = m.L * m.NN + x * m.N + z;
                        // Dist ≥ WallCost rules out both unreached nodes (MaxValue) and ways that
                        // go through a wall.
                        if (m.Dist[node] >= PlotMap.WallCost)
                            continue;
                        if (m.Blocked[node])
                            continue;
                        float3 result = m.Center(node, p.y);
                        if (math.abs(result.y - p.y) > 3f)
                            continue;
                        return result;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Samples the XZ line every 0.5 m on one layer and fails off the map, on a blocked or wall
        /// node, or on a floor layer's cell without floor. The start cell is exempt. For example, a
        /// 3 m line takes 6 samples.
        /// </summary>
        private static bool ClearLine(PlotMap m, int layer, float3 a, float3 b)
        {
            float2 line = XZ(b) - XZ(a);
            int steps = (int)math.ceil(math.length(line) / 0.5f);
            int startCell = m.Cell(a);
            for (int i = 1; i <= steps; i++)
            {
                float2 point = XZ(a) + line * ((float)i / steps);
                int cell = m.Cell(new float3(point.x, 0f, point.y));
                if (cell < 0)
                    return false;
                if (cell != startCell)
                {
                    int node = layer * m.NN + cell;
                    if (m.Blocked[node] || m.Wall[node])
                        return false;
                    if (layer < m.L && !m.Floor[layer][cell])
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// A door stands while its entity exists, is not in Broken, is not Dead, and is not open.
        /// </summary>
        private bool DoorStands(Entity d)
        {
            if (Ecs.EM.Exists(d) && !Broken.Contains(d) && !Ecs.Has<Dead>(d))
            {
                return !IsOpenDoor(d);
            }
            return false;
        }
        /// <summary>
        /// Returns -1 when there is no map, p is off it, the node was never reached, or p is more
        /// than 3 m from known ground. Where the ground is unread, the limit is 3.5 m above Y.
        /// </summary>
        private int PlotNode(Siege s, PlotMap m, float3 p)
        {
            if (m == null)
                return -1;
            int node = m.Node(p);
            if (node < 0 || m.Dist[node] == float.MaxValue)
                return -1;
            if (m.Ground(node))
            {
                float ground = m.GroundH[node % m.NN];
                if (float.IsNaN(ground) ? (p.y > m.Y + 3f + 0.5f) : (math.abs(p.y - ground) > 3f))
                    return -1;
            }
            return node;
        }
        /// <summary>
        /// Follows the way in for up to steps nodes on the same layer. It stops at the goal and
        /// before a different door, a wall or a blocked node. It returns -1 when no step was
        /// possible.
        /// </summary>
        private int AlongWay(PlotMap m, int node, int steps)
        {
            int at = node;
            int layer = node / m.NN;
            for (int i = 0; i < steps; i++)
            {
                if (m.Dist[at] == 0f)
                    break;
                int next = Downhill(m, at);
                if (next < 0 || next / m.NN != layer || (m.DoorAt[next] != 0 && m.DoorAt[next] != m.DoorAt[at]) || m.Wall[next] || m.Blocked[next])
                    break;
                at = next;
            }
            if (at == node)
            {
                return -1;
            }
            return at;
        }
        /// <summary>
        /// Once the flood is done, results are memoized in Next, where -2 means not yet worked out
        /// because -1 is a real dead end. Before that, Dist can still change, so nothing is cached.
        /// </summary>
        private int Downhill(PlotMap m, int node)
        {
            if (m.Done)
            {
                if (m.Next == null || m.Next.Length != m.Dist.Length)
                {
                    m.Next = new int[m.Dist.Length];
                    Array.Fill(m.Next, -2);
                }
                int known = m.Next[node];
                if (known != -2)
                {
                    return known;
                }
                return m.Next[node] = DownhillNow(m, node);
            }
            return DownhillNow(m, node);
        }
        /// <summary>
        /// Picks the neighbour with strictly the lowest Dist, keeping the first on ties. It gives
        /// -1 when no neighbour lies below the node, as at the goal.
        /// </summary>
        private int DownhillNow(PlotMap m, int node)
        {
            m.Edges(node, _edges);
            int result = -1;
            float lowest = m.Dist[node];
            foreach (var (to, _) in _edges)
            {
                if (m.Dist[to] < lowest)
                {
                    lowest = m.Dist[to];
                    result = to;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns 0 when the plot cannot steer this unit, 1 when the unit was sent somewhere, and
        /// 2 when it stands within reach of a standing door or gate, which it then attacks from
        /// where it is.
        /// </summary>
        private int PlotStep(Siege s, Entity e, float3 p, long k, bool stalled, List<Defender> defenders, float reach, List<(Entity E, float3 Pos)> gates)
        {
            PlotMap plot = s.Plot;
            int node = PlotNode(s, plot, p);
            if (node < 0)
            {
                if (plot == null || !plot.Terrain)
                    return 0;
                // A unit off the flooded nodes is nudged to the nearest usable node within 12
                // cells, but only on a terrain map.
                float3? near = NearestOnMap(s, plot, p, 12);
                if (!near.HasValue)
                    return 0;
                Go(e, near.Value, p, defenders);
                return 1;
            }
            // In the loose mode set after repeated stalls, the unit follows the way some distance
            // ahead instead of node by node.
            if (_plotOff.TryGetValue(k, out float offUntil) && Now < offUntil)
            {
                // The current goal is kept if it was set under 4 s ago, is still over 3 m away,
                // and the unit is not stalled.
                if (_goal.TryGetValue(k, out var goal) && Now - goal.t < 4f && math.distance(XZ(p), XZ(goal.goal)) > 3f && !stalled)
                    return 1;
                // The look-ahead of 15 to 25 nodes varies with k to spread units out. For example,
                // k = 23 gives 15 + 1 = 16.
                int ahead = AlongWay(plot, node, 15 + (int)((ulong)k % 11uL));
                if (ahead < 0)
                    return 0;
                float3 target = plot.Center(ahead, p.y);
                if (stalled)
                {
                    float2 dir = math.normalize(XZ(target) - XZ(p) + new float2(0.001f, 0f));
                    // A stalled unit aims 4 m to the side, left for even k and right for odd k.
                    // This is used only if that spot is on the same layer, open, reached without a
                    // wall cost, and within 1 m of the target's height.
                    float2 side = new float2(-dir.y, dir.x) * ((k & 1) == 0 ? 4f : -4f);
                    float3 aside = new float3(target.x + side.x, target.y, target.z + side.y);
                    int asideNode = PlotNode(s, plot, aside);
                    if (asideNode >= 0 && asideNode / plot.NN == ahead / plot.NN && !plot.Blocked[asideNode] && !plot.Wall[asideNode] && plot.Dist[asideNode] < PlotMap.WallCost && math.abs(plot.Center(asideNode, aside.y).y - target.y) <= 1f)
                    {
                        target = plot.Center(asideNode, aside.y);
                    }
                }
                Go(e, target, p, defenders);
                return 1;
            }
            bool shortWay = _plotShort.TryGetValue(k, out float shortUntil) && Now < shortUntil;
            // Stalls escalate. The first stall with a goal switches to a two-node look-ahead for
            // 15 s. A second stall in that mode switches to loose mode for 20 s and gives up
            // steering this tick.
            if (stalled && _goal.ContainsKey(k))
            {
                _stuck.Remove(k);
                if (!shortWay)
                {
                    _plotShort[k] = Now + 15f;
                    shortWay = true;
                }
                else
                {
                    _plotShort.Remove(k);
                    _plotOff[k] = Now + 20f;
                    return 0;
                }
            }
            float3? step = null;
            int layer = node / plot.NN;
            // Walks downhill up to 10 nodes (2 in short mode), keeping as step the farthest node
            // still safe to head for.
            for (int i = 0; i < (shortWay ? 2 : 10); i++)
            {
                int next = Downhill(plot, node);
                if (next < 0)
                    break;
                short doorIndex = plot.DoorAt[next];
                // On entering another door's nodes, a standing door is recorded for the siege and
                // the unit. The unit strikes it when within reach plus the door's width. Otherwise
                // it moves to the last safe step or the current node's centre.
                if (doorIndex != 0 && plot.DoorAt[node] != doorIndex)
                {
                    Entity door = plot.Doors[doorIndex - 1];
                    if (DoorStands(door))
                    {
                        s.PlotDoors.Add(door);
                        _unitDoor[k] = door;
                        float3 doorPos = PiecePos(door);
                        if (math.distance(XZ(p), XZ(doorPos)) <= reach + WideBy(door))
                        {
                            SetHome(e, p);
                            _goal.Remove(k);
                            return 2;
                        }
                        Go(e, (step.HasValue && i > 0) ? step.Value : plot.Center(node, p.y), p, defenders);
                        return 1;
                    }
                }
                float3 nextPos = plot.Center(next, p.y);
                // A gate crossing the segment to the next node is handled the same way. The unit
                // stops 0.8 × reach short of it. For example, with a gate 10 m off and reach 2, it
                // stops 1.6 m before the gate.
                Entity gate = ((gates != null) ? DoorOn(p, nextPos, gates) : Entity.Null);
                if (gate != Entity.Null && DoorStands(gate))
                {
                    s.PlotDoors.Add(gate);
                    _unitDoor[k] = gate;
                    float3 gatePos = PiecePos(gate);
                    if (math.distance(XZ(p), XZ(gatePos)) <= reach + WideBy(gate))
                    {
                        SetHome(e, p);
                        _goal.Remove(k);
                        return 2;
                    }
                    float2 toGate = XZ(gatePos) - XZ(p);
                    float gateDist = math.length(toGate);
                    float2 before = XZ(p) + toGate / math.max(gateDist, 0.01f) * math.max(0f, gateDist - reach * 0.8f);
                    Go(e, (step.HasValue && i > 0) ? step.Value : new float3(before.x, p.y, before.y), p, defenders);
                    return 1;
                }
                // A change of layer, such as onto or off a floor, is taken only as the very first
                // step. Otherwise the unit stops at the last step to reach the change first.
                if (next / plot.NN != layer)
                {
                    if (i != 0 && step.HasValue)
                        break;
                    step = nextPos;
                    break;
                }
                // Every node after the first must be reachable in a straight clear line from p
                // with no wall between.
                if (i >= 1 && (!ClearLine(plot, layer, p, nextPos) || WallBetween(p, nextPos, _walls)))
                    break;
                step = nextPos;
                node = next;
                if (plot.Dist[next] == 0f)
                    break;
            }
            if (!step.HasValue)
                return 0;
            // A plain step means no door blocks the unit, so its recorded door is cleared.
            _unitDoor.Remove(k);
            Go(e, step.Value, p, defenders);
            return 1;
        }
        /// <summary>
        /// Picks an entrance or open door within 40 m and 3 m of height that is over 1 m nearer the
        /// heart than the unit. It needs no wall in between when more than 2.5 m away. The lowest
        /// sum of unit-to-opening and opening-to-heart distance wins. Any exception returns false,
        /// and the time is always profiled.
        /// </summary>
        private bool ThroughOpening(Siege s, Entity e, float3 p, List<Defender> defenders)
        {
            long t0 = Prof.Start();
            try
            {
                float3 home = HeartCenter(s.Heart, s.Home);
                float away = math.distance(XZ(p), XZ(home));
                float3? best = null;
                float bestScore = float.MaxValue;
                foreach (Entity obstacle in s.Obstacles)
                {
                    if (!IsEntrance(obstacle) && (!IsDoor(obstacle) || !Ecs.EM.Exists(obstacle) || !IsOpenDoor(obstacle)))
                        continue;
                    float3 opening = PiecePos(obstacle);
                    if (math.abs(opening.y - p.y) > 3f)
                        continue;
                    float dist = math.distance(XZ(p), XZ(opening));
                    if (dist > 40f || math.distance(XZ(opening), XZ(home)) >= away - 1f || (dist > 2.5f && WallBetween(p, opening, _walls)))
                        continue;
                    float score = dist + math.distance(XZ(opening), XZ(home));
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = opening;
                    }
                }
                if (!best.HasValue)
                    return false;
                float3 spot = best.Value;
                float3 target = spot;
                // Once at the opening, the unit aims 3 m past it toward the heart so it passes
                // through rather than stopping in the doorway.
                if (math.distance(XZ(p), XZ(spot)) <= 2.5f)
                {
                    float2 dir = XZ(home) - XZ(spot);
                    dir = ((math.lengthsq(dir) < 0.01f) ? (XZ(spot) - XZ(p)) : dir);
                    // Falls back to the unit's own heading when the opening sits on the heart, and
                    // to +x when that is also zero.
                    dir = ((math.lengthsq(dir) < 0.01f) ? new float2(1f, 0f) : math.normalize(dir));
                    target = new float3(spot.x + dir.x * 3f, spot.y, spot.z + dir.y * 3f);
                }
                Go(e, target, p, defenders);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                Prof.Stop("steering: through an open doorway", t0, "steering raiders");
            }
        }
        /// <summary>
        /// Scores footprints 3 to 14 m away within 2.5 m of height. gain is the progress toward the
        /// target minus 0.3 × the height change, and must exceed 1.5 m. Candidates are sorted by
        /// ByScoreDesc, and the first usable one is taken. For example, left 20, a footprint 8 m
        /// off leaving 13 m, 1 m higher: gain 6.7, score 6.7 + 1.2 = 7.9.
        /// </summary>
        private Step StepToward(Siege s, Entity e, float3 p, float3 target, long k, List<(Entity E, float3 Pos)> doors, List<Defender> defenders)
        {
            float left = math.distance(Flat(p), Flat(target));
            _stepCands.Clear();
            foreach (float3 item in FootprintsNear(p, 14f))
            {
                float dist = math.distance(Flat(item), Flat(p));
                if (!(dist < 3f) && !(dist > 14f) && !(math.abs(item.y - p.y) > 2.5f))
                {
                    float gain = left - math.distance(Flat(item), Flat(target)) - math.abs(item.y - p.y) * 0.3f;
                    if (!(gain <= 1.5f) && !WallBetween(p, item, _walls))
                    {
                        _stepCands.Add((item, gain + dist * 0.15f));
                    }
                }
            }
            _stepCands.Sort(ByScoreDesc);
            foreach (var (candidate, _) in _stepCands)
            {
                float3 dest = candidate;
                Entity door = DoorOn(p, dest, doors);
                if (door != Entity.Null)
                {
                    // With a known route, a footprint behind a door that is not on that route is
                    // skipped.
                    if (s.RouteKnown && !s.WayDoors.Contains(door))
                        continue;
                    _unitDoor[k] = door;
                    float2 doorPos = Flat(PiecePos(door));
                    if (math.distance(Flat(p), doorPos) <= Settings.F("WallReach") + WideBy(door))
                    {
                        SetHome(e, p);
                        return Step.AtDoor;
                    }
                    float2 back = math.normalize(Flat(p) - doorPos + new float2(0.001f, 0f));
                    // Out of reach of the door, the unit stops 2 m before it on its own side. The
                    // small offset keeps normalize away from a zero vector.
                    dest = new float3(doorPos.x + back.x * 2f, p.y, doorPos.y + back.y * 2f);
                }
                Go(e, dest, p, defenders);
                return Step.Moving;
            }
            return Step.NoWay;
        }
        public static void ReportDeath(Entity died, Entity killer, int guid)
        {
            // The lock guards the shared Kills queue against concurrent callers.
            lock (Kills)
            {
                Kills.Enqueue((died, killer, guid));
            }
        }
        public bool IsSiegeUnit(Entity e)
        {
            // True when any siege tracks the entity.
            return _sieges.Any(s => s.Tracked.Contains(e));
        }
    }
}
