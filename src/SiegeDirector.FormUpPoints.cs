using BepInEx.Logging;
using ProjectM;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;

namespace CastleSieges
{
    public partial class SiegeDirector
    {
        /// The gate form-up. It takes the trail out of the door when there is one. Otherwise it takes the foot
        /// of the stairs down, or the ground past the bottom of the stairs, or ground in front of the gate door.
        /// A spot that is still inside the territory is then walked further out until it isn't.
        private float3? GateFormUp(Siege s)
        {
            // Any exception is logged and turns into null.
            try
            {
                ScanBlockers(s);
                // Pieces that no longer exist are dropped. With no door left, the caller gets
                // null.
                List<float3> doors = [.. s.Obstacles.Where(b => Ecs.EM.Exists(b) && IsDoor(b)).Select(b => PiecePos(b))];
                if (doors.Count == 0) return null;
                var spotsL = SiegeSpots(s);
                var trailL = SiegeTrail(s);
                var home2 = XZ(s.Home);
                var trafficMemo = new Dictionary<float3, int>();
                // Memoised traffic, then score the doors farthest-walked-first.
                var door = doors.OrderByDescending(d => TrailTraffic(d, home2, spotsL, trailL, trafficMemo))
                                .ThenByDescending(d => math.distance(XZ(d), XZ(s.Home))).First();
                int doorTraffic = TrailTraffic(door, home2, spotsL, trailL, trafficMemo);
                var walked = Ground(s);
                // Only pieces more than 1.5 m above the heart count.
                var builts  = Built(s).Where(q => q.y > s.Home.y + 1.5f).ToList();
                float3 foot = default;
                string how = null;
                // A trail found here is returned as it is, without the territory walk below.
                var trail = TrailOut(s, door, Settings.F("GateSpawnDistance"), out var walked0);
                if (trail != null)
                {
                    Plugin.Dbg($"PVESieges: army forms up outside your territory, on the path you walk out of the gate ({walked0:F0} m walked from the door, {door.y - trail.Value.y:F1} m below it); gate chosen by {doorTraffic} walked spot(s) of {doors.Count} door(s).");
                    return trail;
                }
                float2 line2 = XZ(OutwardFrom(s, door));
                // the side the built pieces above the heart lie toward, when there are any.
                if (builts.Count > 0)
                {
                    // This is the mean position of the raised pieces relative to the door. It only
                    // replaces the door's direction when it lies more than 0.5 m off, which also
                    // keeps normalize away from a zero vector.
                    float2 toRaised = builts.Aggregate(float2.zero, (acc, q) => acc + XZ(q)) / builts.Count - XZ(door);
                    if (math.lengthsq(toRaised) > 0.25f) line2 = math.normalize(toRaised);
                }
                float3 out3 = new(line2.x, 0, line2.y);
                float outAlong(float3 f) => math.dot(XZ(f) - XZ(door), line2);
                // the foot of the stairs down: the lowest walked ground out from the door.
                var outward  = walked.Where(f => WhoseGround(s, f) == 0 && math.dot(XZ(f) - XZ(s.Home), line2) >= 0.5f).OrderBy(f => outAlong(f)).ToList();
                float lowY   = outward.Count > 0 ? outward.Min(f => f.y) : door.y;
                // A drop of 1.5 m or more below the door counts as stairs. When outward is empty,
                // lowY is the door's own height, so this branch is skipped.
                if (outward.Count > 0 && door.y - lowY >= 1.5f)
                {
                    var foot0  = outward.First(f => door.y - f.y >= 1.5f);
                    // outward is already ordered by distance along the line, so this keeps the
                    // spot nearest the door among those within 0.5 m of foot0's height, which is
                    // the first step of the bottom level.
                    var steps  = outward.OrderBy(f => outAlong(f)).Where(f => f.y <= foot0.y + 0.5f).ToList();
                    foot = steps.Count > 0 ? steps[0] : foot0;
                    how = $"the foot of the stairs ({door.y - foot.y:F1} m below the gate, {outAlong(foot):F0} m out, {outward.Count} walked spots in line)";
                }
                else if (outward.Count == 0 && builts.Count > 0)
                {
                    // nothing walked out there: step past the bottom of the stairs and look at the ground there.
                    var step   = door + out3 * (builts.Max(outAlong) + 5);
                    var lower  = GroundAt(step, door.y);
                    if (lower.n > 0 && door.y - lower.h >= 1.5f)
                    {
                        foot = new float3(step.x, lower.h, step.z);
                        how  = $"past the bottom of the stairs (the terrain there {door.y - lower.h:F1} m below the gate)";
                    }
                }
                // failing both: walked ground in front of the gate, or the gate spawn distance out from the door.
                if (how == null)
                {
                    float want = Settings.F("GateSpawnDistance");
                    // Walked spots between 6 m and the gate distance plus 6 m out, closest to that
                    // distance first. With 20 m, spots from 6 to 26 m out qualify, and one at 19 m
                    // beats one at 24 m.
                    var inFront = outward.Where(f => outAlong(f) >= 6f && outAlong(f) <= want + 6f)
                                          .OrderBy(f => math.abs(outAlong(f) - want)).ToList();
                    if (inFront.Count > 0) foot = inFront[0];
                    else
                    {
                        foot = door + out3 * want;
                        foot = OffBuildings(s, foot, out3);
                    }
                    how = $"{math.distance(XZ(foot), XZ(door)):F0} m in front of the gate door{(inFront.Count > 0 ? " (walked ground)" : "")}";
                }
                // still inside the territory: keep going out from the door until it isn't.
                if (NoGo(s, foot))
                {
                    float3 away = new(foot.x - door.x, 0, foot.z - door.z);
                    // When foot is within 0.1 m of the door there is no direction to normalise, so
                    // the door's own direction is used.
                    away = math.lengthsq(away) < 0.01f ? OutwardFrom(s, door) : math.normalize(away);
                    float3 start = foot;
                    // Walks out in 2 m steps up to 150 m. The first clear point is pushed 4 m
                    // further and snapped to a clear walked spot within 6 m, or else to the
                    // terrain. If no clear point turns up, foot stays where it was.
                    for (float ahead = 2; ahead <= 150; ahead += 2)
                    {
                        float3 q = start + away * ahead;
                        if (NoGo(s, q)) continue;
                        q += away * 4;
                        var spots = SiegeSpots(s).Where(p => !NoGo(s, p) && math.distance(XZ(p), XZ(q)) <= 6f)
                                                 .OrderBy(p => math.distancesq(p, q)).ToList();
                        if (spots.Count > 0) q = spots[0];
                        else
                        {
                            var ground = GroundAt(q, foot.y);
                            if (ground.n > 0) q.y = ground.h;
                        }
                        foot = q;
                        how += $", then {ahead + 4:F0} m further to leave your territory";
                        break;
                    }
                }
                Plugin.Dbg($"PVESieges: army forms up at {how}; gate chosen by {doorTraffic} walked spot(s) of {doors.Count} door(s).");
                return foot;
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning($"PVESieges: gate form-up failed: {ex.Message}");
                return null;
            }
        }

