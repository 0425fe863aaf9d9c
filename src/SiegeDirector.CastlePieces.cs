using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Shared;
using ProjectM.Tiles;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace CastleSieges;

public partial class SiegeDirector
{
    static IEnumerable<(Entity e, float3 pos)> StructuralPiecesPos(bool pillars, List<float2> near, float radius,
                                                                   Func<float3, bool> keep = null, bool alive = true)
    {
        foreach (var w in PieceIndex.Near(PieceIndex.Kind.Wall,  near, radius, keep, alive)) yield return w;
        // Doors that are also walls came out of the wall pass; skipping them avoids yielding a
        // piece twice.
        foreach (var d in PieceIndex.Near(PieceIndex.Kind.Door,  near, radius, keep, alive)) if (!IsWall(d.e)) yield return d;
        // With no fence types known, the pass over every piece is skipped.
        if (FenceGuids().Count > 0)
            foreach (var f in PieceIndex.Near(PieceIndex.Kind.All, near, radius, keep, alive))
                if (IsFence(f.e) && !IsWall(f.e) && !IsDoor(f.e)) yield return f;
        if (!pillars) yield break;
        foreach (var p in PieceIndex.Near(PieceIndex.Kind.Pillar,  near, radius, keep, alive))
            if (!IsWall(p.e) && !IsDoor(p.e)) yield return p;
        foreach (var r in PieceIndex.Near(PieceIndex.Kind.Railing, near, radius, keep, alive))
            if (!IsWall(r.e) && !IsDoor(r.e) && !Ecs.Has<CastleWallPillar>(r.e)) yield return r;
    }

    /// <summary>
    /// The height above which a piece no longer counts for the siege: six metres over the
    /// highest ground in the castle's plot (never lower than the castle itself), re-read at
    /// most once a minute.
    /// </summary>
    static float CutOf(Siege s)
    {
        // A cut of float.MaxValue means none is cached, so it is worked out again. The no-plot
        // path below stores nothing and repeats every call.
        if (s.CutY != float.MaxValue && Now - s.CutAt < 60f) return s.CutY;
        var m = s.Plot;
        if (m == null || !m.Terrain) return float.MaxValue;
        float h = s.Home.y;
        for (int i = 0; i < m.NN; i++)
        {
            float g = m.GroundH[i];
            // NaN cells have no ground reading and are skipped.
            if (!float.IsNaN(g) && g > h) h = g;
        }
        s.CutAt = Now;
        // Example: castle at y 10, highest plot ground 14, so the cut is 20.
        return s.CutY = h + 6f;
    }

    static float CutOf(Entity heart)
    {
        // A heart with no siege gets no cut, so nothing is left out for height.
        var s = Instance?._sieges.FirstOrDefault(x => x.Heart == heart);
        return s == null ? float.MaxValue : CutOf(s);
    }

