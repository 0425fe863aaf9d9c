using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Pathfinding;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace CastleSieges;

public partial class SiegeDirector
{
    // Every spot on 12-point rings, 1 m apart out to `r` around `p`, is dry and within a step of `h`
    // that grows 0.6 m per ring.
    private static bool OpenAround(float3 p, float h, float r)
    {
        // The 0.01 slack keeps the last ring when r is a whole number.
        for (float ring = 1f; ring <= r + 0.01f; ring++)
            for (int i = 0; i < 12; i++)
            {
                float a = i * (math.PI * 2f / 12f);
                float3 q = new(p.x + math.cos(a) * ring, h, p.z + math.sin(a) * ring);
                if (Terrain.Ground(q, out float gh, out bool water))
                {
                    // With r of 1 only ring 1 is read, allowing 1.1 m. Spots with no ground
                    // reading pass.
                    if (water || math.abs(gh - h) > 0.5f + 0.6f * ring) return false;
                }
            }
        return true;
    }

    // Terrain.Ground at a float3, answered once per whole-metre spot relative to where the search began
    private bool GroundCached(float3 q, out float h, out bool water)
    {
        if (_openCache == null)
        {
            return Terrain.Ground(q, out h, out water);
        }
        // Keyed by whole-metre offset from the search start and not by height, so the first
        // reading at a spot answers every later probe there, whatever its y.
        var key = ((int)math.round(q.x - _openAt.x), (int)math.round(q.z - _openAt.z));
        if (!_openCache.TryGetValue(key, out var v))
        {
            v.Item1 = Terrain.Ground(q, out v.Item2, out v.Item3);
            _openCache[key] = v;
        }
        h = v.Item2;
        water = v.Item3;
        return v.Item1;
    }

    // Every spot of a (2n+1) x (2n+1) block is dry and within a step of `h` that grows 0.4 m per ring,
    // and none of the block's four corners is no-go ground.
    private bool OpenSquare(Siege s, float3 p, float h, int half)
    {
        for (int dx = -half; dx <= half; dx++)
            for (int dz = -half; dz <= half; dz++)
            {
                // The centre is the spot itself, already read at `h`.
                if (dx == 0 && dz == 0) continue;
                float3 q = new(p.x + dx, h, p.z + dz);
                if (GroundCached(q, out float gh, out bool water))
                {
                    int ring = Math.Max(math.abs(dx), math.abs(dz));
                    // The allowed step widens outward: at half 2 the outer ring may stand 1.3 m
                    // off `h`. Spots with no ground reading pass.
                    if (water || math.abs(gh - h) > 0.5f + 0.4f * ring) return false;
                }
            }
        foreach (var c in new[] { (-half, -half), (-half, half), (half, -half), (half, half) })
            if (NoGo(s, new float3(p.x + c.Item1, h, p.z + c.Item2))) return false;
        return true;
    }

    // The nearest spot within 20 m of `p` that is dry, level with `p`, clear of territories and buildings
    // and open over the spawn square; the square shrinks by up to two steps before `p` is kept as it is.
    private float3 AwayFromCliffs(Siege s, float3 p)
    {
        if (!(Settings.B("PlotTerrain") && Terrain.Ground(p, out float h0, out bool water0))) return p;
        _openCache = new();
        _openAt = p;
        // The finally drops the cache even on a throw, so reads outside this search go straight to
        // the terrain.
        try { return AwayFromCliffsIn(s, p, h0, water0); }
        finally { _openCache = null; }
    }

    private float3 AwayFromCliffsIn(Siege s, float3 p, float h0, bool water0)
    {
        // Half the square's side, at least 1: a SpawnSquare of 6 gives half 3, a 7 x 7 m block.
        int want = Math.Max(1, (int)math.round(Settings.F("SpawnSquare") / 2f));
        if (!water0 && math.abs(h0 - p.y) <= 1.5f && OpenSquare(s, p, h0, want) && GroundPatchClear(s.Plot, p)) return p;
        // Every ring at the full square is tried before shrinking, so a spot 20 m off with the
        // wanted square beats a near one with a smaller square. With want 3 the halves run 3, 2,
        // 1.
        for (int half = want; half >= Math.Max(1, want - 2); half--)
            for (float ring = 1f; ring <= 20f; ring++)
                for (int i = 0; i < 16; i++)
                {
                    float a = i * (math.PI * 2f / 16f);
                    // Offsets are rounded to whole metres so they land on cache keys; on ring 1
                    // the 16 bearings fall on only 8 distinct spots.
                    float3 q = new(p.x + math.round(math.cos(a) * ring), p.y, p.z + math.round(math.sin(a) * ring));
                    // Height is measured against p.y, not against the ground under p.
                    if (!GroundCached(q, out float gh, out bool water) || water || math.abs(gh - p.y) > 1.5f) continue;
                    q.y = gh;
                    if (NoGo(s, q)) continue;
                    if (OnBuilding(s, q)) continue;
                    if (!OpenSquare(s, q, gh, half) || !GroundPatchClear(s.Plot, q)) continue;
                    if (half < want) Plugin.Dbg($"PVESieges: no open {want * 2} x {want * 2} m patch near the form-up spot; using {half * 2} x {half * 2} m.");
                    return q;
                }
        return p;
    }

