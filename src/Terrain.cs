using System.Collections.Generic;
using System.Text;
using ProjectM.Terrain;
using Unity.Mathematics;

namespace CastleSieges;

/// <summary>
/// The ground under a spot, from the game's own terrain data: read a 16 x 16 m block at a time and kept, one
/// height and one flag (water, or a spot that blocks: rock, a cliff face, a tree) per whole metre.
/// </summary>
internal static class Terrain
{
    private const int Block = 16;

    /// <summary>
    /// Past this many kept blocks (about 5 MB at some 1300 B a block) they are all dropped and read again
    /// as asked.
    /// </summary>
    private const int MaxBlocks = 4096;

    private sealed class Cells
    {
        /// <summary>NaN where the game has no ground there.</summary>
        public readonly float[] Height = new float[Block * Block];
        public readonly bool[] Blocked = new bool[Block * Block];
    }

    private static readonly Dictionary<(int, int), Cells> _blocks = new();

    /// <summary>How many blocks have been read from the game so far; it only grows.</summary>
    public static int BlocksRead;

    /// <summary>How many blocks are kept now.</summary>
    public static int CachedBlocks => _blocks.Count;

    /// <summary>
    /// The ground at p's whole-metre spot: true where the ground there is known, with its height and
    /// whether it is blocked (water or a spot that blocks). The height of p is not used.
    /// </summary>
    public static bool Ground(float3 p, out float height, out bool blocked)
    {
        int x = (int)math.floor(p.x), z = (int)math.floor(p.z);
        // Floor division, so -1 lies in block -1 and every block is 16 m wide across zero.
        var key = ((int)math.floor(x / (float)Block), (int)math.floor(z / (float)Block));
        if (!_blocks.TryGetValue(key, out var b) && (b = Read(key)) == null)
        {
            height = 0f;
            blocked = false;
            return false;
        }
        int i = (x - key.Item1 * Block) * Block + (z - key.Item2 * Block);
        height = b.Height[i];
        blocked = b.Blocked[i];
        if (float.IsNaN(height)) { height = 0f; return false; }
        return true;
    }

    // One block from the game, sampled at the middle of each metre. A block with no ground known anywhere in
    // it is not kept, so it is asked again once the game has it.
    private static Cells Read((int x, int z) key)
    {
        var b = new Cells();
        bool any = false;
        for (int i = 0; i < Block; i++)
            for (int j = 0; j < Block; j++)
            {
                int c = i * Block + j;
                if (TerrainData.TryGetGround(key.x * Block + i + 0.5f, key.z * Block + j + 0.5f, out float h, out bool blocked))
                {
                    b.Height[c] = h;
                    b.Blocked[c] = blocked;
                    any = true;
                }
                else b.Height[c] = float.NaN;
            }
        BlocksRead++;
        if (!any) return null;
        if (_blocks.Count >= MaxBlocks) _blocks.Clear();
        _blocks[key] = b;
        return b;
    }

    /// <summary>
    /// A map of the ground 20 m round p, north up, written to the server log; what comes back is a line to
    /// say in chat.
    /// </summary>
    public static string Dump(float3 p)
    {
        const int half = 20;
        bool known = Ground(p, out float h0, out _);
        // With no ground under p, heights are told against p's own height.
        if (!known) h0 = p.y;
        int blocked = 0, unknown = 0;
        Plugin.L.LogInfo($"PVESieges: terrain round ({p.x:F0}, {p.z:F0}) ({half * 2 + 1} x {half * 2 + 1} m, north up; ground under you {(known ? $"{h0:F1} m" : "not known")}): @ you, X water, rock, cliff or tree, = within 0.5 m of your ground, + up to 1.5 m above, ^ higher, - up to 1.5 m below, v lower, ? not known.");
        for (int r = half; r >= -half; r--)
        {
            var line = new StringBuilder();
            for (int k = -half; k <= half; k++)
            {
                if (r == 0 && k == 0) { line.Append('@'); continue; }
                if (!Ground(new float3(p.x + k, p.y, p.z + r), out float h, out bool flag)) { line.Append('?'); unknown++; continue; }
                if (flag) { line.Append('X'); blocked++; continue; }
                float d = h - h0;
                line.Append(math.abs(d) <= 0.5f ? '=' : d > 0f ? (d <= 1.5f ? '+' : '^') : (d >= -1.5f ? '-' : 'v'));
            }
            Plugin.L.LogInfo($"PVESieges: terrain | {line}");
        }
        if (!known && unknown == (half * 2 + 1) * (half * 2 + 1) - 1) return "No terrain data round you (the map in the server log is empty).";
        return $"Terrain map round you ({half * 2 + 1} x {half * 2 + 1} m) is in the server log: the ground under you {(known ? $"is at {h0:F1} m" : "is not known")}; {blocked} m² water, rock, cliff or trees; {unknown} m² not known.";
    }
}
