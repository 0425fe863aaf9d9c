/*
 * Models a castle plot as a grid of one-unit cells, N by N from the corner O, stacked in L
 * interior storeys plus a ground layer at index L; a node is layer * NN + x * N + z. Alloc sizes
 * or recycles the per-node and per-cell arrays. Cell, Node and Level map world points onto cells
 * and storeys, and Mark turns piece rectangles into cells. Edges reads Floor, Lowest, Blocked and
 * GroundH to list each node's neighbours with step costs, plus any extra Links.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;

namespace CastleSieges;

/// <summary>
/// The walkable floor of a castle plot: every structure's footprint at every storey.
/// </summary>
internal sealed class PlotMap
{
    public int N = 240;
    /// <summary>
    /// Every index below depends on NN equalling N * N, so a change to N must also change NN before
    /// Alloc runs.
    /// </summary>
    public int NN = 240 * 240;
    public const int Half = 120;
    public const float DoorCost = 30f;
    public int OutSteps = OutsideSteps;
    public const int OutsideSteps = 8;
    public const int OutsideStepsNarrow = 20;
    public const int OutsideStepsTerrain = 75;

    public float2 O;
    public float Y;
    public float[] Ys; // the interior storey heights
    /// <summary>
    /// Number of interior storeys; layer L itself is the ground, so per-node arrays hold L + 1
    /// layers.
    /// </summary>
    public int L;
    /// <summary>
    /// Extra connections from one node to others, each added by Edges at a fixed cost of 3.
    /// </summary>
    public readonly Dictionary<int, List<int>> Links = new Dictionary<int, List<int>>();

    public readonly List<Entity> Doors = new List<Entity>();
    public readonly List<bool> DoorOpen = new List<bool>();
    public readonly List<(Entity e, int2 min, int2 max)> Blockers = new List<(Entity, int2, int2)>();
    public readonly HashSet<Entity> DoorSet = new HashSet<Entity>();
    public readonly Dictionary<int, Entity> DoorMemo = new Dictionary<int, Entity>();
    public readonly HashSet<Entity> DoorMemoAll = new HashSet<Entity>();
    public long DoorMemoKey = -1;
    public long SealedKey = -1;

    public bool Done;
    public float StartedAt;
    public float DoneAt;
    public long Ver;
    public int BrokenCount;
    public int[] Next;

    public int PostStage;

    public long Sig;
    public float SigAt;
    public int BlocksSeen;
    public int Stairs;
    public int FloorTiles;
    public int TerrBlocked;
    public bool FootDone;
    public bool Raised;
    public float3? Foot;
    public string FootWhy;
    public bool GateDone;
    public float3? Gate;
    public bool[] Blocked;
    public bool[] Wall;
    public byte[] PlotBlock;

    public const float WallCost = 500f;
    public bool ShutIn;
    public bool Terrain;
    public float[] GroundH;
    public bool[] TerrDone;
    public bool[] Castle;

    public const float MaxRise = 1.5f;
    public const float MaxEdgeStep = 2f;

    public void Alloc(int layers, PlotMap reuse = null)
    {
        L = layers;
        int size = (L + 1) * NN;
        // Recycling needs the same N and L so every array already has the right length. Clearing
        // reuse.Dist afterwards lets one old map hand its arrays to only one new map.
        if (reuse != null && reuse.N == N && reuse.L == L && reuse.Dist != null)
        {
            Floor = reuse.Floor;
            foreach (var f in Floor) Array.Clear(f);
            Lowest = reuse.Lowest;
            PlotBlock = reuse.PlotBlock; Array.Clear(PlotBlock);
            Blocked = reuse.Blocked; Array.Clear(Blocked);
            Wall = reuse.Wall; Array.Clear(Wall);
            DoorAt = reuse.DoorAt; Array.Clear(DoorAt);
            Dist = reuse.Dist;
            Out = reuse.Out; Array.Clear(Out);
            GroundH = reuse.GroundH;
            TerrDone = reuse.TerrDone; Array.Clear(TerrDone);
            Castle = reuse.Castle; Array.Clear(Castle);
            reuse.Dist = null;
        }
        else
        {
            Floor = new bool[L][];
            for (int s = 0; s < L; s++) Floor[s] = new bool[NN];
            Lowest = new sbyte[NN];
            PlotBlock = new byte[(N / 2 + 1) * (N / 2 + 1)];
            Blocked = new bool[size];
            Wall = new bool[size];
            DoorAt = new short[size];
            Dist = new float[size];
            Out = new byte[size];
            GroundH = new float[NN];
            TerrDone = new bool[NN];
            Castle = new bool[NN];
        }
        // GroundH is not cleared on reuse; refilling it with NaN marks every height as unknown,
        // which Edges and Center treat as "no limit" and "use the caller's y".
        Array.Fill(GroundH, float.NaN);
        Array.Fill(Dist, float.MaxValue);
    }

    /// <summary>
    /// With O = (100, 200), the point (105.3, y, 210.9) gives x = 5, z = 10 and cell 5 * 240 + 10 =
    /// 1210; points left of or below O floor to negatives and return -1.
    /// </summary>
    public int Cell(float3 p)
    {
        var x = (int)math.floor(p.x - O.x);
        var z = (int)math.floor(p.z - O.y);
        if (x < 0 || z < 0 || x >= N || z >= N) return -1;
        return x * N + z;
    }
    /// <summary>
    /// The storey snaps to the nearest interior floor within 2.5, else the ground, else nowhere.
    /// </summary>
    public int Node(float3 p)
    {
        int c = Cell(p);
        if (c < 0) return -1;
        // Only storeys with floor at this cell compete; an equal distance replaces the earlier
        // pick, so a tie goes to the higher-indexed storey. With Ys = {0, 5} and y = 4 the
        // distances are 4 and 1, so storey 1 wins.
        int row = -1; float best = 2.5f;
        for (int b = 0; b < L; b++)
        {
            if (!Floor[b][c]) continue;
            var d = math.abs(p.y - Ys[b]);
            if (d > best) continue;
            best = d; row = b;
        }
        if (row >= 0) return row * NN + c;
        // A cell that has any interior floor has no ground node for this lookup, so a point too
        // far from every floor there yields -1.
        if (Lowest[c] >= 0) return -1;
        return L * NN + c;
    }
    public bool Ground(int node) => node / NN == L;
    /// <summary>
    /// The storey a height stands on: the nearest interior floor within 1.5, or -1 when none is.
    /// </summary>
    public int Level(float y)
    {
        // Unlike Node, this ignores Floor and uses the tighter limit of 1.5.
        int row = -1; float best = 1.5f;
        for (int b = 0; b < L; b++)
        {
            var d = math.abs(y - Ys[b]);
            if (d > best) continue;
            best = d; row = b;
        }
        return row;
    }
    /// <summary>
    /// Calls back (i, j, level) for each cell a piece's rectangle covers, drawn in by pad on each side (a
    /// rectangle thinner than that keeps its middle line). The level is the storey the rectangle's top
    /// stands on, or the ground layer L when it stands on none.
    /// </summary>
    public void Mark((float2 min, float2 max, float top) r, float pad, Action<int, int, int> at)
    {
        float2 lo = r.min + pad - O, hi = r.max - pad - O;
        float2 mid = (r.min + r.max) / 2f - O;
        if (lo.x > hi.x) lo.x = hi.x = mid.x;
        if (lo.y > hi.y) lo.y = hi.y = mid.y;
        int level = Level(r.top);
        if (level < 0) level = L;
        // Clamping keeps indices in range; a rectangle wholly off one side leaves i0 above i1, so
        // nothing is marked.
        int i0 = Math.Max(0, (int)math.floor(lo.x)), i1 = Math.Min(N - 1, (int)math.floor(hi.x));
        int j0 = Math.Max(0, (int)math.floor(lo.y)), j1 = Math.Min(N - 1, (int)math.floor(hi.y));
        for (int i = i0; i <= i1; i++)
            for (int j = j0; j <= j1; j++)
                at(i, j, level);
    }
    public float3 Center(int node, float y)
    {
        int s = node / NN;
        int c = node % NN;
        int x = c / N, z = c % N;
        // Adds 0.5 to stand at the cell's centre; the height is the storey's, else the known
        // ground height, else the caller's y.
        var gy = s < L ? Ys[s] : float.IsNaN(GroundH[c]) ? y : GroundH[c];
        return new float3(O.x + x + .5f, gy, O.y + z + .5f);
    }

    /// <summary>A world point on the map and whether a unit may stand there.</summary>
    public readonly struct WalkPoint
    {
        public readonly float3 At;
        public readonly bool Passable;
        public WalkPoint(float3 at, bool pass) { At = at; Passable = pass; }
        public static implicit operator float3(WalkPoint w) => w.At;
    }
    /// <summary>
    /// The point at (x, z) on the node a unit at height y would stand on, at that node's height; it passes
    /// when there is such a node and it is neither blocked nor a wall. Off the map it stays at y and fails.
    /// </summary>
    public WalkPoint WalkPointAt(float x, float z, float y)
    {
        var p = new float3(x, y, z);
        int node = Node(p);
        if (node < 0) return new WalkPoint(p, false);
        p.y = Center(node, y).y;
        return new WalkPoint(p, !Blocked[node] && !Wall[node]);
    }

    public void Edges(int node, List<(int, float)> into)
    {
        into.Clear();
        int s = node / NN;
        int c = node % NN;
        int x = c / N, z = c % N;
        bool ground = s == L;
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (dx == 0 && dz == 0) continue;
                int nx = x + dx, nz = z + dz;
                if (nx < 0 || nz < 0 || nx >= N || nz >= N) continue;
                int k = nx * N + nz;
                bool diag = dx != 0 && dz != 0;
                // Diagonal steps cost about the square root of two, straight steps 1.
                float w = diag ? 1.4142f : 1f;
                int to;
                // Staying on a storey needs floor at the neighbouring cell on that same storey.
                if (!ground && Floor[s][k]) to = s * NN + k;
                else if (!ground)
                {
                    // Leaving a floor drops to the ground only on straight steps, only from the
                    // cell's lowest storey, into a cell with no floor at all, past an unblocked
                    // same-storey node, and when the ground there is within 2 of the storey
                    // height.
                    if (diag || Lowest[k] >= 0 || Lowest[c] != s || Blocked[s * NN + k]
                        || !float.IsNaN(GroundH[k]) && math.abs(GroundH[k] - Ys[s]) > 2f) continue;
                    to = L * NN + k;
                }
                else if (Lowest[k] < 0)
                {
                    float h0 = GroundH[c], h1 = GroundH[k];
                    // Ground to ground is refused when both heights are known and differ by more
                    // than 1.5 straight or about 2.12 diagonal.
                    if (!float.IsNaN(h0) && !float.IsNaN(h1) && math.abs(h0 - h1) > MaxRise * w) continue;
                    to = L * NN + k;
                }
                else
                {
                    // Climbing from ground onto a cell with floor lands on that cell's lowest
                    // storey, straight steps only, and only when the ground here is within 2 of
                    // that storey's height.
                    if (diag || Blocked[L * NN + k]
                        || !float.IsNaN(GroundH[c]) && math.abs(GroundH[c] - Ys[Lowest[k]]) > 2f) continue;
                    to = Lowest[k] * NN + k;
                }
                if (Blocked[to]) continue;
                // A diagonal also needs both side cells on the target layer unblocked, so paths
                // never cut a blocked corner.
                if (diag)
                {
                    int ts = to / NN;
                    if (Blocked[ts * NN + x * N + nz] || Blocked[ts * NN + nx * N + z]) continue;
                }
                into.Add((to, w));
            }
        // Entries in into are cleared at the top, so the caller gets this node's grid neighbours
        // followed by its Links.
        if (Links.TryGetValue(node, out var links))
            foreach (var l in links) into.Add((l, 3f));
    }

    public byte[] Out;
    public float[] Dist;
    public int Steps;
    public bool SealedCache;

    public const int MaxLower = 6;

    /// <summary>
    /// Per cell, the storey index that Node and Edges treat as the lowest floor there; a negative
    /// value means the cell has no interior floor.
    /// </summary>
    public sbyte[] Lowest;
    public bool[][] Floor;
    public PriorityQueue<int, float> Pq;

    public short[] DoorAt;
    public const float Depth = 20f;
    public int Thick;
}
