/*
 * Runs the mod's server-side work from a per-frame Tick, with a profiler wrapped around it. Every
 * step is skipped until a once-a-second check finds the server world and sets _ready; that moment
 * also starts the method warm-up. Each frame then does the quick work: warm-up slices, effect
 * clean-up, ghost-buff stripping, spawning, castle scanning, trails, steering and upkeep of one
 * raid. Once a second it handles chat requests, join messages, V Blood kills, the day/night clock
 * and raid starts. The helpers at the end cache connected users, online characters and player
 * hearts for a frame or a few seconds, and FindDefendedCastles combines them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Logging;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Shared;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace CastleSieges
{
    public partial class SiegeDirector
    {
        /// <summary>
        /// False until Ecs.FindServerWorld succeeds; every block in TickInner checks it first.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Time of the next once-a-second block in TickInner; a failure there pushes it 10 seconds
        /// out instead.
        /// </summary>
        private float _nextTick;

        /// <summary>
        /// Count of nightfalls seen by TrackNight, not counting a night already running at the
        /// first clock reading.
        /// </summary>
        private int _night;
        private bool _rawNight;       // the raw clock value (see TrackNight)
        private float _rawSince;      // when the raw value last changed
        private float _nextClockLog;  // occasional line into the log about the game's own day / night clock
        private bool _clockKnown;     // has the first clock reading been taken yet

        private float _nextMarch;

        private static List<RuntimeMethodHandle> _warm; // the mod's own methods, to have ready first (see WarmUp)
        /// <summary>
        /// _warmAt is the index in _warm of the next method to prepare, _warmFailed counts
        /// PrepareMethod throws, and _warmMs sums the time spent across frames.
        /// </summary>
        private static int _warmAt, _warmFailed;
        private static double _warmMs;

        private float _nextUndeadStrip;
        private static List<Defender> _online;
        private static List<(Entity userEntity, User user, Entity character)> _connUsers;
        private static List<(Entity, Entity)> _connected;
        private static List<(Entity heart, Entity owner, Entity ownerClan, float3 pos)> _playerHearts;
        private static bool _setLevelWarned;
        private const int SpawnsPerFrame = 6;

        private float _nextMemLog;
        private static long _workingSet;
        private float _nextFootSave;
        private int _trailPrune;
        private bool _legacyChecked;
        private Task _saving;
        private const int TrailPerCastle = 4000;
        private int _trailVer;
        private float _nextTrail;
        private const int BatFlightBuff = 1205505492;
        private Dictionary<(int, int), (bool, float, bool)> _openCache;
        private float3 _openAt;
        private static HashSet<int> _fenceGuids;
        private const int BarrelGuid = 382870549;
        private const int BarrelFuseGuid = -895976821;
        private const int TreantSleepBuff = -1206507658;
        private const int TreantChannelBuff = 1528844664;
        private const int GhostBuff = -1242403012;
        private const int GhostKeeperBuff = 396339796;
        private const int LevelAuraSelf = -2104035188;
        private static bool _toldAura;
        private float _nextMarchLog;
        private static bool _toldSwing;
        private const float GateApproachRange = 25f;
        private List<(Entity, float3)> _tickGates;
        private const float WallCell = 8f;
        private static bool _toldWalls;
        private List<(float2, float2, float)> _walls;
        private static bool _toldIndexWait;
        private static bool _oldMsgFileGone;
        private static float _nextJoinCheck;
        private static float _nextJoinTell;
        private static ComponentType[] _vfxStrip;
        private static float _kindsClearedAt;
        private const int CharmBuff = 1303169868;
        private const int ImprisonedBuff = 1603329680;

        private static float Now => Time.time;

        /// <summary>
        /// Packs Index into the high 32 bits and Version into the low 32; the uint cast keeps a
        /// negative Version from sign-extending over the Index. Example: Index 5, Version 2 gives 5
        /// &lt;&lt; 32 | 2 = 21474836482.
        /// </summary>
        private static long Key(Entity e) => (long)e.Index << 32 | (uint)e.Version;

        public void Tick()
        {
            // Profiling stays off until the world is found, and SpikeMs is only read while it is
            // on.
            Prof.On = _ready && Settings.B("DebugLog");
            if (Prof.On) Prof.SpikeMs = Settings.F("SpikeMs");
            Prof.FrameBegin();
            // FrameEnd runs even when TickInner throws, but the exception then propagates and
            // MaybeReport is skipped for that frame.
            try { TickInner(); }
            finally { Prof.FrameEnd(Now); }
            Prof.MaybeReport(Now);
        }

        /// <summary>
        /// Collects a handle for every concrete method of every type in the mod's assembly, so
        /// StepWarmUp can compile them a slice at a time.
        /// </summary>
        private static void WarmUp()
        {
            _warm = new List<RuntimeMethodHandle>();
            try
            {
                foreach (var ty in typeof(SiegeDirector).Assembly.GetTypes())
                {
                    // Open generic types and methods, abstract methods and ones with no IL body
                    // are skipped, since they have no single concrete body to prepare.
                    if (ty.ContainsGenericParameters) continue;
                    foreach (var m in ty.GetMethods(BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null) continue;
                        _warm.Add(m.MethodHandle);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning($"PVESieges: warming up skipped: {ex.Message}");
                _warm = null;
            }
        }
        /// <summary>
        /// Prepares methods for about one millisecond per call: cap is the number of Stopwatch
        /// ticks in 1 ms (10,000 at a frequency of 10,000,000). The elapsed time is checked before
        /// each method, so one slow method can overrun the budget.
        /// </summary>
        private static void StepWarmUp()
        {
            if (_warm == null) return;
            long t0 = Stopwatch.GetTimestamp(), cap = Stopwatch.Frequency / 1000;
            while (_warmAt < _warm.Count && Stopwatch.GetTimestamp() - t0 < cap)
            {
                try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(_warm[_warmAt]); }
                catch { _warmFailed++; }
                _warmAt++;
            }
            _warmMs += (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            if (_warmAt >= _warm.Count)
            {
                Plugin.Dbg($"PVESieges: compiled {_warm.Count - _warmFailed} parts of the mod ahead ({_warmFailed} skipped), {_warmMs:F0} ms over the first frames.");
                // Clearing the list ends the warm-up; TickInner only calls this while _warm is
                // non-null.
                _warm = null;
            }
        }

        private void TickInner()
        {
            long mT;
            if (_ready && _warm != null)
            {
                mT = Prof.Start();
                StepWarmUp();
                Prof.Stop("compiling ahead (first minute only)", mT);
            }
            if (_ready && _vfxClean.Count > 0)
            {
                mT = Prof.Start();
                StepVfxKills();
                Prof.Stop("heart effect clean-up", mT);
            }
            // Every 0.1 s, living raiders of undead raids that are spawning or fighting lose the
            // ghost buff. Errors are swallowed per raid so one bad raid does not stop the others.
            if (_ready && Now >= _nextUndeadStrip && _sieges.Count > 0)
            {
                _nextUndeadStrip = Now + 0.1f;
                mT = Prof.Start();
                foreach (var s in _sieges)
                    if (UndeadRaid(s) && (s.Phase == Phase.Fighting || s.Phase == Phase.Spawning))
                        try { StripGhostBuff(s, s.Tracked.Where(IsAlive).ToList()); } catch { }
                Prof.Stop("undead raids: ghost buff off", mT);
            }
            
            if (_ready)
            {
                mT = Prof.Start();
                // Each step has its own try, so a failing step is logged and the later steps in
                // the frame still run.
                try { StepSpawns(); }
                catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: spawn queue: {ex.Message}"); }
                Prof.Stop("spawning raiders", mT);
            }

            if (_ready && Settings.B("Enabled"))
            {
                mT = Prof.Start();
                // The piece index gets a per-frame time budget from CastleScanMsPerFrame and is
                // told whether any raid is running.
                PieceIndex.Step(Now, _sieges.Count > 0, Settings.F("CastleScanMsPerFrame"));
                Prof.Stop("castle scan: piece index (spread over frames)", mT);
                mT = Prof.Start();
                try { ApplyLoadedWalks(); } catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: loading saved walks: {ex.Message}"); }
                Prof.Stop("castle scan: loading saved walks", mT);
                mT = Prof.Start();
                try { StepPlotMaps(); } catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: plot map: {ex.Message}"); }
                Prof.Stop("castle scan: plot walking map (spread over frames)", mT);
            }

            if (_ready && Settings.B("Enabled"))
            {
                mT = Prof.Start();
                try { RecordTrails(); } catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: trails: {ex.Message}"); }
                Prof.Stop("recording trails", mT);
            }

            if (_ready && Now >= _nextMarch)
            {
                // The allies scan and steering run at most every 0.03 s.
                _nextMarch = Now + 0.03f;
                try
                {
                    mT = Prof.Start();
                    ScanAlliesAll();
                    Prof.Stop("creatures and servants near raids", mT);
                    // A spawning raid whose spawn queue is empty and whose CollectUntil has passed
                    // is advanced here at march rate instead of waiting for its once-a-second
                    // upkeep.
                    foreach (var s in _sieges)
                        if (s.Phase == Phase.Spawning && s.PendingSpawns == 0 && Now >= s.CollectUntil)
                            StepSiege(s);
                    // At most one raid is steered per check, and it then waits 0.33 s, so due
                    // raids take turns. Example: with three raids due at once, checks 0.03 s apart
                    // steer raids 1, 2 and 3 in that order.
                    int marched = 0;
                    foreach (var s in _sieges)
                    {
                        if (s.Phase != Phase.Fighting || Now < s.NextMarch) continue;
                        // one raid steered per frame, in turn
                        if (marched >= 1) break;
                        s.NextMarch = Now + 0.33f;
                        mT = Prof.Start();
                        March(s);
                        Prof.Stop("steering raiders", mT);
                        ++marched;
                    }
                }
                catch (Exception ex) { Plugin.L.LogError($"PVESieges: march failed: {ex.Message}"); _nextMarch = Now + 5f; }
            }

            if (_ready && Settings.B("Enabled"))
            {
                // Upkeep runs at most once a second per raid and for only one raid per frame. A
                // finished raid is forgotten, its heart is guarded for 30 s with the state saved
                // before the raid, and it is removed from the list before the loop breaks, so the
                // index shift is harmless.
                for (int k = 0; k < _sieges.Count; k++)
                {
                    var s = _sieges[k];
                    if (Now < s.NextUpkeep) continue;
                    s.NextUpkeep = Now + 1f;
                    mT = Prof.Start();
                    try { StepSiege(s); }
                    catch (Exception ex) { Plugin.L.LogError($"PVESieges: raid upkeep failed: {ex.Message}"); }
                    Prof.Stop("raid upkeep (waves, doors, heart)", mT);
                    if (s.Phase != Phase.Done) break; // the next raid's turn is up next frame
                    Forget(s);
                    _guardHearts[s.Heart] = (s.HeartEventBefore, Now + 30f);
                    _sieges.RemoveAt(k);
                    break;
                }
            }

            // Everything below runs at most once a second.
            if (Now < _nextTick) return;
            _nextTick = Now + 1f;

            try
            {
                // Until the world is found, the search is retried each second; success also sets
                // Instance, queues the warm-up and removes the old message file.
                if (!_ready)
                {
                    if (!Ecs.FindServerWorld()) return;
                    _ready = true;
                    Instance = this;
                    Plugin.L.LogInfo("PVESieges: server world found, siege director running.");
                    WarmUp();
                    ForgetOldMsgFile();
                }
                // With Enabled off, only the world search above runs in this block.
                if (!Settings.B("Enabled")) return;
                if (Now >= _nextFootSave)
                {
                    _nextFootSave = Now + 60f; // set before the call: a faulting write must not be retried every frame
                    SaveStores();
                }
                LogMemory();
                mT = Prof.Start();
                HandleSiegeRequests();
                HandleStopRequests();
                HandleMessageRequests();
                HandleOptRequests();
                Prof.Stop("chat commands", mT);
                mT = Prof.Start();
                try { WelcomeJoiners(); }
                catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: join message: {ex.Message}"); }
                Prof.Stop("join message", mT);
                mT = Prof.Start();
                HandleVBloodKills();
                Prof.Stop("V Blood kills", mT);
                mT = Prof.Start();
                // TrackNight feeds the night and day timestamps that MaybeStartSieges runs right
                // after.
                TrackNight();
                Prof.Stop("day and night", mT);
                mT = Prof.Start();
                MaybeStartSieges();
                Prof.Stop("raid start checks", mT);
                GuardHearts();
            }
            catch (Exception ex)
            {
                // The full exception, with its stack, is logged, and the once-a-second block then
                // backs off for 10 seconds.
                Plugin.L.LogError($"PVESieges: tick failed: {ex}");
                _nextTick = Now + 10f;
            }
        }

        /// <summary>
        /// Debounces the game clock: a raw night or day value must stay unchanged for 15 s before
        /// it counts. Example: night is first read at 100 s, so nothing happens before 115 s. The
        /// first stable reading only sets _wasNight, so a server that starts at night does not
        /// count a nightfall.
        /// </summary>
        private void TrackNight()
        {
            var cycles = Ecs.Query(Ecs.RO<DayNightCycle>());
            // Without a DayNightCycle entity the clock is not read at all.
            if (cycles.Count == 0) return;
            var cycle = Ecs.Read<DayNightCycle>(cycles[0]);
            TimeOfDay timeOfDay = cycle.TimeOfDay;
            if (Now >= _nextClockLog)
            {
                _nextClockLog = Now + 60f;
                Plugin.Dbg($"PVESieges: clock timeOfDay={timeOfDay} sinceDayStart={cycle.TimeSinceDayStart:F0}s dayStart={cycle.DayTimeStartInSeconds:F0} dayLen={cycle.DayTimeDurationInSeconds:F0} nightLen={cycle.NightTimeDurationInSeconds:F0}");
            }
            bool night = timeOfDay == TimeOfDay.Night;
            if (night != _rawNight)
            {
                _rawNight = night;
                _rawSince = Now;
            }
            // the raw value has to hold for a while before it counts
            if (Now - _rawSince < 15f) return;
            if (!_clockKnown)
            {
                _clockKnown = true;
                _wasNight = night;
                return;
            }
            if (night && !_wasNight)
            {
                _night++;
                _nightStarted = Now;
                _nightRolled = false;
                Plugin.Dbg($"PVESieges: night {_night} has fallen.");
            }
            if (!night && _wasNight)
            {
                _dayStarted = Now;
                _dayRolled = false;
                Plugin.Dbg("PVESieges: the sun rises.");
            }
            _wasNight = night;
        }

        /// <summary>
        /// Rebuilt at most every 2 seconds; a new list replaces the old one, so callers holding the
        /// old list are not affected by a refresh.
        /// </summary>
        private static List<(Entity userEntity, User user, Entity character)> ConnectedUsers()
        {
            if (_connUsers != null && Now - _connUsersAt < 2f) return _connUsers;
            _connUsersAt = Now;
            var users = new List<(Entity userEntity, User user, Entity character)>();
            foreach (var userEntity in Ecs.Query(Ecs.RO<User>()))
            {
                var user = Ecs.Read<User>(userEntity);
                if (user.IsConnected)
                    users.Add((userEntity, user, user.LocalCharacter.GetEntityOnServer()));
            }
            return _connUsers = users;
        }

        /// <summary>
        /// Built at most once per frame on top of the 2-second user cache. A character needs flag 8
        /// from KindOf to count, and when flag 4 is set its Health is read and a dead character is
        /// left out.
        /// </summary>
        private static List<Defender> OnlinePlayers()
        {
            if (_onlineFrame == Time.frameCount && _online != null) return _online;
            _onlineFrame = Time.frameCount;
            var list = _online = new List<Defender>();
            foreach (var (userEntity, user, character) in ConnectedUsers())
            {
                if (character == Entity.Null || !Ecs.EM.Exists(character)) continue;
                byte kind = KindOf(character);
                if ((kind & 8) == 0) continue;
                if ((kind & 4) != 0 && Ecs.Read<Health>(character).IsDead) continue;
                list.Add(new Defender { UserEntity = userEntity, User = user, Character = character, Pos = Ecs.Read<Translation>(character).Value });
            }
            return list;
        }

        /// <summary>
        /// True when the owner itself is connected or any connected user shares the owner's
        /// non-null clan. The clan list of connected users is rebuilt at most once per frame.
        /// </summary>
        private static bool TeamConnected(Entity owner)
        {
            if (owner == Entity.Null || !Ecs.EM.Exists(owner)) return false;
            if (_connectedFrame != Time.frameCount || _connected == null)
            {
                _connectedFrame = Time.frameCount;
                _connected = new List<(Entity, Entity)>();
                foreach (var (userEntity, user, _) in ConnectedUsers())
                    _connected.Add((userEntity, user.ClanEntity.GetEntityOnServer()));
            }
            var clan = Ecs.Read<User>(owner).ClanEntity.GetEntityOnServer();
            foreach (var (userEntity, userClan) in _connected)
                if (userEntity == owner || (clan != Entity.Null && userClan == clan)) return true;
            return false;
        }

        /// <summary>
        /// Returns the user's clan entity when there is one. Otherwise, or on any exception, it
        /// returns the user itself, so clanless players are keyed on their own.
        /// </summary>
        private static Entity TeamKey(Entity user)
        {
            try
            {
                if (user != Entity.Null && Ecs.EM.Exists(user))
                {
                    var clan = Ecs.Read<User>(user).ClanEntity.GetEntityOnServer();
                    if (clan != Entity.Null) return clan;
                }
            }
            catch { }
            return user;
        }

        /// <summary>
        /// A clanless owner only matches itself; otherwise clan entities must be equal and
        /// non-null.
        /// </summary>
        private static bool SameTeam(Entity owner, Defender d)
        {
            if (d.UserEntity == owner) return true;
            if (owner == Entity.Null || !Ecs.EM.Exists(owner)) return false;
            var clan = Ecs.Read<User>(owner).ClanEntity.GetEntityOnServer();
            return clan != Entity.Null && d.User.ClanEntity.GetEntityOnServer() == clan;
        }

        private static List<Defender> PlayersNear(float3 home, float radius) =>
            OnlinePlayers().Where(d => math.distance(d.Pos, home) <= radius).ToList();

        private static List<Defender> TeamNear(Entity owner, float3 home, float radius) =>
            OnlinePlayers().Where(d => SameTeam(owner, d) && math.distance(d.Pos, home) <= radius).ToList();

        /// <summary>
        /// Cached for 10 seconds. Hearts whose owner is null, gone or lacks a User component are
        /// left out.
        /// </summary>
        private static List<(Entity heart, Entity owner, Entity ownerClan, float3 pos)> PlayerHearts()
        {
            if (_playerHearts != null && Now - _playerHeartsAt < 10f) return _playerHearts;
            _playerHeartsAt = Now;
            var hearts = new List<(Entity heart, Entity owner, Entity ownerClan, float3 pos)>();
            foreach (var heart in Ecs.Query(Ecs.RO<CastleHeart>(), Ecs.RO<UserOwner>(), Ecs.RO<Translation>()))
            {
                var owner = Ecs.Read<UserOwner>(heart).Owner.GetEntityOnServer();
                if (owner == Entity.Null) continue;
                if (!Ecs.EM.Exists(owner) || !Ecs.Has<User>(owner)) continue;
                hearts.Add((heart, owner, Ecs.Read<User>(owner).ClanEntity.GetEntityOnServer(), Ecs.Read<Translation>(heart).Value));
            }
            return _playerHearts = hearts;
        }

        /// <summary>
        /// A castle counts when at least one online player is within 300 units of its heart and on
        /// the owner's team, and is either within CastleRadius (only when HomeTerritoryOnly is off)
        /// or inside the heart's territory. Example: with CastleRadius 50, a clanmate 40 away but
        /// outside the territory counts only when HomeTerritoryOnly is off.
        /// </summary>
        private static List<Castle> FindDefendedCastles()
        {
            long mT = Prof.Start();
            try
            {
                float castleRadius = Settings.F("CastleRadius");
                bool nearCounts = !Settings.B("HomeTerritoryOnly");
                var castles = new List<Castle>();
                var players = OnlinePlayers();
                if (players.Count == 0) return castles;
                // Clans are read once and are index-aligned with players for the inner loop.
                var clans = players.Select(d => d.User.ClanEntity.GetEntityOnServer()).ToList();
                foreach (var (heart, owner, ownerClan, pos) in PlayerHearts())
                {
                    List<Defender> defenders = null;
                    for (int i = 0; i < players.Count; i++)
                    {
                        var d = players[i];
                        float dist = math.distance(d.Pos, pos);
                        if (dist >= 300f) continue;
                        if (d.UserEntity != owner && (ownerClan == Entity.Null || clans[i] != ownerClan)) continue;
                        if ((nearCounts && dist <= castleRadius) || InTerritoryOf(heart, d.Pos))
                            (defenders ??= new List<Defender>()).Add(d);
                    }
                    // The heart list can be up to 10 s old, so each heart is checked to still
                    // exist before its level is read.
                    if (defenders != null && Ecs.EM.Exists(heart))
                        castles.Add(new Castle { Heart = heart, Owner = owner, Pos = pos, Level = Ecs.Read<CastleHeart>(heart).Level, Defenders = defenders });
                }
                return castles;
            }
            finally
            {
                // The time is reported under the raid start checks heading.
                Prof.Stop("castle scan: who's home", mT, "raid start checks");
            }
        }

        /// <summary>
        /// Set when the server world is first found.
        /// </summary>
        public static SiegeDirector Instance;
        private static bool _toldSpeed;

        private static bool _toldAllies;
        private float _nextAllyScan;
    }
}
