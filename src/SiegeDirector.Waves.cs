/*
 * Runs each castle siege as a small state machine and feeds it raiders. StepSiege moves a Siege
 * through its phases: Warning and Gap wait on a timer, Spawning waits for queued units, and
 * Fighting watches the captain, the survivors and the timeouts. The siege ends when the heart is
 * gone, the clan is offline, the final wave is cleared or time runs out. SpawnWave works out the
 * defenders, the form-up spot, the head count and each unit's level, then queues one SpawnJob per
 * raider and counts it in PendingSpawns. StepSpawns drains that shared queue a few jobs per frame,
 * and the Spawning case only moves on once nothing is pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using CastleSieges.Import;
using ProjectM;
using ProjectM.Castle;
using ProjectM.CastleBuilding.Destruction;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Shared.Systems;
using Stunlock.Core;

namespace CastleSieges;

public partial class SiegeDirector
{
    // ------------------------------------------------------------------ siege state machine
	    private void StepSiege(Siege s)
	    {
	        // A missing heart entity ends the siege at once, without despawning anything.
	        if (!Ecs.EM.Exists(s.Heart)) { s.Phase = Phase.Done; return; }    // castle gone

	        // The castle's owner and clanmembers are all offline: there's no one to defend,
	        // and no one on hand to win it and earn the spoils. Call it off.
	        if (!TeamConnected(s.Owner))
	        {
	            // Leftover raiders are cleared before the phase goes to Done, so none outlive the
	            // siege.
	            DespawnLeftovers(s);
	            s.Phase = Phase.Done;
	            Plugin.L.LogInfo($"PVESieges: siege by {s.Faction.Id} called off: the castle's owner and clan are all offline.");
	            return;
	        }
	        // The owner and every clanmate who can ever hold the castle are gone (banned/kicked/
	        // left the clan): call off a siege that otherwise can only end in the heart dying.
	        if (s.Phase != Phase.Warning && DefendersFallen(s)) return;

	        switch (s.Phase)
	        {
	            case Phase.Warning:
	            case Phase.Gap:
	                if (Now >= s.PhaseEnds)
	                {
	                    // The phase is set before SpawnWave runs, so SpawnWave can still set Done
	                    // itself when no defenders are home. Any exception it throws ends the
	                    // siege as a loss.
	                    s.Phase = Phase.Spawning;
	                    try { SpawnWave(s); }
	                    catch (Exception ex)
	                    {
	                        Plugin.L.LogError($"PVESieges: spawning failed: {ex}");
	                        End(s, false);
	                    }
	                }
	                break;

		            case Phase.Spawning:
		                // keep collecting until every unit exists and the dust settles
		                LogWaveStanding(s);
		                // While spawns are pending, CollectUntil keeps moving to at least a second
		                // ahead. If the last pending job is seen at Now=10, the wave starts
		                // fighting at Now>=11.
		                if (s.PendingSpawns > 0) { s.CollectUntil = Math.Max(s.CollectUntil, Now + 1f); break; }
		                if (Now >= s.CollectUntil)
		                {
		                    // An empty Tracked list after collecting means nothing spawned, so the
		                    // siege ends as a loss.
		                    if (s.Tracked.Count == 0)
		                    { Plugin.L.LogError($"PVESieges: FAIL wave {s.Wave} of {s.Faction.Id}: no attackers appeared."); End(s, false); return; }
		                    s.Phase = Phase.Fighting;
		                    // This overwrites the NextWaveAt that SpawnWave set, so the
		                    // reinforcement timer counts from the start of the fight.
		                    s.NextWaveAt = Now + Settings.F("WaveSeconds");
		                    s.WaveStartedAt = Now;
		                    s.NextRegroup = Now + 8f;
		                    Plugin.L.LogInfo($"PVESieges: wave {s.Wave}/{s.WaveCount} attacking with {s.Tracked.Count} units.");
		                }
		                break;

	            case Phase.Fighting:
	                // Charmed raiders are released on every fighting step, before anything counts
	                // the living.
	                ReleaseCharmed(s);
	                // The position is stored only while the captain is alive, so CaptainPos keeps
	                // its last living spot for the loot drop.
	                if (s.Captain != Entity.Null && IsAlive(s.Captain) && Ecs.Has<Translation>(s.Captain))   // remember it, so we know where it fell
	                    s.CaptainPos = Ecs.Read<Translation>(s.Captain).Value;
	                // the captain falling ends the push
	                if (s.Captain != Entity.Null && !s.ToldCaptainDown && !IsAlive(s.Captain))
	                {
	                    // ToldCaptainDown and LootDropped each flip once, so the announcement and
	                    // the spoils happen a single time per siege.
	                    s.ToldCaptainDown = true;
	                    Tell(s, $"The Raid Captain ({s.CaptainName}) has fallen!");
	                    if (!s.LootDropped) { s.LootDropped = true; var p = Prof.Start(); DropCaptainLoot(s); Prof.Stop("Raid Captain's spoils", p, "raid upkeep"); }
	                }

	                var alive = s.Tracked.Count(IsAlive);
	                // The final wave with no one alive is the only path that ends the siege as a
	                // win.
	                if (alive == 0 && s.Wave >= s.WaveCount)
	                {
	                    Plugin.L.LogInfo($"PVESieges: wave {s.Wave}/{s.WaveCount} cleared.");
	                    { var p = Prof.Start(); End(s, true); Prof.Stop("raid end", p, "raid upkeep"); }
	                    return;
	                }
	                // An earlier wave advances when it is wiped out or when WaveSeconds runs out.
	                // Survivors stay tracked, so reinforcements join the living.
	                if (s.Wave < s.WaveCount && (alive == 0 || Now >= s.NextWaveAt))
	                {
	                    Tell(s, alive == 0
	                        ? $"Wave {s.Wave} of {s.WaveCount} is broken! The next one is coming..."
	                        : $"Reinforcements! {alive} still stand as wave {s.Wave + 1} arrives.");
	                    Plugin.L.LogInfo($"PVESieges: wave {s.Wave}/{s.WaveCount} {(alive == 0 ? "cleared" : $"still has {alive} standing")}; next wave coming.");
	                    s.Wave++;
	                    s.Phase = Phase.Gap;
	                    // After a wipe there is a 3 s breather. A timer-driven wave comes on the
	                    // next step.
	                    s.PhaseEnds = alive == 0 ? Now + 3f : Now;
	                    break;
	                }
	                // Lost raiders are culled, and every 8 s the rest regroup.
	                CullLost(s);
	                if (Now >= s.NextRegroup) { s.NextRegroup = Now + 8f; Regroup(s); }
	                if (s.Heart != Entity.Null)
	                {
	                    try { CheckPendingDestroys(); }
	                    catch (Exception ex) { Plugin.L.LogError($"PVESieges: removing a broken door failed: {ex.Message}"); }
	                    // When HoldHeart returns true, this step stops here and skips the timeout
	                    // check.
	                    if (HoldHeart(s)) return;
	                }
	                // still fighting while raiders can see a walker
	                if (alive > 0)
	                {
	                    // Contact means any live raider is within ChaseRange of any online player,
	                    // whether or not that player is in the castle's clan.
	                    var defs = OnlinePlayers();
	                    float sight = Settings.F("ChaseRange");
	                    bool contact = s.Tracked.Any(e => IsAlive(e) && Ecs.Has<Translation>(e) &&
	                        defs.Any(d => math.distance(d.Pos, Pos(e)) <= sight));
	                    // Contact pushes the deadline out to at least 60 s from now. A PhaseEnds
	                    // at Now+10 becomes Now+60, while a later PhaseEnds is kept.
	                    if (contact) s.PhaseEnds = Math.Max(s.PhaseEnds, Now + 60f);
	                }
	                // The deadline comes from WaveTimeLimitSeconds in SpawnWave, plus any
	                // extensions from contact. Passing it with raiders alive ends the siege as a
	                // loss.
	                if (alive > 0 && Now >= s.PhaseEnds)
	                {
	                    Plugin.L.LogInfo($"PVESieges: wave {s.Wave} timed out with {alive} attackers left.");
	                    End(s, false);
	                }
	                break;
	        }
	    }

	    private void SpawnWave(Siege s)
	    {
	        // TeamNear gets an unlimited radius, so every clan member counts wherever they stand.
	        // Only wave 1 drops members without a spawnable character.
	        var defenders = TeamNear(s.Owner, s.Home, float.MaxValue);
	        if (s.Wave == 1) defenders = defenders.Where(d => d.Character != Entity.Null && Behavior.Spawnable(d.Character)).ToList();
	        foreach (var d in OnlinePlayers())
	            if (d.Character != Entity.Null && Behavior.Spawnable(d.Character) && !defenders.Any(x => x.UserEntity == d.UserEntity)) defenders.Add(d);
	        // With no defenders at all, the siege is called off and its leftovers despawn.
	        if (defenders.Count == 0)
	        {
	            Plugin.L.LogInfo($"PVESieges: siege of {s.Faction.Id} called off, no defenders home.");
	            DespawnLeftovers(s);
	            s.Phase = Phase.Done;
	            return;
	        }
	        var nearby = PlayersNear(s.Home, Settings.F("RewardRadius"));
	        // With no one inside RewardRadius, nearby becomes the single defender whose offset
	        // from home lies closest to the faction's bearing. This keeps nearby non-empty for the
	        // level checks below.
	        if (nearby.Count == 0) nearby = defenders.OrderBy(d => math.distance(math.float2(d.Pos.x - s.Home.x, d.Pos.z - s.Home.z),
	                        math.float2((float)s.Faction.Bearing.X, (float)s.Faction.Bearing.Z))).Take(1).ToList();

	        // ------------- where they appear -------------
	        // One form-up spot; the raiders appear on the ground spots nearest to it.
	        var p0 = Prof.Start();
	        s.FormUp = FormUpPoint(s);
	        Prof.Stop("wave start: form-up spot", p0, "raid upkeep");
	        var p1 = Prof.Start();
	        // Spawn spots are the ground points within 20 units of the form-up spot on the flat
	        // x/z plane, at most the nearest 12.
	        var spots = Ground(s).Where(v => math.distance(new float2(v.x, v.z), new float2(s.FormUp.x, s.FormUp.z)) < 20f)
	            .OrderBy(v => math.distance(new float2(v.x, v.z), new float2(s.FormUp.x, s.FormUp.z))).Take(12).ToList();
	        Prof.Stop("wave start: spots round the form-up", p1, "raid upkeep");
	        int spotIndex = 0;
            bool allAtOnce = Settings.B("AllAtOnce");   // a mixed screen raid: every type in every wave

	        // Only this faction's sheet rows for the current sheet wave are used. With AllAtOnce,
	        // rows from every wave are used.
	        var waveRows = Sheets.Waves.Where(r => (allAtOnce || r.Wave == s.SheetWave) && r.Faction == s.Faction.Id).ToList();
	        // Dead raiders are forgotten and removed, while survivors of the last wave stay
	        // tracked.
	        foreach (var t in s.Tracked) if (!IsAlive(t)) ForgetRaider(t);
	        s.Tracked.RemoveAll(t => !IsAlive(t));
	        s.NextWaveAt = Now + Settings.F("WaveSeconds");

	        // With 3 players nearby, ExtraRaidersPerDefender 2 and AllAtOnce off, the swarm is
	        // (3-1)*2*1 = 4. AllAtOnce triples it.
	        int swarm = Math.Max(0, nearby.Count - 1) * Settings.I("ExtraRaidersPerDefender") * (allAtOnce ? 3 : 1);   // a few extra for each player nearby beyond the first
	        int waveSize = 0;
	        // This adds up the configured Wave1Size to Wave3Size for the current sheet wave, or
	        // all three with AllAtOnce.
	        for (int w = 1; w <= 3; w++) if (allAtOnce || w == s.SheetWave) waveSize += Settings.I($"Wave{w}Size");
	        // This uses the same captain test as the candidate search below. A row with no faction
	        // matches only factions with PrefabHighLevelCount of 2000 or more.
	        bool captainOnFinal = s.Wave == s.WaveCount && Sheets.Captains.Any(c => (!string.IsNullOrEmpty(c.Faction) ? c.Faction == s.Faction.Id : s.Faction.PrefabHighLevelCount >= 2000) && c.HasIn(s.Wave));
	        // A configured size of zero or less falls back to the sum of the sheet rows' counts.
	        // In that case no seat is set aside for a captain.
	        if (waveSize <= 0) waveSize = waveRows.Sum(r => r.Count);                 // the castle's own file, as written
	        else if (captainOnFinal) waveSize = Math.Max(0, waveSize - 1);           // the Captain counts against the final wave's own size
	        // A siege's own WaveSize overrides the rest and drops the swarm. With WaveSize 10 and
	        // a captain, 9 regular raiders plus the captain spawn.
	        if (s.WaveSize > 0) { waveSize = Math.Max(0, s.WaveSize - (captainOnFinal ? 1 : 0)); swarm = 0; }   // a scaled siege's head count, captain or not

	        var p2 = Prof.Start();
	        List<(UnitRow, int)> line = PlanWave(s, waveRows, waveSize + swarm);
	        Prof.Stop("wave start: line-up", p2, "raid upkeep");
	        float3 toHome = s.Home;
	        // The raiders come at the best level of the players nearby plus the offset,
	        // unless scaling is off or the offset is negative (-1: each unit keeps its own level).
	        int raidLevel = (Settings.B("ScaleToPlayerLevel") && Settings.I("RaiderLevelOffset") >= 0) ? nearby.Max(d => PlayerLevel(d.Character)) + Settings.I("RaiderLevelOffset") : -1;
	        if (raidLevel >= 0) Plugin.Dbg($"PVESieges: raiders come at level {raidLevel}.");
	        // A cap of 0 means no cap, since TypedFor returns early when cap is 0 or less.
	        int cap = Settings.B("NoRaidersAbovePlayer") ? nearby.Max(d => PlayerLevel(d.Character)) : 0;
	        // The swap pool is built from this faction's wave units, its captain units, and every
	        // Vampire, Undead or Demon unit, deduplicated. Ids with no matching unit resolve to a
	        // row with a null Id and are dropped.
	        var factionUnits = Sheets.Waves.Where(w => (!string.IsNullOrEmpty(w.Faction) ? w.Faction == s.Faction.Id : s.Faction.PrefabHighLevelCount >= 2000))
	            .Select(w => w.Unit).Concat(Sheets.Captains.Where(c => (!string.IsNullOrEmpty(c.Faction) ? c.Faction == s.Faction.Id : s.Faction.PrefabHighLevelCount >= 2000)).Select(c => c.Unit)).Concat(Sheets.Units.Where(u => u.Role == "Vampire" || u.Role == "Undead" || u.Role == "Demon").Select(u => u.Id)).Distinct()
	            .Select(id => Sheets.Units.FirstOrDefault(u => u.Id == id)).Where(u => u.Id != null).ToList();
	        int swapped = 0;
	        // Captains are swapped only among the faction's captain units and the units with no
	        // wave members.
	        var captainUnits = Sheets.Captains.Where(c => (!string.IsNullOrEmpty(c.Faction) ? c.Faction == s.Faction.Id : s.Faction.PrefabHighLevelCount >= 2000))
	            .Select(c => Sheets.Units.FirstOrDefault(u => u.Id == c.Unit)).Where(u => u.Id != null).ToList();
	        captainUnits.AddRange(factionUnits.Where(u => u.WaveMembers.Count == 0));
	        int unitsQueued = 0; var lineUpNames = new List<string>();
	        foreach (var (u, head) in line)
	        {
	            // Regular units pass a null pool, so TypedFor falls back to factionUnits.
	            var (prescribed, level) = TypedFor(u, null);
	            // A level of -1 means the unit keeps its own, so the prefab's level is used for
	            // RaidLevel and the log.
	            int unitLevel = level >= 0 ? level : PrefabLevel(prescribed.PrefabGuid);
	            s.RaidLevel = Math.Max(s.RaidLevel, unitLevel);
	            lineUpNames.Add($"{head}x {prescribed.PrefabName.Replace("CHAR_", "")} lvl {unitLevel}");
	            for (int i = 0; i < head; i++)
	            {
	                // Each head gets its own job at the next spot in rotation, and each job raises
	                // PendingSpawns.
	                _spawnQueue.Enqueue(new SpawnJob { S = s, Unit = prescribed, Pos = SpotNear(), HeartPos = toHome, Level = level });
	                s.PendingSpawns++; unitsQueued++;
	            }
	        }
	        string captainWho = null;
	        if (s.Wave == s.WaveCount)   // the final wave: a Raid Captain joins it
	        {
	            try
	            {
	                var candidates = Sheets.Captains.Where(c => (!string.IsNullOrEmpty(c.Faction) ? c.Faction == s.Faction.Id : s.Faction.PrefabHighLevelCount >= 2000) && c.HasIn(s.Wave)).ToList();
	                if (candidates.Count > 0)
	                {
	                    // The captain is chosen at random from the matching rows. A missing unit
	                    // row gives a warning, and any exception lets the wave go on without a
	                    // captain.
	                    var pick = candidates[_rng.Next(candidates.Count)];
	                    var unitRow = Sheets.Units.FirstOrDefault(u => u.Id == pick.Unit);
	                    int captainLevel = raidLevel;
	                    // The captain starts at raidLevel, but TypedFor may swap it within the
	                    // captain pool or lower its level.
	                    if (unitRow.Id != null) { (unitRow, captainLevel) = TypedFor(unitRow, captainUnits); }
	                    if (unitRow.Id == null) Plugin.L.LogWarning($"PVESieges: Raid Captain unit {pick.Unit} not found; the wave comes without one.");
	                    else
	                    {
	                        _spawnQueue.Enqueue(new SpawnJob { S = s, Unit = unitRow, Pos = SpotNear(), HeartPos = toHome, Level = captainLevel, Captain = true });
	                        s.PendingSpawns++; unitsQueued++;
	                        captainWho = "Raid Captain (" + UnitName(unitRow.PrefabName) + ")";
	                        s.RaidLevel = Math.Max(s.RaidLevel, captainLevel >= 0 ? captainLevel : PrefabLevel(unitRow.PrefabGuid));
	                        Plugin.L.LogInfo($"PVESieges: Raid Captain {unitRow.PrefabName} leads the final wave.");
	                    }
	                }
	            }
	            catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: the Raid Captain couldn't join ({ex.Message}); the wave comes without one."); }
	        }
	        if (swapped > 0) Plugin.Dbg($"PVESieges: {swapped} raider type(s) above level {cap} swapped for lower ones.");
	        Plugin.Dbg($"PVESieges: wave {s.Wave} units: {string.Join(", ", lineUpNames)} (strongest defender level {cap}).");
	        s.NextBlockerScan = 0f;
	        Tell(s, s.WaveCount == 1 ? $"{unitsQueued} {s.Faction.Name} march on your castle heart!"
	            : s.Wave == s.WaveCount ? $"Final wave! {unitsQueued} {s.Faction.Name} storm the castle!"
	            : $"Wave {s.Wave} of {s.WaveCount}: {unitsQueued} {s.Faction.Name} attack!");
	        if (captainWho != null) Tell(s, $"The {captainWho} leads them in person!");
	        Plugin.Dbg($"PVESieges: wave {s.Wave}/{s.WaveCount} spawned {unitsQueued} {s.Faction.Id} at ({s.FormUp.x:F0},{s.FormUp.y:F0},{s.FormUp.z:F0}), heart ({s.Home.x:F0},{s.Home.z:F0}).");
	        s.Phase = Phase.Spawning;
	        // After half a second the Spawning phase first checks PendingSpawns. PhaseEnds sets
	        // the deadline that Fighting times out on.
	        s.CollectUntil = Now + 0.5f;
	        s.PhaseEnds = Now + Settings.F("WaveTimeLimitSeconds");

	        // The type and level a raider comes as: at raidLevel (-1: the unit's own). With
	        // NoRaidersAbovePlayer a raider above the strongest defender's level is swapped for the
	        // pool's (else the faction's) strongest unit at or below it, or brought down to it.
	        (UnitRow, int) TypedFor(UnitRow u, List<UnitRow> pool)
	        {
	            // When there is no cap, or the effective level is at or under it, the unit comes
	            // unchanged at raidLevel.
	            if (cap <= 0 || (raidLevel >= 0 ? raidLevel : PrefabLevel(u.PrefabGuid)) <= cap) return (u, raidLevel);
	            // A unit already fixed at raidLevel is never swapped. With raidLevel 45 and cap
	            // 40, nothing is looked up, and the unit comes at level 40.
	            var lower = raidLevel >= 0 ? default : (pool ?? factionUnits).Where(x => PrefabLevel(x.PrefabGuid) <= cap).OrderByDescending(x => PrefabLevel(x.PrefabGuid)).FirstOrDefault();
	            // With raidLevel -1 and a prefab level of 50 under a cap of 40, the pool's highest
	            // unit at level 40 or lower replaces it at its own level. If no such unit exists,
	            // the original unit is forced down to 40.
	            if (lower.Id == null) return (u, cap);
	            swapped++;
	            return (lower, raidLevel);
	        }
	        // The next spawn spot: the ground spots round the form-up in turn, the first that
	        // SpawnGround passes; the form-up itself when none does.
	        float3 SpotNear()
	        {
	            // spotIndex is shared across calls, so raiders rotate through the spots, and each
	            // call tries every spot at most once. SpawnGround may move the spot. With no spots
	            // the loop never runs, so the modulo never divides by zero.
	            for (int n = 0; n < spots.Count; n++)
	            {
	                var at = spots[spotIndex++ % spots.Count];
	                if (SpawnGround(s, ref at)) return at;
	            }
	            return s.FormUp;
	        }
	    }

	    private void StepSpawns()
	    {
	        // StepDumps runs on every call, even when the queue is empty.
	        StepDumps();
	        if (_spawnQueue.Count == 0) return;
	        // At most SpawnsPerFrame jobs are created per call, so a large wave spreads across
	        // several frames.
	        for (int n = 0; n < SpawnsPerFrame && _spawnQueue.Count > 0; n++)
	        {
	            var job = _spawnQueue.Dequeue();
	            if (job.S.Phase == Phase.Done || !_sieges.Contains(job.S))
	            { job.S.PendingSpawns = Math.Max(0, job.S.PendingSpawns - 1); n--; continue; }
	            Create(job);
	        }

	    }
}
