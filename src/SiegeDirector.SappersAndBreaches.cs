/*
 * Breaks castle doors during a siege. UpdateBomb takes the living raiders and the candidate gates,
 * and keeps at most one Bomb per siege. It picks a target door and a sapper, then destroys the
 * door once a planted barrel is gone or its fuse has long run out. When no raiders are gathered at
 * a door, WallBreach looks for raiders stuck outside a sealed plot and sets a breach bomb on the
 * nearest standing door. PlotSealed and ReachesHeart walk the plot's distance field to judge
 * whether the heart can be reached, and Structure builds the cached piece list that PieceInWay and
 * WallBreach read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using ProjectM.Shared;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace CastleSieges
{
    public partial class SiegeDirector
    {
        // Sapping. Once raiders gather at a castle door, one of them carries a bomb to it. The door
        // breaks when the barrel blows; a wide gate takes two blasts.
        private void UpdateBomb(Siege s, List<Entity> alive, List<(Entity door, float3 p)> gates)
        {
            var b = s.Bomb;
            // A bomb whose door no longer exists, is dead or is already broken is dropped;
            // clearing both s.Bomb and the local b makes the later steps start fresh.
            if (b != null && (!Ecs.EM.Exists(b.Door) || Ecs.Has<Dead>(b.Door) || Broken.Contains(b.Door))) s.Bomb = b = null;
            if (b != null && !b.Planted && IsOpenDoor(b.Door)) s.Bomb = b = null;   // its door opened on its own; nobody is charging it

            // treant raids: a planted bomb brings the door down after a short delay
            if (b != null && IsTreantRaid(s) && b.Planted)
            {
                // Treant plants involve no barrel: the door is destroyed 1.5 seconds after
                // planting.
                if (Now - b.PlantedAt >= 1.5f)
                {
                    DestroyPiece(s, b.Door);
                    s.Bomb = null;
                }
                // Returning here keeps treant plants out of the lighting and fuse logic below.
                return;
            }

            if (b != null && b.Planted)
            {
                // a planted bomb lights once its time comes
                if (!b.Lit && Now >= b.LightAt) { b.Lit = true; LightBarrel(s.Owner, b.Barrel); }
                // the door comes down when the barrel is gone or the fuse has long run out
                bool blown = b.Barrel == Entity.Null || !Ecs.EM.Exists(b.Barrel) || Ecs.Has<Dead>(b.Barrel);
                // Fallback timeout for a barrel that never blows: with BombFuseSeconds at 10, the
                // door still comes down 13 seconds after planting.
                if (blown || Now - b.PlantedAt > Settings.F("BombFuseSeconds") + 3f)
                {
                    // The blast count lives in _bombsTaken, keyed by door, so it survives the Bomb
                    // being cleared between the first and second charge.
                    _bombsTaken.TryGetValue(b.Door, out int spent);
                    _bombsTaken[b.Door] = ++spent;
                    // For a wide gate the first blast gives spent 1, so only the bomb is cleared
                    // and a new one is chosen on a later call; the second blast gives spent 2 and
                    // destroys the door.
                    if (IsWideGate(b.Door) && spent < 2)
                    {
                        // a wide gate takes a second bomb
                        Plugin.Dbg("PVESieges: the wide door holds after the first bomb; a second one is coming.");
                        s.Bomb = null;
                        return;
                    }
                    // The count is removed before destroying so the dictionary keeps no entries
                    // for doors that are already down.
                    _bombsTaken.Remove(b.Door);
                    DestroyPiece(s, b.Door);
                    s.Bomb = null;
                }
                return;
            }

            if (b != null)
            {
                // A sapper that died or lost its Translation is released so that a new one is
                // picked further down.
                if (!IsAlive(b.Sapper) || !Ecs.Has<Translation>(b.Sapper)) b.Sapper = Entity.Null;
            }
            if (b == null)
            {
                // bomb the door that most raiders close to it are heading for
                var doorByE = gates.ToDictionary(g => g.door, g => g.p);
                Dictionary<Entity, int> raidersAt = new();
                foreach (Entity e in alive)
                    if (_unitDoor.TryGetValue(Key(e), out Entity dd) && doorByE.TryGetValue(dd, out float3 dp)
                        && math.distance(XZ(Pos(e)), XZ(dp)) <= 12f)
                        raidersAt[dd] = raidersAt.TryGetValue(dd, out int n) ? n + 1 : 1;
                // With nobody gathered, WallBreach may set s.Bomb; either way no sapper is chosen
                // on this call.
                if (raidersAt.Count == 0) { WallBreach(s, alive); return; }
                Entity door = raidersAt.OrderByDescending(x => x.Value).First().Key;
                float3 dpos = PiecePos(door);
                List<float2> close = alive.Select(e => XZ(Pos(e))).Where(q => math.distance(q, XZ(dpos)) <= 14f).ToList();
                // Out points from the door toward the centroid of raiders within 14 units; if they
                // average three units east of the door, Out is about (1, 0). With nobody that
                // close, it points from home through the door.
                float2 mass = close.Count > 0 ? close.Aggregate(float2.zero, (a, q) => a + q) / close.Count - XZ(dpos)
                                              : XZ(dpos) - XZ(s.Home);
                // A centroid sitting on the door gives no direction, so the home-to-door direction
                // is used instead.
                if (math.lengthsq(mass) < 0.01f) mass = XZ(dpos) - XZ(s.Home);
                // The tiny x nudge keeps normalize from being handed a zero vector.
                s.Bomb = b = new Bomb { Door = door, DoorPos = dpos, Out = math.normalize(mass + new float2(0.001f, 0)) };
            }
            if (IsTreantRaid(s)) { TreantVolley(s, b, alive); return; }
            // A sapper that has held the job for more than 20 seconds is added to Tried and
            // released.
            if (b.Sapper != Entity.Null && Now - b.SapperSince > 20f) { b.Tried.Add(b.Sapper); b.Sapper = Entity.Null; }
            if (b.Sapper == Entity.Null)
            {
                float doorToHeart = math.distance(XZ(b.DoorPos), XZ(s.Home));
                // Outside means at least as far from home as the door, less a 0.5 margin: with the
                // door 10 units from home, raiders at 9.5 or more count.
                List<Entity> outside = alive.Where(e => math.distance(XZ(Pos(e)), XZ(s.Home)) >= doorToHeart - 0.5f).ToList();
                bool fodderLeft = alive.Any(e => e != s.Captain && CanSap(e));
                // The captain is left out, and tough raiders become eligible only once no raider
                // anywhere in alive can sap.
                List<Entity> eligible = outside.Where(e => e != s.Captain && (CanSap(e) || (!fodderLeft && IsTough(e)))).ToList();
                // nobody else outside the door: the captain carries it himself
                if (eligible.Count == 0 && s.Captain != Entity.Null && outside.Contains(s.Captain))
                    eligible.Add(s.Captain);
                if (!fodderLeft && eligible.Count > 0 && !s.ToldToughSapper)
                {
                    s.ToldToughSapper = true;
                    Plugin.Dbg("PVESieges: no fodder left to carry the bomb; a tougher raider takes it.");
                }
                // Raiders already in Tried are skipped. If that leaves nobody, dead entries are
                // pruned from Tried and every eligible raider may try again.
                var free = eligible.Where(e => !b.Tried.Contains(e)).ToList();
                if (free.Count == 0)   // everyone turned away; whoever is left has to try again
                {
                    b.Tried.RemoveWhere(e => !IsAlive(e));
                    free = eligible;
                }
                if (free.Count == 0)
                {
                    // For a breach bomb, WallBreach is paused for 20 seconds through the
                    // BreachPause check at its start.
                    if (b.Breach) s.BreachPause = Now + 20f;
                    s.Bomb = null;   // nobody left with a charge in him; decide afresh rather than hang on to it
                    return;
                }
                // The sapper is the eligible raider nearest to the door in full 3D distance.
                b.Sapper = free.OrderBy(e => math.distance(Pos(e), b.DoorPos)).First();
                b.SapperSince = Now;
                // ArrivedAt is reset to -1 for the new sapper.
                b.ArrivedAt = -1f;
            }
        }

        // No open way in: raiders stuck outside a sealed plot pick the standing door nearest to them
        // and send a sapper at it.
        private void WallBreach(Siege s, List<Entity> alive)
        {
            // The profiler span is closed in the finally block, so the early returns are timed
            // too.
            long t0 = Prof.Start();
            try
            {
                if (alive.Count == 0 || Now < s.BreachPause) return;
                float idle = Settings.F("IdleChargeSeconds");
                float reach = Settings.F("HeartReach");
                float3 heart = HeartCenter(s.Heart, s.Home);
                var stuckAt = new List<float3>();
                foreach (Entity m in alive)
                {
                    long k = Key(m);
                    if (_engaged.Contains(k) || !_stuck.TryGetValue(k, out var st)) continue;
                    // A raider must have been stuck for IdleChargeSeconds; one already assigned a
                    // door waits 10 seconds longer, so with an idle value of 8 that is 18.
                    if (Now - st.t < idle + (_unitDoor.ContainsKey(k) ? 10f : 0f)) continue;
                    float3 t = Pos(m);
                    // Only raiders within 30 units of home on the ground plane, within 4 units of
                    // its height and not already within reach of the heart are considered.
                    if (math.distance(XZ(t), XZ(s.Home)) > 30f || math.abs(t.y - s.Home.y) > 4f || math.distance(t, heart) <= reach + 1f) continue;
                    // A raider counts as blocked if a wall lies on its line to home or a structure
                    // piece stands in the way.
                    if (WallBetween(t, s.Home, _walls) || PieceInWay(s, t) != Entity.Null) stuckAt.Add(t);
                }
                if (stuckAt.Count == 0) return;
                if (!PlotSealed(s)) return;
                // Points from which the distance field still leads to the heart are not truly
                // stuck; int.MaxValue puts no limit on the distance.
                stuckAt.RemoveAll(p => ReachesHeart(s, p, int.MaxValue));
                if (stuckAt.Count == 0) return;
                float3 c = stuckAt.Aggregate(float3.zero, (a, q) => a + q) / stuckAt.Count;
                // Picks the standing, closed door nearest the stuck raiders' centroid, on roughly
                // the heart's floor (within 3 units of height) and within 30 units of home.
                Entity door = Structure(s)
                    .Where(x => Ecs.EM.Exists(x.piece) && IsDoor(x.piece) && !Ecs.Has<Dead>(x.piece) && !Broken.Contains(x.piece) && !IsOpenDoor(x.piece)
                                && math.abs(x.pos.y - s.Home.y) <= 3f && math.distance(XZ(x.pos), XZ(s.Home)) <= 30f)
                    .OrderBy(x => math.distance(XZ(x.pos), XZ(c)))
                    .Select(x => x.piece)
                    .FirstOrDefault();
                if (door == Entity.Null)
                {
                    // Logs only when the previous check had chosen a door or the sealed notice has
                    // not been given yet, so a repeated failure logs once.
                    if (s.LastBreach != Entity.Null || !s.ToldSealed)
                    {
                        s.ToldSealed = true;
                        s.LastBreach = Entity.Null;
                        Plugin.L.LogInfo("PVESieges: the heart is walled in with no door; raiders don't break walls, so they wait outside.");
                    }
                    // The search is retried after 20 seconds.
                    s.BreachPause = Now + 20f;
                    return;
                }
                float3 dpos = PiecePos(door);
                // Out faces from the door toward the stuck raiders, falling back to the direction
                // away from home.
                float2 outward = XZ(c) - XZ(dpos);
                if (math.lengthsq(outward) < 0.01f) outward = XZ(dpos) - XZ(s.Home);
                s.Bomb = new Bomb { Door = door, DoorPos = dpos, Out = math.normalize(outward + new float2(0.001f, 0)), Breach = true };
                foreach (Entity u in alive)
                    if (math.distance(XZ(Pos(u)), XZ(dpos)) <= 30f) _unitDoor[Key(u)] = door;
                if (s.LastBreach != door)
                {
                    s.LastBreach = door;
                    Plugin.L.LogInfo("PVESieges: no way in to the heart; a sapper will blow the door in the way.");
                }
            }
            finally { Prof.Stop("breach check", t0, "steering raiders"); }
        }

        /// <summary>
        /// Rects are read as (min, max, …); the third item is not used. They overlap only when they
        /// share more than 0.2 units on both axes.
        /// </summary>
        private static bool Overlap((float2, float2, float) a, (float2, float2, float) b)
            => math.all(a.Item1 + 0.2f < b.Item2 & b.Item1 + 0.2f < a.Item2);

        // Follows the distance field downhill from p; a wall entered from open ground or a standing door
        // on the way means the heart cannot be reached from there.
        private bool ReachesHeart(Siege s, float3 p, int maxDist = int.MaxValue)
        {
            PlotMap map = s.Plot;
            // A negative node means p does not map onto the plot.
            int node = PlotNode(s, map, p);
            // maxDist is compared against the distance value, not a count of steps.
            if (node < 0 || map.Dist[node] > maxDist) return false;
            // The walk is capped at TrailPerCastle steps; running out before reaching distance 0
            // yields false.
            for (int step = 0; step < TrailPerCastle && map.Dist[node] > 0f; step++)
            {
                int next = Downhill(map, node);
                if (next < 0) return false;
                // Moving from one wall cell to another is allowed; stepping from an open cell into
                // a wall is not.
                if (map.Wall[next] && !map.Wall[node]) return false;
                short door = map.DoorAt[next];
                // DoorAt holds a 1-based index into Doors, with 0 meaning no door, so entering a
                // different door's cell is blocked while that door stands.
                if (door != 0 && door != map.DoorAt[node] && DoorStands(map.Doors[door - 1])) return false;
                node = next;
            }
            return map.Dist[node] == 0f;
        }

        // Sealed means no outside cell of the heart's floor can walk to the heart; cached until a door changes.
        private bool PlotSealed(Siege s)
        {
            PlotMap map = s.Plot;
            if (map == null) return false;
            long key = DoorStateKey(map);
            // The result is reused until either the map instance or the door-state key changes.
            if (ReferenceEquals(s.SealedFor, map) && map.SealedKey == key) return s.Sealed;
            s.SealedFor = map;
            s.SealedAt = Now;
            map.SealedKey = key;
            int layer = map.L * map.NN;
            // Only every third cell on the heart's layer is sampled, about one in nine.
            for (int z = 0; z < map.N; z += 3)
                for (int x = 0; x < map.N; x += 3)
                {
                    int cell = layer + z * map.N + x;
                    // The first outside cell with a finite distance that reaches the heart marks
                    // the plot unsealed.
                    if (map.Out[cell] == 1 && map.Dist[cell] != float.MaxValue && ReachesHeart(s, map.Center(cell, map.Y), int.MaxValue))
                        return s.Sealed = false;
                }
            return s.Sealed = true;
        }

        // The heart's pieces plus its pillars and railings below the cut; pieces framing a door are kept
        // and remembered as door frames, other frames and entrances are left out.
        private static List<(Entity piece, float3 pos, float radius)> Structure(Siege s)
        {
            long t0 = Prof.Start();
            try
            {
                long ver = PieceIndex.StructureVersion();
                // The cached list is reused for up to 5 seconds, or for up to 30 seconds while a
                // non-negative structure version is unchanged; a version of -1 forces a rebuild
                // every 5 seconds.
                if (s.Structure != null && (Now - s.StructureAt < 5f || ver >= 0L && ver == s.StructureVer && Now - s.StructureAt < 30f))
                    return s.Structure;
                s.StructureAt = Now;
                s.StructureVer = ver;
                var all = new List<(Entity piece, float3 pos, float radius)>();
                var seen = new HashSet<Entity>();
                foreach (Entity m in PiecesOf(s.Heart))
                    if (Ecs.EM.Exists(m) && seen.Add(m)) all.Add((m, PiecePos(m), Math.Max(0.5f, Geom(m).half)));
                float cut = CutOf(s);
                var nearby = new[]
                {
                    PieceIndex.Near(PieceIndex.Kind.Pillar, XZ(s.Home), 120f, p => p.y <= cut, true),
                    PieceIndex.Near(PieceIndex.Kind.Railing, XZ(s.Home), 120f, p => p.y <= cut, true)
                };
                foreach (var list in nearby)
                    foreach (var found in list)
                    {
                        Entity u = found.e;
                        // Pillars and railings within 120 units of home and at or below the cut
                        // are added only if the heart owns them, they have health and they are
                        // neither walls nor doors.
                        if (OwnerOf(u) == s.Heart && !IsWall(u) && !IsDoor(u) && HasHealth(u) && seen.Add(u))
                            all.Add((u, PiecePos(u), Math.Max(0.5f, Geom(u).half)));
                    }
                bool[] isDoor = new bool[all.Count];
                var doors = new List<(float3 pos, (float2, float2, float) rect)>();
                for (int v = 0; v < all.Count; v++)
                    if (isDoor[v] = IsDoor(all[v].piece)) doors.Add((all[v].pos, Rect(all[v].piece)));
                var kept = new List<(Entity piece, float3 pos, float radius)>(all.Count);
                var frames = new HashSet<Entity>();
                for (int x = 0; x < all.Count; x++)
                {
                    var entry = all[x];
                    if (!isDoor[x])
                    {
                        var rect = Rect(entry.piece);
                        bool frame = false;
                        foreach (var d in doors)
                        {
                            if (math.abs(d.pos.y - entry.pos.y) >= 3f) continue;
                            // A piece frames a door within 3 units of its height if it is within
                            // 1.8 units of the door, its rect expanded by 0.5 contains the door's
                            // centre, or it overlaps the door's rect.
                            if (math.distance(XZ(d.pos), XZ(entry.pos)) < 1.8f
                                || math.all(XZ(d.pos) >= rect.min - 0.5f & XZ(d.pos) <= rect.max + 0.5f)
                                || Overlap(rect, d.rect))
                            {
                                frame = true;
                                break;
                            }
                        }
                        if (frame) frames.Add(entry.piece);
                        else if (s.Frames.Contains(entry.piece) || IsEntrance(entry.piece)) continue;
                    }
                    kept.Add(entry);
                }
                // PieceInWay skips these frames so a door's own frame never counts as the blocker.
                s.DoorFrames = frames;
                return s.Structure = kept;
            }
            finally { Prof.Stop("castle scan: structure around the heart", t0, null); }
        }

        // The first standing piece on the straight line from p to the heart, near p's height.
        private static Entity PieceInWay(Siege s, float3 p)
        {
            float2 from = XZ(p);
            float2 toHome = XZ(s.Home) - from;
            float len2 = math.lengthsq(toHome);
            if (len2 < 0.01f) return Entity.Null;
            Entity best = Entity.Null;
            float bestT = float.MaxValue;
            foreach (var (piece, pos, radius) in Structure(s))
            {
                // Only pieces from 1.5 units below to 3.5 units above p are considered.
                if (pos.y < p.y - 1.5f || pos.y > p.y + 3.5f || Broken.Contains(piece)) continue;
                if (!Ecs.EM.Exists(piece)) continue;
                if (IsDoor(piece) && (Ecs.Has<Dead>(piece) || IsOpenDoor(piece))) continue;
                if (s.DoorFrames.Contains(piece)) continue;
                float2 q = XZ(pos);
                // t is the projection along p to home. With p at (0,0), home at (10,0) and a piece
                // of radius 0.5 at (4,0.5), t is 0.4 and the offset 0.5 is within 1.1, so it is a
                // candidate; the smallest t wins.
                float t = math.dot(q - from, toHome) / len2;
                if (t <= 0.02f || t >= 0.98f || math.length(q - (from + toHome * t)) > radius + 0.6f || t >= bestT) continue;
                bestT = t;
                best = piece;
            }
            return best;
        }

        private static bool IsTreantRaid(Siege s) => s.Faction.Id == "treants";

        private static bool UndeadRaid(Siege s) => s.Faction.Id is "ghosts" or "skeletons" or "dunley";

        // Ghost raiders come with a buff that keeps them from fighting or being hurt; take it off. Undead
        // raids also lose the buff that puts it back, and are checked every tick instead of every second.
        private static void StripGhostBuff(Siege s, List<Entity> alive)
        {
            bool undead = UndeadRaid(s);
            // Non-undead raids are checked at most once a second.
            if (!undead && Now < s.NextGhostStrip) return;
            s.NextGhostStrip = Now + 1f;
            int stripped = 0;
            foreach (Entity e in alive)
            {
                // KeeperStrips counts removals of the buff that restores the ghost buff.
                if (undead) s.KeeperStrips += RemoveBuffs(e, GhostKeeperBuff);
                stripped += RemoveBuffs(e, GhostBuff);
            }
            if (stripped > 0)
            {
                s.GhostStrips += stripped;
                if (!s.ToldGhostStrip)
                {
                    s.ToldGhostStrip = true;
                    Plugin.Dbg($"PVESieges: took the ghost buff off {stripped} raider(s), so they can fight and be hurt.");
                }
            }
            // With DebugLog on, undead raids report every 10 seconds how many raiders carry each
            // buff hash, counting each hash once per unit.
            if (undead && Settings.B("DebugLog") && Now >= s.NextGhostReport)
            {
                s.NextGhostReport = Now + 10f;
                var counts = new Dictionary<int, int>();
                foreach (Entity e in alive)
                {
                    try
                    {
                        if (!Ecs.EM.HasBuffer<BuffBuffer>(e)) continue;
                        DynamicBuffer<BuffBuffer> buffs = Ecs.EM.GetBuffer<BuffBuffer>(e, false);
                        var onThis = new HashSet<int>();
                        for (int k = 0; k < buffs.Length; k++)
                        {
                            int hash = buffs[k].PrefabGuid.GuidHash;
                            if (onThis.Add(hash)) counts[hash] = (counts.TryGetValue(hash, out int n) ? n : 0) + 1;
                        }
                    }
                    catch { }
                }
                Plugin.L.LogInfo($"PVESieges: [ghosts] {alive.Count} alive; buffs on them: {string.Join(", ", counts.OrderByDescending(x => x.Value).Select(x => $"{x.Key} x{x.Value}"))}; ghost buff taken off {s.GhostStrips} time(s) so far, the buff that brings it back {s.KeeperStrips} time(s); other units near the heart with the ghost buff: {s.GhostOthers}.");
            }
        }

        private static void KeepTreantAwake(Entity e)
        {
            try
            {
                // The sleep buff is removed by destroying its buff entity; any failure is
                // swallowed.
                if (HasBuff(e, TreantSleepBuff, out Entity sleep))
                    DestroyUtility.Destroy(Ecs.EM, sleep, DestroyDebugReason.None, null, 0);
            }
            catch { }
        }

        private static void Face(Entity e, float3 at)
        {
            try
            {
                if (!Ecs.Has<Rotation>(e) || !Ecs.Has<Translation>(e)) return;
                float3 dir = at - Ecs.Read<Translation>(e).Value;
                // Flattening y keeps the rotation to a turn about the vertical axis; points closer
                // than 0.1 units horizontally are ignored.
                dir.y = 0f;
                if (math.lengthsq(dir) < 0.01f) return;
                Ecs.Write(e, new Rotation { Value = quaternion.LookRotationSafe(math.normalize(dir), math.up()) });
            }
            catch { }
        }
    }
}