        /// How much a door is walked: the walked spots within 3 m across and 2.5 m in height of it, and one for
        /// each journey that passes there and goes on out past the door (3 m further from the heart than it is).
        /// Remembered per door spot in the memo.
        private static int TrailTraffic(float3 door, float2 home, List<float3> spots, List<(float3 P, int Seg)> trail, Dictionary<float3, int> memo)
        {
            if (memo.TryGetValue(door, out int known)) return known;
            bool AtDoor(float3 p) => math.distance(XZ(p), XZ(door)) <= 3f && math.abs(p.y - door.y) <= 2.5f;
            float hd = math.distance(XZ(door), home);
            int traffic = spots.Count(AtDoor);
            var by = new HashSet<int>();
            var beyond = new HashSet<int>();
            foreach (var (p, k) in trail)
            {
                if (AtDoor(p)) by.Add(k);
                if (math.distance(XZ(p), home) > hd + 3f) beyond.Add(k);
            }
            by.IntersectWith(beyond);
            return memo[door] = traffic + by.Count;
        }

        /// The way out through a door: flat, from the heart through the door's spot, or along +x for a door
        /// standing within 0.1 m of the heart.
        private static float3 OutwardFrom(Siege s, float3 door)
        {
            float3 o = new(door.x - s.Home.x, 0, door.z - s.Home.z);
            return math.lengthsq(o) < 0.01f ? new float3(1, 0, 0) : math.normalize(o);
        }

        /// Whose ground a point is on: 0 for nobody's, 1 for this castle's territory, 2 for another castle's
        /// (or a pocket hemmed in by territories).
        private int WhoseGround(Siege s, float3 p) => !NoGo(s, p) ? 0 : InTerritory(s, p) ? 1 : 2;

        private enum Mat { No, Ground }

        /// What the ground is at a point: No where the terrain there is water or a spot that blocks; ground
        /// anywhere else, also where the terrain is not read or not known.
        private static Mat MaterialAt(float3 p)
        {
            if (!Settings.B("PlotTerrain") || !Terrain.Ground(p, out _, out bool blocked)) return Mat.Ground;
            return blocked ? Mat.No : Mat.Ground;
        }