    static HashSet<int> FenceGuids()
    {
        // The set is kept even when empty after a failed read, so the read is never retried.
        if (_fenceGuids != null) return _fenceGuids;
        var set = new HashSet<int>();
        try
        {
            foreach (var kv in Ecs.Server.GetExistingSystemManaged<PrefabCollectionSystem>().SpawnableNameToPrefabGuidDictionary)
            {
                var name = kv.Key;
                // A name counts only if it contains "Fence" and neither "Gate" nor "Door",
                // ignoring case.
                if (name == null || name.IndexOf("Fence", StringComparison.OrdinalIgnoreCase) < 0
                    || name.IndexOf("Gate", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                set.Add(kv.Value.GuidHash);
            }
            Plugin.Dbg($"PVESieges: {set.Count} fence piece type(s) count as walls.");
        }
        catch (Exception e) { Plugin.L.LogWarning($"PVESieges: couldn't read the fence pieces ({e.Message}); fences won't count as walls."); }
        return _fenceGuids = set;
    }

    static bool IsFence(Entity e) => Ecs.Has<PrefabGUID>(e) && FenceGuids().Contains(Ecs.Read<PrefabGUID>(e).GuidHash);

    static List<Entity> PiecesOf(Entity heart)
    {
        // The walls and doors around every raided castle, read in one sweep and shared. The
        // sweep is redone when a castle asks that is not in it, or after ten seconds once
        // the structures have changed, and at least once a minute.
        long t = Prof.Start();
        try
        {
        long v = PieceIndex.StructureVersion();
        // && binds tighter than ||: a castle not yet swept forces a rescan at once; otherwise
        // nothing happens before ten seconds. After that, an unreadable version (negative), a
        // changed version or a sweep a minute old triggers one.
        if (!_pieces.ContainsKey(heart) || Now - _piecesAt >= 10f
            && (v < 0 || v != _piecesVer || Now - _piecesAt >= 60f))
        {
            _piecesAt = Now;
            _piecesVer = v;
            var timer = System.Diagnostics.Stopwatch.StartNew();
            int pieces = 0;
        // Every active raid's castle plus the asking one, each once. This is why the asking heart
        // always has an entry in the result.
        var anchors = (Instance?._sieges.Select(s => s.Heart).Where(h => h != Entity.Null) ?? Enumerable.Empty<Entity>())
                      .Concat(new[] { heart }).ToHashSet();
        // The scan answers two questions and they read different circles: which castle
        // a piece belongs to is read from its owner, and which pieces stand near a
        // raid is measured from the raid.
        var own = anchors.ToDictionary(a => a, a => new List<Entity>());
        var near = anchors.ToDictionary(a => a, a => new List<Entity>());
        // Anchors without a CastleHeart get no circle, so their lists stay empty.
        var anchorXZ = anchors.Where(a => Ecs.Has<CastleHeart>(a))
                              .Select(a => (a, xz: XZ(Ecs.OfEntity(a).Read<CastleHeart>()._Region.Region.center)))
                              .ToList();
        // Each castle's height cut; pieces above it are left out of the sweep.
        var cuts = anchorXZ.Select(a => (spot: a.xz, cut: CutOf(a.a))).ToList();
        // A piece is kept if it is within 170 m of some castle and not above that castle's height
        // cut.
        Func<float3, bool> keep = pos =>
        {
            var at = XZ(pos);
            foreach (var (spot, cut) in cuts) if (math.distancesq(at, spot) <= 170f * 170f && pos.y <= cut) return true;
            return false;
        };
        var centres = anchorXZ.Select(a => a.xz).ToList();
        foreach (var w in StructuralPiecesPos(false, centres, 170f, keep, false))
        {
            var e = w.e;
            var p = w.pos;
            pieces++;
            var xz = XZ(p);
            bool nearAnchor = false;
            foreach (var (_, raidXZ) in anchorXZ) if (math.distancesq(xz, raidXZ) <= 170f * 170f) { nearAnchor = true; break; }
            if (nearAnchor)
            {
                var owner = OwnerOf(e);
                // Pieces without health are left out unless they are fences.
                bool built = HasHealth(e) || IsFence(e);
                // A piece owned by a swept castle goes only to that castle's list. Only pieces
                // owned by no anchor can count as near a raid, and only within 150 m.
                if (own.TryGetValue(owner, out var list)) { if (built) list.Add(e); continue; }
                foreach (var (raid, raidXZ) in anchorXZ) if (math.distancesq(xz, raidXZ) <= 150f * 150f && built) near[raid].Add(e);
            }
        }
            _pieces = own;
            _nearPieces = near;
            Plugin.Dbg($"PVESieges: wall scan: {pieces} walls and doors in {timer.Elapsed.TotalMilliseconds:F1} ms.");
        }
        return _pieces[heart];
        }
        finally { Prof.Stop("castle scan: walls and doors near raids", t); }
    }

    static void ScanBlockers(Siege s)
    {
        long t = Prof.Start();
        try
        {
            // Drops destroyed entities so Broken does not grow without bound.
            Broken.RemoveWhere(e => !Ecs.EM.Exists(e));
            s.Blockers.Clear();
            s.Neighbours = NeighboursOf(s.Heart).ToList();
            var remaining = new List<Entity>();
            foreach (var e in PiecesOf(s.Heart))
            {
                if (!Ecs.EM.Exists(e) || Broken.Contains(e)) continue;
                if (IsDoor(e))
                {
                    // Dead or dying doors are neither blockers nor obstacles. Other pieces always
                    // count as obstacles.
                    if (Ecs.Has<Dead>(e) || Ecs.Read<Health>(e).IsDead || Ecs.Has<DestroyTag>(e)) continue;
                    s.Blockers.Add(e);
                }
                remaining.Add(e);
            }
            // Every standing piece of the castle is an obstacle; only its doors block.
            s.Obstacles = remaining;
            s.NextBlockerScan = Now + 10f;
        }
        finally { Prof.Stop("castle scan: doors of a raided castle", t); }
    }

    void DestroyPiece(Siege s, Entity piece)
    {
        // Pieces that are not doors are only dropped as blockers and never destroyed here.
        if (!IsDoor(piece)) { s.Blockers.Remove(piece); return; }
        Broken.Add(piece);
        s.Blockers.Remove(piece);
        if (s.MainDoor == piece) s.MainDoor = Entity.Null;
        // The keys are copied first so the dictionary is not changed while being read. Units sent
        // to this door are freed from it.
        foreach (var k in _unitDoor.Where(x => x.Value == piece).Select(x => x.Key).ToList())
            { _unitDoor.Remove(k); _stuck.Remove(k); }
        // Zero makes the next march due at once.
        s.NextMarch = 0;

        string what = IsDoor(piece) ? "gate door" : "wall";
        try { DestroyUtility.Destroy(Ecs.EM, piece); }
        catch (Exception e)
        {
            Plugin.L.LogWarning($"PVESieges: removing the broken piece failed ({e.Message}); dismantling it instead.");
            Dismantle(piece, s.Owner);
            // Destruction is tried again three seconds on.
            _pendingDestroy.Add((piece, s.Owner, Now + 3f));
        }
        Plugin.Dbg($"PVESieges: broke a {what}.");
    }
    // The bits KindOf sets for a piece; only the entrance bit is asked for by name.
    static class Kind { public const byte Entrance = 32; }
    static bool IsEntrance(Entity e) => (KindOf(e) & Kind.Entrance) != 0;
    static bool IsEntranceRaw(Entity e)
    {
        // A failing component check falls through to the prefab list.
        try { if (Ecs.Has<CastleEntrance>(e)) return true; } catch { }
        return Ecs.Has<PrefabGUID>(e) && Entrances.Contains(Ecs.Read<PrefabGUID>(e).GuidHash);
    }

    // A gate is wide if its prefab is one of the named wide doors, or if it measures so.
    static bool IsWideGate(Entity door)
    {
        if (door == Entity.Null || !IsDoor(door)) return false;
        if (Ecs.Has<PrefabGUID>(door) && WideDoors.Contains(Ecs.Read<PrefabGUID>(door).GuidHash)) return true;
        var (_, half) = Geom(door);
        // half is half the width. For example half = 4.5 gives 9 m, which counts as wide.
        return half * 2 >= 9f; // nine metres across or wider
    }

    static bool IsTough(Entity e)
    {
        if (!Ecs.Has<PrefabGUID>(e)) return false;
        int g = Ecs.Read<PrefabGUID>(e).GuidHash;
        // Answers are cached per prefab, false included. A prefab with no sheet row, or with
        // another role, is false.
        if (_isTough.TryGetValue(g, out var v)) return v;
        var r = Sheets.Units.FirstOrDefault(u => u.PrefabGuid == g);
        return _isTough[g] = r.Id != null && r.Role == "tough";
    }

    static bool CanSap(Entity e)
    {
        if (!Ecs.Has<PrefabGUID>(e)) return false;
        int g = Ecs.Read<PrefabGUID>(e).GuidHash;
        if (_canSap.TryGetValue(g, out var v)) return v;
        var r = Sheets.Units.FirstOrDefault(u => u.PrefabGuid == g);
        return _canSap[g] = r.Id != null && r.Role == "fodder";
    }
    static bool IsOpenDoor(Entity e) => IsDoor(e) && Ecs.Read<Door>(e).OpenState;

    /// <summary>How long the barrel's fuse buff lasts, read once from its prefab.</summary>
    static float FuseBurn()
    {
        if (_fuseBurn >= 0) return _fuseBurn;
        // The 1.5 s default stays if the prefab or its LifeTime cannot be read. Negative lifetimes
        // become 0, and the result is read only once.
        _fuseBurn = 1.5f;
        try
        {
            var map = Ecs.Server.GetExistingSystemManaged<PrefabCollectionSystem>()._PrefabGuidToEntityMap;
            if (map.TryGetValue(new PrefabGUID(BarrelFuseGuid), out var proto) && Ecs.Has<LifeTime>(proto))
                _fuseBurn = Math.Max(0f, Ecs.Read<LifeTime>(proto).Duration);
        }
        catch { }
        Plugin.Dbg($"PVESieges: the barrel's own fuse burns {_fuseBurn:F1} s.");
        return _fuseBurn;
    }

    static void LightBarrel(Entity ownerUser, Entity barrel)
    {
        try
        {
            if (barrel == Entity.Null || !Ecs.EM.Exists(barrel)) return;
            var debug = Ecs.Server.GetExistingSystemManaged<DebugEventsSystem>();
            debug.ApplyBuff(
                new FromCharacter { User = ownerUser, Character = barrel },
                new ApplyBuffDebugEvent { BuffPrefabGUID = new PrefabGUID(BarrelFuseGuid) });
        }
        catch (Exception e) { Plugin.L.LogWarning($"PVESieges: lighting the bomb failed: {e.Message}"); }
    }

    /// <summary>Places one barrel at the given position and hands the entity back for its
    /// fuse to be lit; Entity.Null if it could not be placed.</summary>
    static Entity PlantBarrel(float3 at)
    {
        try
        {
            var scriptMapper = Ecs.Server.GetExistingSystemManaged<ServerScriptMapper>();
            var server = scriptMapper.GetServerGameManager();
            var barrel = server.InstantiateEntityImmediate(Entity.Null, new PrefabGUID(BarrelGuid));
            if (barrel == Entity.Null || !Ecs.EM.Exists(barrel))
            { Plugin.L.LogWarning("PVESieges: couldn't place the sapper's barrel."); return Entity.Null; }
            if (Ecs.Has<Translation>(barrel)) Ecs.Write(barrel, new Translation { Value = at });
            // Both positions are written so the barrel's current and last positions agree.
            if (Ecs.Has<LastTranslation>(barrel)) Ecs.Write(barrel, new LastTranslation { Value = at });
            return barrel;
        }
        catch (Exception e) { Plugin.L.LogWarning($"PVESieges: the sapper's bomb failed: {e.Message}"); return Entity.Null; }
    }
}