    // Whether a raider may spawn at `at`: never on no-go ground, and with terrain on, only on dry ground
    // within 1 m of the form-up height, open around and inside the plot's patch; `at` is then set on the ground.
    private bool SpawnGround(Siege s, ref float3 at)
    {
        if (NoGo(s, at)) return false;
        // No-go is checked first so it holds even with terrain off or unreadable ground; such a
        // spot then passes without its y being set.
        if (!Settings.B("PlotTerrain") || !Terrain.Ground(at, out float gh, out bool water)) return true;
        if (water || math.abs(gh - s.FormUp.y) > 1f || !OpenAround(at, gh, 1f) || !GroundPatchClear(s.Plot, at)) return false;
        at.y = gh;
        return true;
    }

    // Where the raid forms up: the foot of the way up, else in front of the entrance, else the planned
    // spot checked against the ground, then moved out past the edge of any territory it lies in.
    private float3 FormUpPointRaw(Siege s)
    {
        long t0 = Prof.Start();
        try
        {
            {
                long t = Prof.Start();
                float3? w = default;
                try { w = RampFormUp(s); }
                catch (Exception e) { Plugin.L.LogWarning($"PVESieges: looking for the foot of the way up failed: {e.Message}"); }
                Prof.Stop("form-up: foot of the way up", t, "form-up search");
                // A search that throws is logged and falls through to the next; a no-go result
                // also falls through.
                if (w.HasValue && !NoGo(s, w.Value)) return w.Value;
            }

            {
                long t = Prof.Start();
                float3? w = null;
                try { w = EntranceFormUp(s); }
                catch (Exception e) { Plugin.L.LogWarning($"PVESieges: looking for the spot before the entrance failed: {e.Message}"); }
                Prof.Stop("form-up: in front of the entrance", t, "form-up search");
                if (w.HasValue && !NoGo(s, w.Value)) return w.Value;
            }

            long t1 = Prof.Start();
            float3 want = RawFormUp(s);
            Prof.Stop("form-up: picking the spot", t1, "form-up search");

            long t2 = Prof.Start();
            float3 formUp;
            // A failed ground check keeps the planned spot unchecked.
            try { formUp = SafeFormUp(s, want); }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"PVESieges: checking the form-up ground failed ({e.Message}); using it as found.");
                formUp = want;
            }
            finally { Prof.Stop("form-up: checking the ground there", t2, "form-up search"); }

            if (NoGo(s, formUp))
            {
                float3 dir = new(formUp.x - s.Home.x, 0f, formUp.z - s.Home.z);
                // A spot within 0.1 m of home has no direction of its own, so +x is used.
                dir = math.lengthsq(dir) < 0.01f ? new float3(1f, 0f, 0f) : math.normalize(dir);
                // If nothing is found outside, the spot stays inside the territory.
                float3? outside = OutsideTerritory(s, dir, formUp.y, false);
                if (outside.HasValue)
                {
                    Plugin.Dbg("PVESieges: the form-up spot was inside your territory; moved out past its edge.");
                    formUp = outside.Value;
                }
            }