        private float3? WalkedFormUp(Siege s)
        {
            try
            {
                ScanBlockers(s);
                // The farthest door is the one the walk down runs through.
                var doors = s.Blockers.Where(b => IsDoor(b)).Select(b => PiecePos(b)).ToList();
                float3? gate = doors.Count > 0 ? doors.OrderByDescending(g => math.distancesq(XZ(g), XZ(s.Home))).First() : (float3?)null;
                var walked  = Ground(s).Where(f => MaterialAt(f) != Mat.No).ToList();
                var outward = walked.Where(f => WhoseGround(s, f) == 0).ToList();
                if (outward.Count > 0)
                {
                    // The five walked spots nearest the farthest door, with one picked at random.
                    // With no door every key is 0, so the first five in Ground order are taken.
                    var picks = outward.OrderBy(f => gate.HasValue ? math.distancesq(XZ(f), XZ(gate.Value)) : 0f).Take(5).ToList();
                    float3 from = picks[_rng.Next(picks.Count)];
                    Plugin.Dbg($"PVESieges: army forms up on walked ground outside the territory, {math.distance(from, s.Home):F0} m from the heart ({outward.Count} spots known).");
                    return from;
                }
                if (walked.Count > 0)
                {
                    // ground was walked but none of it lies outside the territory: the edge spot most like it
                    // that way, toward the farthest door, comes first
                    var gateDir = gate.HasValue && math.lengthsq(XZ(gate.Value) - XZ(s.Home)) > 0.01f ? math.normalize(XZ(gate.Value) - XZ(s.Home)) : default;
                    if (EdgeFormUp(s, gateDir, walked) is { } edge) return edge;
                    // else fall back to the
                    // farthest point walked, which at worst is a little way inside, and say so.
                    float3 far = walked.OrderByDescending(f => math.distancesq(XZ(f), XZ(s.Home))).First();
                    Plugin.Dbg($"PVESieges: no walked ground outside the territory yet; forming up at the farthest walked spot, {math.distance(far, s.Home):F0} m from the heart.");
                    return far;
                }
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning($"PVESieges: walked form-up failed: {ex.Message}");
            }
            return null;
        }

        /// Where to start walking when nothing has been walked yet: just outside the wall by one of the
        /// farthest doors, off the built blocks.
        private float3 GuessedFormUp(Siege s)
        {
            ScanBlockers(s);
            // Farthest doors first (or any blocker when there is no door).
            var doors = s.Blockers.Where(b => IsDoor(b)).ToList();
            var candidates = doors.Count > 0 ? doors : s.Blockers;
            // With no blockers at all, a random direction is tried. RingPoint is used when no
            // territory edge is found that way.
            if (candidates.Count == 0)
            {
                double a = _rng.NextDouble() * Math.PI * 2;
                float3 dir  = new((float)Math.Cos(a), 0, (float)Math.Sin(a));
                return OutsideTerritory(s, dir, s.Home.y) ?? RingPoint(s.Home, 18, 22);
            }
            // The three pieces farthest from the heart, counting height, with one chosen at
            // random.
            var top = candidates.Select(b => PiecePos(b)).OrderByDescending(p => math.distance(p, s.Home)).Take(3).ToList();
            var farPiece = top[_rng.Next(top.Count)];
            float3 o = new(farPiece.x - s.Home.x, 0, farPiece.z - s.Home.z);
            // A piece straight above or below the heart has no horizontal direction, so +x is
            // used.
            if (math.lengthsq(o) < 0.01f) o = new float3(1, 0, 0);
            else o = math.normalize(o);
            Plugin.Dbg("PVESieges: no walked ground known; forming up just outside the gate.");
            return OffBuildings(s, farPiece + o * Settings.F("FormUpOutsideWall"), o);
        }

