/*
 * Turns queued spawn jobs into live siege attackers and keeps the spatial caches that steer them.
 * Create instantiates the prefab and hands it to Spawned, which tracks it on its siege, places and
 * configures it, and sets up captain state. PlanWave decides how many of each unit a wave gets,
 * and Regroup teleports attackers that strayed from the fight back to the form-up point. The rest
 * caches castle heart positions and trail footprints, each list rebuilt only when its version
 * counter or timer says it is stale. Pos returns a cached position only for the frame in which
 * CachePositions filled it, and Place updates that cache whenever it moves a raider.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Scripting;
using ProjectM.Shared;
using ProjectM.Gameplay.Systems;
using Stunlock.Core;

namespace CastleSieges
{
    public partial class SiegeDirector
    {
        private void Create(SpawnJob j)
        {
            Siege s = j.S;
            // The count goes down before the early return, so a job whose siege has finished or
            // been removed still releases its slot; Math.Max keeps the count from going below
            // zero.
            s.PendingSpawns = Math.Max(0, s.PendingSpawns - 1);
            if (s.Phase == Phase.Done || !_sieges.Contains(s)) return;

            Entity made;
            try
            {
                ServerGameManager gm = Ecs.Server.GetExistingSystemManaged<ServerScriptMapper>().GetServerGameManager();
                // The entity is created with no owner entity from the unit's prefab GUID; a null
                // or nonexistent result is logged and the job is dropped without a retry.
                made = gm.InstantiateEntityImmediate(Entity.Null, new PrefabGUID(j.Unit.PrefabGuid));
                if (made == Entity.Null || !Ecs.EM.Exists(made))
                {
                    Plugin.L.LogWarning($"PVESieges: could not create {j.Unit.PrefabName}.");
                    return;
                }
                // Exceptions that Spawned throws outside its own try blocks, such as from the
                // captain setup, also land in the catch below.
                Spawned(j, made);
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning($"PVESieges: spawning {j.Unit.PrefabName} failed: {e.Message}");
                return;
            }
        }

        /// <summary>
        /// Walks the pending dumps backwards so RemoveAt(i) never shifts an entry not yet visited.
        /// Each dump fires once, when Now reaches its due time, and is removed whether or not the
        /// unit still exists.
        /// </summary>
        private void StepDumps()
        {
            for (int i = _dumps.Count - 1; i >= 0; i--)
            {
                var (u, name, at) = _dumps[i];
                if (Now < at) continue;
                _dumps.RemoveAt(i);
                try
                {
                    // The message says 3 s because Spawned schedules each dump at Now + 3.
                    if (!Ecs.EM.Exists(u)) { Plugin.Dbg($"PVESieges: [unit check] {name}: gone after 3 s."); continue; }
                    var buffs = new List<string>();
                    if (Ecs.EM.HasBuffer<BuffBuffer>(u))
                        { var b = Ecs.EM.GetBuffer<BuffBuffer>(u, false); for (int k = 0; k < b.Length; k++) buffs.Add(b[k].PrefabGuid.GuidHash.ToString()); }
                    // Missing components fall back to defaults (health reads zero, team -1,
                    // faction 0), so the line still prints for units without them.
                    Health h = Ecs.Has<Health>(u) ? Ecs.Read<Health>(u) : default;
                    int team = Ecs.Has<Team>(u) ? Ecs.Read<Team>(u).Value : -1;
                    Entity aggro = Entity.Null;
                    // The aggro read has its own guard, so a failure there leaves the target as
                    // none instead of dropping the whole line.
                    try { if (Ecs.Has<AggroConsumer>(u)) { var ac = Ecs.Read<AggroConsumer>(u); aggro = ac.AggroTarget.GetEntityOnServer(); } } catch { }
                    Plugin.Dbg($"PVESieges: [unit check] {name}: health {h.Value:F0}/{h.MaxHealth.Value:F0}{(h.IsDead ? " dead" : "")}, team {team}, faction {(Ecs.Has<FactionReference>(u) ? Ecs.Read<FactionReference>(u).FactionGuid._Value.GuidHash : 0)}, aggro target {(aggro == Entity.Null ? "none" : aggro.ToString())}, buffs [{string.Join(", ", buffs)}]");
                }
                catch (Exception e) { Plugin.Dbg($"PVESieges: [unit check] {name}: {e.Message}"); }
            }
        }

        private void Spawned(SpawnJob j, Entity e)
        {
            // _dumped.Add returns false for a GUID already seen, so only the first spawn of each
            // prefab is dumped, and only while DebugLog is on.
            if (Settings.B("DebugLog") && _dumped.Add(j.Unit.PrefabGuid))
                _dumps.Add((e, j.Unit.PrefabName, Now + 3f));

            Siege s = j.S;
            // The unit joins the siege before any setup runs, so it stays tracked even if a setup
            // step below throws.
            s.Tracked.Add(e);
            if (Ecs.Has<Team>(e)) _spawnTeam[e] = Ecs.Read<Team>(e).Value;
            try
            {
                // The five steps share one try, so a throw in any of them skips the remaining
                // steps for this unit.
                KeepAwake(e);
                Place(e, j.Pos);
                SetHome(e, j.HeartPos);
                Sharpen(e);
                SetLevel(e, j.Level);
            }
            catch (Exception ex) { 
                Plugin.L.LogWarning($"PVESieges: placing {j.Unit.PrefabName} failed: {ex.Message}"); }
#pragma warning disable CA1031
            // If the unit carries GhostBuff, that buff entity is destroyed; any failure here is
            // swallowed.
            try { if (HasBuff(e, GhostBuff, out Entity ghost)) DestroyUtility.Destroy(Ecs.EM, ghost); } catch { }
#pragma warning restore CA1031
            // In undead raids, both ghost buffs are additionally stripped through RemoveBuffs.
            if (UndeadRaid(s)) { RemoveBuffs(e, GhostKeeperBuff); RemoveBuffs(e, GhostBuff); }
            // A captain replaces s.Captain. NextAura goes back to zero and the loot flag is
            // cleared, so per-captain state starts fresh for the new unit.
            if (j.Captain)
            {
                NameCaptain(e);
                s.NextAura = 0f;
                s.Captain = e;
                s.CaptainName = UnitName(j.Unit.PrefabName);
                s.ToldCaptainDown = false;       // an earlier captain of this wave being killed must not mute this one's own announcement
                s.LootDropped = false;
            }
        }

        private List<(UnitRow Unit, int Count)> PlanWave(Siege s, List<WaveRow> rows, int total)
        {
            // The sheet wave is clamped to 1..3, so later waves use the wave-3 setting. The
            // percentage becomes a 0..1 share: with total 10 and 35 %, 3.5 rounds away from zero
            // to 4 fodder and 6 tough.
            float fodderShare = Math.Clamp(
                Settings.F($"FodderPercentWave{Math.Clamp(s.SheetWave, 1, 3)}") / 100f, 0f, 1f);

            if (Settings.B("RandomizeWaves"))
            {
                // Random mode pools the sheet's units with this faction's captains, deduplicated
                // by name. Names that resolve to no unit (null Id) are dropped, and only the
                // fodder and tough roles are used.
                var pool = rows.Select(r => r.Unit).Concat(Sheets.Captains.Where(c => c.Faction == s.Faction.Id).Select(c => c.Unit))
                               .Distinct().Select(UnitByName).Where(u => u.Id != null).ToList();
                var fodder = pool.Where(u => u.Role == "fodder").ToList();
                var tough  = pool.Where(u => u.Role == "tough").ToList();
                // With no fodder types every slot goes to tough, and with no tough types every
                // slot goes to fodder. If both lists are empty, Take adds nothing and the plan
                // comes back empty.
                int fodderN = fodder.Count == 0 ? 0
                            : tough.Count == 0 ? total
                            : (int)Math.Round(total * fodderShare, MidpointRounding.AwayFromZero);

                var picks = new Dictionary<string, (UnitRow, int)>();
                void Take(List<UnitRow> from, int budget)
                {
                    if (from.Count == 0 || budget <= 0) return;
                    for (int i = 0; i < budget; i++)
                    {
                        var u = from[_rng.Next(from.Count)];
                        // Slots are drawn uniformly with replacement, and repeat draws of a unit
                        // raise its count under the same Id.
                        picks[u.Id] = picks.TryGetValue(u.Id, out var p) ? (p.Item1, p.Item2 + 1) : (u, 1);
                    }
                }
                Take(fodder, fodderN);
                Take(tough,  total - fodderN);
                return picks.Values.Select(p => (p.Item1, p.Item2)).ToList();
            }

            // Sheet mode keeps the sheet's unit types and uses its counts as weights.
            var planned = new List<(UnitRow, int)>();
            var fodderTypes = PickTypes("fodder");
            var toughTypes  = PickTypes("tough");
            int fodderSlots = fodderTypes.Count == 0 ? 0
                            : toughTypes.Count  == 0 ? total
                            : (int)Math.Round(total * fodderShare, MidpointRounding.AwayFromZero);
            Split(fodderTypes, fodderSlots);
            Split(toughTypes, total - fodderSlots);
            return planned;

            // The sheet rows of this kind, with the counts the sheet gives them.
            List<(UnitRow Unit, int Count)> PickTypes(string role) =>
                rows.Select(r => (Unit: UnitByName(r.Unit), r.Count)).Where(t => t.Unit.Id != null && t.Unit.Role == role).ToList();
            // The slots are shared out in proportion to the sheet's counts, rounding the running total
            // so the shares add up to the slots.
            void Split(List<(UnitRow Unit, int Count)> types, int slots)
            {
                // Rounding the running total means the shares always add up to slots. For counts 3
                // and 1 with 6 slots, the first type gets round(4.5) = 5 and the second gets 6 - 5
                // = 1. A type whose rounded total does not advance gets no entry.
                int sum = types.Sum(t => t.Count), seen = 0, given = 0;
                foreach (var (unit, count) in types)
                {
                    seen += count;
                    int upTo = (int)Math.Round((double)slots * seen / sum, MidpointRounding.AwayFromZero);
                    if (upTo > given) { planned.Add((unit, upTo - given)); given = upTo; }
                }
            }
        }

        private void LogWaveStanding(Siege s)
        {
            // Logs on every call from one second before CollectUntil onward.
            if (Now >= s.CollectUntil - 1f)
                {
                    Plugin.Dbg($"PVESieges: wave {s.Wave}: {s.Tracked.Count(IsAlive)} of {s.Tracked.Count} attackers standing.");
                    return;
                }
        }

        private void Regroup(Siege s)
        {
            // Defenders are the owner's team within 1000 m plus any other players there,
            // deduplicated by user entity. With none found, no attacker is moved.
            var near = TeamNear(s.Owner, s.Home, 1000f);
            foreach (var d in PlayersNear(s.Home, 1000f))
                if (!near.Any(x => x.UserEntity == d.UserEntity)) near.Add(d);
            if (near.Count == 0) return;

            float max = Settings.F("RegroupDistance");
            int regrouped = 0;
            foreach (Entity e in s.Tracked)
            {
                if (!IsAlive(e) || !Ecs.Has<Translation>(e)) continue;
                float3 p = Pos(e);
                // The nearest defender is chosen by full 3D distance.
                var toward = near.OrderBy(d => math.distance(d.Pos, p)).First();
                // Attackers within 150 m of the heart horizontally and no more than 30 m below it
                // are left alone.
                if (math.distance(new float2(p.x, p.z), new float2(s.Home.x, s.Home.z)) <= 150f
                    && p.y > s.Home.y - 30f) continue;
                // Also left alone are attackers on level (within RegroupDistance and 3 m of
                // height) with the nearest defender, the heart or the form-up point, or no farther
                // from the heart than the form-up point is plus 10 m.
                if (OnLevel(p, toward.Pos, max) || OnLevel(p, s.Home, max)
                    || OnLevel(p, s.FormUp, max)
                    || math.distance(new float2(p.x, p.z), new float2(s.Home.x, s.Home.z))
                       <= math.distance(new float2(s.FormUp.x, s.FormUp.z), new float2(s.Home.x, s.Home.z)) + 10f)
                    continue;
                // With a minimum of 0, the point can fall anywhere within GroupRadius of FormUp,
                // at FormUp's height.
                Place(e, RingPoint(s.FormUp, 0, Settings.F("GroupRadius")));
                regrouped++;
            }
            if (regrouped > 0)
                Plugin.Dbg($"PVESieges: wave {s.Wave}: brought {regrouped} stranded attacker(s) back into the fight.");
        }

        private static bool OnLevel(float3 p, float3 q, float far)
            => math.distance(new float2(p.x, p.z), new float2(q.x, q.z)) <= far && math.abs(p.y - q.y) <= 3f;

        private float3 RingPoint(float3 c, float min, float max)
        {
            // Angle and distance are each drawn uniformly. For min 0, max 10, an angle of 0 and a
            // distance of 5, the result is (c.x + 5, c.y, c.z).
            double a = _rng.NextDouble() * Math.PI * 2, d = min + _rng.NextDouble() * (max - min);
            return new float3(c.x + (float)(Math.Cos(a) * d), c.y, c.z + (float)(Math.Sin(a) * d));
        }

        /// <summary>
        /// Position of a raider, served from this frame's snapshot when CachePositions has filled
        /// it; otherwise read straight from ECS.
        /// </summary>
        private static float3 Pos(Entity e)
            => _posFrame == UnityEngine.Time.frameCount && _posCache.TryGetValue(e, out var p)
               ? p : Ecs.Read<Translation>(e).Value;

        /// <summary>
        /// The first call in a new frame clears the snapshot; later calls in the same frame add to
        /// it.
        /// </summary>
        private static void CachePositions(List<Entity> raiders)
        {
            if (_posFrame != UnityEngine.Time.frameCount) { _posCache.Clear(); _posFrame = UnityEngine.Time.frameCount; }
            foreach (Entity e in raiders) _posCache[e] = Ecs.Read<Translation>(e).Value;
        }

        private static void Place(Entity e, float3 pos)
        {
            if (_posCache.ContainsKey(e)) _posCache[e] = pos;   // keep the snapshot honest for anything that moves a raider after this frame's first read
            if (Ecs.Has<Translation>(e))     Ecs.Write(e, new Translation     { Value = pos });
            // Components the entity lacks are skipped, so Place does nothing for an entity with
            // neither translation.
            if (Ecs.Has<LastTranslation>(e)) Ecs.Write(e, new LastTranslation { Value = pos });
        }

        private static void SetHome(Entity e, float3 home)
        {
            // The spawn position and the pre-combat return point both become the heart. Each write
            // has its own guard, so one failing does not stop the other, and PreCombatPosition is
            // written by field name.
            try { if (Ecs.Has<SpawnTransform>(e)) { var st = Ecs.Read<SpawnTransform>(e); st.Position = home; Ecs.Write(e, st); } }
            catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: could not set an attacker's home: {ex.Message}"); }
            try { if (Ecs.Has<AggroConsumer>(e)) Ecs.WriteField<AggroConsumer, float3>(e, "PreCombatPosition", home); }
            catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: could not set an attacker's return point: {ex.Message}"); }
        }

        private void LogMemory()
        {
            // Reports at most once every 60 s, and only while DebugLog is on.
            if (!Settings.B("DebugLog") || Now < _nextMemLog) return;
            _nextMemLog = Now + 60f;
            try
            {
                int raiders = _sieges.Sum(x => x.Tracked.Count);
                int routed = _sieges.Sum(x => x.Walks?.N.Count ?? 0);          // every waypoint node of the current wave's routes
                int perRaider = _still.Count + _stuck.Count + _unitDoor.Count + _nextSteer.Count + _lastNearDefender.Count + _sharpened.Count + _nextPoint.Count + _spawnTeam.Count;
                int trailPoints = _trailsByCastle.Values.Sum(t => t.Count);

                long routeBytes = 0;    // heart coverage maps, across the home and refreshed maps
                foreach (Siege x in _sieges)
                    foreach (PlotMap m in new[] { x.Plot, x.PlotNext })
                        if (m != null) routeBytes += (long)m.NN * ((m.L + 1) * 9 + 7 + m.L);

                // Each store is costed at a fixed guess per item (1300 bytes per terrain block, 40
                // per trail point, 120 per route node, 60 per per-raider entry, 8 KB per siege),
                // so the total is an estimate.
                long total = routeBytes + Terrain.CachedBlocks * 1300L + trailPoints * 40L
                           + routed * 120L + perRaider * 60L + _sieges.Count * 8192L;
                long heap = GC.GetTotalMemory(false);   // every mod's objects on this runtime
                // The process working set is re-read at most every 300 s, and the last value is
                // printed in between; a failed read keeps the old value.
                if (Now - _workingSetAt >= 300f) { _workingSetAt = Now; try { using var me = System.Diagnostics.Process.GetCurrentProcess(); _workingSet = me.WorkingSet64; } catch { } }
                Plugin.Dbg($"PVESieges: memory: mod stores ~{total / 1024} KB (heart scans {routeBytes / 1024} KB, terrain cells {Terrain.CachedBlocks}, trail points {trailPoints} in {_trailsByCastle.Count} castle(s), route nodes {routed}, per-raider entries {perRaider}); {_sieges.Count} siege(s), {raiders} raider(s), {_spawnQueue.Count} queued; .NET heap (all mods) {heap / 1048576} MB; server process {_workingSet / 1048576} MB.");
            }
            catch (Exception e) { Plugin.Dbg($"PVESieges: memory report failed: {e.Message}"); }
        }

        /// <summary>
        /// The footprint file lives under the local application data folder, in a CastleSieges
        /// subfolder.
        /// </summary>
        private static string FootFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CastleSieges", "footprints.txt");

        // Footprints are bucketed into 8 m columns so a nearby-footprint query only touches a few cells.
        private static (int, int) Col(float3 p) => ((int)math.floor(p.x / 8f), (int)math.floor(p.z / 8f));
        /// <summary>
        /// Footprint cells are 2 m by 1.5 m by 2 m, and floor keeps negatives correct: (5, 2, -3)
        /// maps to (2, 1, -2).
        /// </summary>
        private static (int, int, int) FootCell(float3 p) => ((int)math.floor(p.x / 2f), (int)math.floor(p.y / 1.5f), (int)math.floor(p.z / 2f));

        private void WalkedGrid()
        {
            // The grid is rebuilt only when the trail version has changed and at least 5 s have
            // passed, so it can lag the trails by up to five seconds.
            if (_footGridVer == _trailVer || Now - _footGridAt < 5f) return;
            _footGridVer = _trailVer; _footGridAt = Now;
            _footGrid.Clear();
            var seenCells = new HashSet<(int, int, int)>();
            // Trails of all sieges are merged, and a footprint cell shared by several sieges
            // contributes only its first point.
            foreach (Siege x in _sieges)
                foreach (var (p, _) in SiegeTrail(x))
                    if (seenCells.Add(FootCell(p)))
                    {
                        if (!_footGrid.TryGetValue(Col(p), out var cell)) _footGrid[Col(p)] = cell = new List<float3>();
                        cell.Add(p);
                    }
        }

        /// <summary>
        /// Returns the shared _nearFootprints list, which the next call clears, so callers must
        /// finish with it first.
        /// </summary>
        private List<float3> FootprintsNear(float3 p, float r)
        {
            WalkedGrid();
            _nearFootprints.Clear();
            var (cx, cz) = Col(p);
            // Every column in a square around p is gathered, with no distance filter. r = 10 gives
            // rad 2, a 5 by 5 block of 8 m columns, so points beyond r are included.
            int rad = (int)math.ceil(r / 8f);
            for (int x = cx - rad; x <= cx + rad; x++)
                for (int z = cz - rad; z <= cz + rad; z++)
                    if (_footGrid.TryGetValue((x, z), out var cell))
                        _nearFootprints.AddRange(cell);
            return _nearFootprints;
        }

        // Trails are stored per castle heart tile, so the castle a cell belongs to is simply the
        // nearest known heart. null if there is no castle near it.
        private long? CastleKeyOf(float3 p)
        {
            // NearCastle is called for its refresh; its result is not used.
            NearCastle(p);   // keeps the heart list fresh
            var xz = XZ(p);
            // The search starts at 22500, which is 150 squared, so only hearts within 150 m count;
            // on a tie, the later heart wins.
            int best = -1; float bd = 22500f;
            for (int i = 0; i < _heartSpots.Count; i++)
            {
                float d = math.distancesq(_heartSpots[i], xz);
                if (d <= bd) { bd = d; best = i; }
            }
            if (best < 0) return null;
            var h = _heartSpots[best];
            // Rounded x fills the high 32 bits and rounded z the low 32. The uint cast stops a
            // negative z from sign-extending over x, so x = 100 and z = -1 give
            // 0x00000064FFFFFFFF, the same key built in NearCastle.
            return ((long)(int)math.round(h.x) << 32) | (uint)(int)math.round(h.y);
        }

        // Any castle heart within 150 m.
        private bool NearCastle(float3 p)
        {
            if (Now - _heartSpotsAt >= (_heartSpots.Count == 0 ? 2f : 60f))   // an empty list means the world may not be ready yet: ask again in two seconds, not at once
            {
                // A non-empty list is rescanned every 60 s.
                long sw = Prof.Start();
                _heartSpotsAt = Now;
                _heartSpots = Ecs.Query(Ecs.RO<CastleHeart>(), Ecs.RO<Translation>())
                                 .Select(h => XZ(Ecs.Read<Translation>(h).Value)).ToList();
                Prof.Stop("castle scan: castle heart list", sw);
                // When the scan finds no hearts, nothing is loaded or pruned, so stored trails
                // stay in memory.
                if (_heartSpots.Count > 0)
                {
                    var live = new HashSet<long>(_heartSpots.Select(h =>
                        ((long)(int)math.round(h.x) << 32) | (uint)(int)math.round(h.y)));
                    // Load any castle we have never seen before, once per castle.
                    if (Settings.B("Trails"))
                        foreach (long k in live)
                            if (_loadedCastles.Add(k)) LoadCastle(k);

                    // Legacy single-file format migrates once, the first time a heart appears.
                    if (!_legacyChecked) { _legacyChecked = true; LoadLegacy(); }

                    // A castle whose heart is gone is dropped from memory.
                    foreach (var k in _trailsByCastle.Keys.Where(k => !live.Contains(k)).ToList())
                    { _trailsByCastle.Remove(k); _trailVer++; _trailPrune++; _dirtyCastles.Remove(k); _loadedCastles.Remove(k); }
                }
            }
            // The 150 m horizontal check runs against the possibly older list when no rescan was
            // due.
            var px = XZ(p);
            foreach (float2 h in _heartSpots)
                if (math.distancesq(h, px) <= 22500f) return true;

            return false;
        }

        // Distinct trail spots within 160 m of this siege's castle, one per footprint cell,
        // rebuilt at most every five seconds.
        private List<float3> SiegeSpots(Siege s)
        {
            // The cached list is returned for up to five seconds even if the trails change in the
            // meantime.
            if (s.Spots != null && Now - s.SpotsAt < 5f) return s.Spots;
            s.SpotsAt = Now;
            var spots = new List<float3>();
            float2 c = XZ(s.Home);

            var seen = new HashSet<(int, int, int)>();
            foreach (var (p, _) in SiegeTrail(s))
            {
                // 25600 is 160 squared, a horizontal distance from the heart.
                if (math.distancesq(XZ(p), c) > 25600f) continue;
                if (seen.Add(FootCell(p))) spots.Add(p);
            }
            return s.Spots = spots;
        }

        // Every trail point of the castles within 300 m of this siege's heart, with its segment key.
        private List<(float3 P, int Seg)> SiegeTrail(Siege s)
        {
            // When Trails is off, the shared NoTrail list is returned.
            if (!Settings.B("Trails")) return NoTrail;

            // One conversion per siege per change instead of one per query.
            if (s.TrailView != null && s.TrailViewVer == s.TrailVer && s.TrailViewPrune == _trailPrune)
                return s.TrailView;
            // The view depends on this siege's trail version and on the global prune counter, so
            // dropping any castle rebuilds every siege's view.
            s.TrailViewVer = s.TrailVer;
            s.TrailViewPrune = _trailPrune;
            var list = new List<(float3, int)>();
            float2 c = XZ(s.Home);
            foreach (var t in _trailsByCastle.Values)
            {
                // 90000 is 300 squared, measured from each castle's heart to this siege's heart.
                if (math.distancesq(t.Heart, c) > 90000f) continue;
                // Segments are listed in the castle's Order, and keys missing from Segs are
                // skipped.
                foreach (int k in t.Order)
                    if (t.Segs.TryGetValue(k, out var seg))
                        foreach (float3 p in seg)
                            list.Add((p, k));
            }
            return s.TrailView = list;
        }

        // ---- per-castle files ----------------------------------------------------------------

        private static string CastleDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CastleSieges", "castles");

        // The castle key as 16 hex digits.
        private static string CastleFile(long key, string ext)
            => Path.Combine(CastleDir, $"{key:x16}.{ext}");
    }
}