            return formUp;
        }
        finally { Prof.Stop("form-up search", t0, "raid upkeep"); }
    }

    // The planned spot checked against the ground: kept when it is level enough, else the nearest level
    // spot off no-go ground on 16-point rings 2 m apart out to 20 m, set on the ground where it is read;
    // the planned spot as it is when none is.
    private float3 SafeFormUp(Siege s, float3 want)
    {
        if (LevelGround(want)) return want;
        for (float ring = 2f; ring <= 20f; ring += 2f)
            for (int i = 0; i < 16; i++)
            {
                float a = i * (math.PI * 2f / 16f);
                float3 q = new(want.x + math.cos(a) * ring, want.y, want.z + math.sin(a) * ring);
                if (!LevelGround(q) || NoGo(s, q)) continue;
                var (h, _, n) = GroundAt(q, q.y);
                if (n > 0) q.y = h;
                Plugin.Dbg($"PVESieges: the planned form-up spot wasn't level; using level ground {ring:F0} m from it.");
                return q;
            }
        return want;
    }

    // Level enough: where the ground reading has hits, the ground is within 1.5 m of the spot and drops
    // no more than 1.5 m; otherwise no footprint within 3 m stands 2 to 8 m off the spot's height and at
    // least three stand within 1 m of it.
    private bool LevelGround(float3 c)
    {
        var (ground, drop, hits) = GroundAt(c, c.y);
        if (hits > 0)
            return math.abs(ground - c.y) <= 1.5f && drop <= 1.5f;
        int level = 0;
        foreach (var f in FootprintsNear(c, 3f))
        {
            // Only footprints inside a 3 m circle count (9 is 3 squared).
            if (math.distancesq(XZ(f), XZ(c)) > 9f) continue;
            float gap = math.abs(f.y - c.y);
            // A gap of 2 to 8 m refuses the spot; larger gaps neither refuse nor count.
            if (gap > 2f && gap < 8f) return false;
            if (gap <= 1f) level++;
        }
        return level >= 3;
    }

    // No-go: inside any territory, or in a pocket where territory lies within 30 m on 11 of 16 bearings
    private bool NoGo(Siege s, float3 p)
    {
        if (InAnyTerritory(s, p)) return true;
        // Pocket answers are shared by each 2 x 2 m cell; spots inside a territory return above
        // and never reach this cache.
        var key = ((int)math.floor(p.x / 2f), (int)math.floor(p.z / 2f));
        if (s.PocketCache.TryGetValue(key, out bool cached)) return cached;
        int hemmed = 0;
        for (int i = 0; i < 16; i++)
        {
            float a = i * math.PI / 8f;
            float3 dir = new(math.cos(a), 0f, math.sin(a));
            for (float d = 2f; d <= 30f; d += 2f)
            {
                if (InAnyTerritory(s, p + dir * d))
                {
                    hemmed++;
                    break;
                }
            }
            // Eleven hemmed bearings settle the answer, so the rest are skipped.
            if (hemmed >= 11) break;
        }
        bool pocket = hemmed >= 11;
        // Clearing past the limit bounds memory; cleared answers are worked out again.
        if (s.PocketCache.Count > 100000) s.PocketCache.Clear();
        return s.PocketCache[key] = pocket;
    }

    // The siege's own territory, or that of any other player's Heart within 600 m of home (that list
    // refreshed once a minute), answered once per whole-metre spot
    private bool InAnyTerritory(Siege s, float3 p)
    {
        var key = ((int)math.floor(p.x), (int)math.floor(p.z));
        if (s.AnyTerrCache.TryGetValue(key, out bool inside)) return inside;
        inside = InTerritory(s, p);
        if (!inside)
        {
            if (s.NearTerritories == null || Now - s.NearTerritoriesAt > 60f)
            {
                s.NearTerritoriesAt = Now;
                s.NearTerritories = new List<Entity>();
                foreach (var (heart, _, _, pos) in PlayerHearts())
                {
                    // 360000 is 600 squared. The siege's own Heart is skipped since InTerritory
                    // already covers it.
                    if (heart == s.Heart || math.distancesq(XZ(pos), XZ(s.Home)) > 360000f) continue;
                    if (!Ecs.EM.Exists(heart)) continue;
                    try
                    {
                        Entity territory = Ecs.Read<CastleHeart>(heart).CastleTerritoryEntity;
                        if (territory != Entity.Null && Ecs.EM.Exists(territory)) s.NearTerritories.Add(territory);
                    }
                    catch { }
                }
            }
            foreach (Entity territory in s.NearTerritories)
            {
                if (InTerritoryEntity(territory, p))
                {
                    inside = true;
                    break;
                }
            }
        }
        // Cached answers are not dropped when the Heart list refreshes, so a spot keeps its first
        // answer until this clear.
        if (s.AnyTerrCache.Count > 200000) s.AnyTerrCache.Clear();
        return s.AnyTerrCache[key] = inside;
    }

    // The planned spot before the ground check: at the gate when asked for, else the entry's, else the
    // walked way's, else a guess
    private float3 RawFormUp(Siege s)
    {
        if (Settings.B("FormUpAtGate"))
        {
            float3? gate = GateFormUp(s);
            if (gate.HasValue) return gate.Value;
        }
        float3? entry = EntryFormUp(s);
        if (entry.HasValue) return entry.Value;
        float3? walked = WalkedFormUp(s);
        if (walked.HasValue) return walked.Value;
        return GuessedFormUp(s);
    }
}