        /// The castle's built pieces near the heart (no walls, doors or hearts), below the cut and within
        /// 150 m, bucketed in 4 m cells. Cached for 30 s per heart.
        private BuiltSet BuiltOf(Siege s)
        {
            var t0 = Prof.Start();
            try
            {
                // A set is reused for 30 s per heart. Each rebuild also drops entries older than
                // 120 s.
                if (_builtBy.TryGetValue(s.Heart, out BuiltSet? cached) && Now - cached.At < 30) return cached;
                var set = new BuiltSet { At = Now };
                float2 home = XZ(s.Home);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                float cut = CutOf(s);
                // The query reaches 160 m, and pieces beyond 150 m in XZ are dropped below. Pieces
                // above the cut are left out.
                var near = PieceIndex.Near(PieceIndex.Kind.All, home, 160f, p => p.y <= cut, true);
                for (int i = 0; i < near.Count; i++)
                {
                    Entity b = near[i].e;
                    if (IsWall(b) || IsDoor(b) || IsHeart(b)) continue;
                    float3 p = near[i].pos;
                    if (math.distance(XZ(p), home) > 150) continue;
                    set.All.Add(p);
                    // floor is used rather than a cast, so a spot at x = -0.5 lands in cell -1,
                    // not 0, and every cell stays 4 m wide across zero.
                    var cell = ((int)math.floor(p.x / 4), (int)math.floor(p.z / 4));
                    if (!set.Cells.TryGetValue(cell, out var l)) set.Cells[cell] = l = [];
                    l.Add(p);
                }
                // Forget castles that haven't been touched in a while, so the dictionary doesn't grow forever.
                foreach (var key in _builtBy.Where(x => Now - x.Value.At > 120).Select(x => x.Key).ToList()) _builtBy.Remove(key);
                Plugin.Dbg($"PVESieges: building check: {PieceIndex.Count(PieceIndex.Kind.All)} castle pieces, {near.Count} near this castle, {set.All.Count} kept, {sw.Elapsed.TotalMilliseconds:F1} ms.");
                return _builtBy[s.Heart] = set;
            }
            finally { Prof.Stop("castle scan: buildings near a raided castle", t0, "raid upkeep"); }
        }

        private List<float3> Built(Siege s) => BuiltOf(s).All;

        private static bool OnBuilt(BuiltSet bs, float3 p)
        {
            int gx = (int)math.floor(p.x / 4), gz = (int)math.floor(p.z / 4);
            // The 3x3 block of 4 m cells covers every piece within the 3.6 m reach. A piece only
            // counts when it is within 4 m above or below.
            for (int x = gx - 1; x <= gx + 1; x++)
            for (int z = gz - 1; z <= gz + 1; z++)
                if (bs.Cells.TryGetValue((x, z), out var l))
                    foreach (var q in l)
                        if (math.abs(q.y - p.y) <= 4 && math.distancesq(XZ(q), XZ(p)) <= 3.6f * 3.6f) return true;
            return false;
        }

        private bool OnBuilding(Siege s, float3 p) => OnBuilt(BuiltOf(s), p);

        /// Walked spots below the cut and not on anything built, cached until the built set,
        /// the spots or the cut change.
        private List<float3> Ground(Siege s)
        {
            var bs = BuiltOf(s);
            var spots = SiegeSpots(s);
            float cut = CutOf(s);
            // The list is rebuilt only when the built set, the spots' timestamp or the cut has
            // changed.
            if (s.GroundList != null && s.GroundBuiltAt == bs.At && s.GroundSpotsAt == s.SpotsAt && s.GroundCut == cut) return s.GroundList;
            s.GroundBuiltAt = bs.At;
            s.GroundSpotsAt = s.SpotsAt;
            s.GroundCut = cut;
            // Spots must be at least 1 m below the cut and clear of every built piece.
            return s.GroundList = spots.Where(f => f.y <= cut - 1f && !OnBuilt(bs, f)).ToList();
        }

        /// Steps `at` outward in 1.5 m steps, at most 14 times, until it no longer stands on a building.
        private float3 OffBuildings(Siege s, float3 at, float3 outDir)
        {
            // This moves at most 21 m in all. The point is returned even if it still stands on a
            // building.
            for (int i = 0; i < 14 && OnBuilding(s, at); i++) at += outDir * 1.5f;
            return at;
        }

        /// Ground reads at a spot and 2 m either side of it along x and z:
        /// (height, the steepest drop seen, reads answered).
        private static (float h, float drop, int n) GroundAt(float3 at, float fallback)
        {
            // When the centre read fails, the fallback height comes back with n = 0, which callers
            // take as no ground found.
            if (!Terrain.Ground(at, out float h0, out bool centreBlocked)) return (fallback, 0, 0);
            // A read flagged as blocked counts as a 3 m drop. A side read that fails is ignored, and n
            // is 5 whenever the centre read answered.
            float drop = centreBlocked ? 3f : 0f;
            for (int i = 0; i < 4; i++)
            {
                float3 o = new(i == 0 ? 2f : i == 1 ? -2f : 0, 0, i == 2 ? 2f : i == 3 ? -2f : 0);
                if (Terrain.Ground(at + o, out float h, out bool blocked)) drop = math.max(drop, blocked ? 3f : math.abs(h - h0));
            }
            return (h0, drop, 5);
        }

