// Stands in for the game's terrain data (not the real thing): one small query, the ground height at a spot and
// whether the spot is blocked (water, rock, a cliff face or a tree). Every spot is open flat ground at height 0
// unless the host sets it otherwise in Spots.
using System.Collections.Generic;

namespace ProjectM.Terrain;

public static class TerrainData
{
    /// <summary>
    /// The spots that are not open flat ground at height 0, by whole metre (x, z): their ground height and
    /// whether they are blocked. Set by the host before or while the plugin runs.
    /// </summary>
    public static readonly Dictionary<(int x, int z), (float height, bool blocked)> Spots = new();

    /// <summary>Answered false where the terrain there is not loaded; the stand-in always has it.</summary>
    public static bool Loaded = true;

    public static bool TryGetGround(float x, float z, out float height, out bool blocked)
    {
        height = 0f;
        blocked = false;
        if (!Loaded) return false;
        if (Spots.TryGetValue(((int)System.MathF.Floor(x), (int)System.MathF.Floor(z)), out var spot))
        {
            height = spot.height;
            blocked = spot.blocked;
        }
        return true;
    }

    /// <summary>Sets every whole-metre spot of a rectangle (corners included) to a height and blocked flag.</summary>
    public static void Set(int x0, int z0, int x1, int z1, float height, bool blocked)
    {
        for (int x = x0; x <= x1; x++)
            for (int z = z0; z <= z1; z++)
                Spots[(x, z)] = (height, blocked);
    }
}