        /// The form-up just past the territory edge, scored over 32 directions by how level it is with the
        /// walked ground that way, how close walked ground is, and how well it lines up with the gate.
        private float3? EdgeFormUp(Siege s, float2 gateDir, List<float3> walked)
        {
            (float3 Spot, float Score, float Rise)? best = null;   // the spot, its score, its height above or below the walked ground
            int hit = 0;
            for (int i = 0; i < 32; i++)
            {
                // 32 directions, 11.25 degrees apart.
                float a = i * math.PI / 16;
                var dir = new float3(math.cos(a), 0, math.sin(a));
                if (OutsideTerritory(s, dir, s.Home.y, true) is not { } outside) continue;
                if (NoGo(s, outside)) continue;
                hit++;
                float foot = s.Home.y; float far = -1; float reach = float.MaxValue;
                foreach (var wq in walked)
                {
                    float2 off = XZ(wq) - XZ(s.Home);
                    float len = math.length(off);
                    // Spots within 1 m of the heart are skipped, so off / len never divides by a
                    // near-zero length.
                    if (len < 1f) continue;
                    // A walked spot counts for this direction when it lies within about 26 degrees
                    // of it (cos 0.9). The farthest such spot sets the height to match. With none,
                    // the heart's height is used.
                    if (math.dot(off / len, XZ(dir)) >= 0.9f && len > far) { far = len; foot = wq.y; }
                    float dist = math.distance(XZ(wq), XZ(outside));
                    if (dist < reach) reach = dist;
                }
                // Directions where the terrain read at the spot comes back flagged are skipped.
                if (Terrain.Ground(outside, out _, out bool blocked) && blocked) continue;
                float rise, drop;
                var (gr, gd, gn) = GroundAt(outside, foot);
                if (gn > 0) { outside.y = gr; rise = math.abs(gr - foot); drop = gd; }
                else { outside.y = foot; rise = 1.5f; drop = 2f; }
                // Lower scores are better. A 1 m rise, a 2 m drop and walked ground 30 m away,
                // facing the gate, score 3 + 2 + 3 + 0 = 8. Facing away from the gate adds up to
                // 4.
                float sc = rise * 3 + math.min(drop, 6) + math.min(reach, 60) / 10 + (1f - math.dot(XZ(dir), gateDir)) * 2;
                if (rise >= 2) sc += 50;        // well above or below the walked ground is a run of stairs, not a place to stand
                if (OnBuilding(s, outside)) sc += 20;
                if (best == null || sc < best.Value.Score) best = (outside, sc, rise);
            }
            if (best == null) return null;
            Plugin.Dbg($"PVESieges: no walked ground outside your territory; forming up just past its edge on the side most like the ground you walk ({best.Value.Rise:F1} m above or below it; {hit} of 32 directions looked at).");
            return best.Value.Spot;
        }

        /// The point outward along `dir` past the territory edge, or null when the heart has no territory
        /// or no edge is found within 300 m.
        private float3? OutsideTerritory(Siege s, float3 dir, float y, bool quiet = false)
        {
            try
            {
                var owner = TerritoryOf(s.Heart);
                // A heart with no live territory entity gives null.
                if (owner == Entity.Null || !Ecs.EM.Exists(owner)) return null;
                int clear = 0;
                for (float d = 4; d <= 300; d += 2)
                {
                    float3 p = s.Home + dir * d;
                    clear = NoGo(s, p) ? 0 : clear + 1;
                    if (clear >= 3)
                    {
                        // The third clear 2 m sample in a row ends the scan, so the edge is the
                        // first of those three. Clear samples at 10, 12 and 14 m give an edge at
                        // 10 m. A no-go sample between clear ones starts the count again.
                        float edge = d - 4;
                        float3 outside = s.Home + dir * (edge + Settings.F("SpawnOutsideTerritory"));
                        outside.y = y;
                        if (!quiet) Plugin.Dbg($"PVESieges: territory ends {edge:F0} m from the heart; army forms up at {edge + Settings.F("SpawnOutsideTerritory"):F0} m.");
                        return outside;
                    }
                }
            }
            catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: couldn't find the territory edge ({ex.Message})."); }
            return null;
        }

        private static List<Entity> NeighboursOf(Entity heart)
        {
            PiecesOf(heart);
            // When _nearPieces has no entry for the heart, a new empty list is returned.
            return _nearPieces.TryGetValue(heart, out var n) ? n : [];
        }
    }
}
