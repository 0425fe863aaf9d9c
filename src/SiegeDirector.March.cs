/*
 * Steers each live raider of a siege on every tick. March first builds state shared by all
 * raiders: the live blockers, the walked-way map and heart route, the hunted player and his route,
 * and door votes that pick the main door. It also uses the plot's door memo, which stays on the
 * plot only while its door-state key is unchanged. Each raider then goes through a fixed order of
 * options until one gives an order: the far-raider throttle, bomb duty, fighting a player or ally
 * foe, finishing a recent goal, the plot map, closing on a door, hunting, following the heart
 * route, and finally a stand point by a door or the heart. State that lasts across ticks sits in
 * per-raider dictionaries keyed by Key(e), and WayDoor is the node-index door lookup handed to
 * DoorsAlong.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Scripting;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.Shared;
using ProjectM.Tiles;
using Stunlock.Core;
using ProjectM.Terrain;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace CastleSieges
{
    public partial class SiegeDirector
    {
        void March(Siege s)
        {
            // Profiling of the setup part; it is stopped once doors, routes and the bomb have been
            // worked out.
            long prof = Prof.Start();
            var online = OnlinePlayers();
            float reach = Settings.F("WallReach");
            float aggroRange = Settings.F("RaiderAggroRange");
            float chase = Settings.F("ChaseRange");
            float idleSec = Settings.F("IdleChargeSeconds");
            float heartStandOff = Settings.F("HeartStandOff");

            // Blockers are kept only while their entity exists and its Health is not dead, each
            // paired with its position read once here, so every distance test this tick uses that
            // snapshot.
            var blockers = s.Blockers.Where(e => Ecs.EM.Exists(e) && !Ecs.Read<Health>(e).IsDead)
                .Select(e => (e, p: Ecs.EM.GetComponentData<Translation>(e).Value)).ToList();

            int marching = 0, fighting = 0, standing = 0, steered = 0, huntsStarted = 0;
            int hunting = 0, noWay = 0, walked = 0, closing = 0;
            // Raiders that are gone or dead sit out this tick; s.Tracked itself is not pruned
            // here.
            var tracked = s.Tracked.Where(e => Ecs.EM.Exists(e) && !Ecs.Read<Health>(e).IsDead).ToList();

            CachePositions(tracked);
            CaptainAura(s);
            StripGhostBuff(s, tracked);

            _walls = WallRects(s);

            var walks = WalksFor(s);
            // The heart route is rebuilt every tick from the current walked map and stored on the
            // siege, because the door lookups and Follow calls below read s.HeartRoute.
            s.HeartRoute = HeartWay(walks, s);

            // While a hunt runs and HuntWhenIdle is on, the target is the online player nearest
            // the home in XZ, taken from those whose height is between 500 and 1500 and within 35
            // of the home's height. Example: with the home at y 600, a player at y 640 is passed
            // over.
            var hunted = Now < s.HuntUntil && Settings.B("HuntWhenIdle")
                ? online.Where(d => d.Pos.y > 500f && d.Pos.y < 1500f && d.Pos.y > s.Home.y - 35f && d.Pos.y < s.Home.y + 35f)
                        .OrderBy(d => math.distancesq(XZ(d.Pos), XZ(s.Home))).FirstOrDefault()
                : null;

            // Only the hunted player gets a route of his own.
            var defRoutes = new Dictionary<Entity, Route>();
            // Only the hunted player's route is rebuilt, starting from last tick's route. Every other
            // player's route is dropped when the map is replaced.
            foreach (var d in online)
                if (d == hunted)
                    defRoutes[d.Character] = RouteTo(walks,
                        s.DefRoutes.TryGetValue(d.Character, out var last) ? last : null, d.Pos, 4f);
            s.DefRoutes = defRoutes;
            // Null when nobody is hunted.
            var huntedRoute = hunted != null && defRoutes.TryGetValue(hunted.Character, out var hr) ? hr : null;

            // Rebuilt from scratch each tick; RouteKnown turns true as soon as one raider is on
            // the plot map or within 5 of the heart route.
            s.WayDoors.Clear();
            s.RouteKnown = false;
            var doorVotes = new Dictionary<Entity, int>();

            // This tick's gates are live blockers that have no Dead component and an entity index
            // other than -1.
            var tickGates = blockers
                .Where(b => !Ecs.Has<Dead>(b.e) && b.e.Index != -1)
                .ToList();

            var routeDoorMemo = new Dictionary<int, Entity>();
            Dictionary<int, Entity> plotDoorMemo;
            HashSet<Entity> doorSet;

            // The plot's door memo is kept between ticks only while the door state stays the same.
            var plot0 = s.Plot;
            _tickGates = tickGates;
            if (plot0 != null)
            {
                // The key mixes the plot's door state with the gate count, so a change in either
                // clears both memos. Example: state key 7 with 4 gates gives 7*31+4 = 221.
                long key = DoorStateKey(plot0) * 31L + tickGates.Count;
                if (key != plot0.DoorMemoKey)
                {
                    plot0.DoorMemo.Clear();
                    plot0.DoorMemoAll.Clear();
                    plot0.DoorMemoKey = key;
                }
                plotDoorMemo = plot0.DoorMemo;
                doorSet = plot0.DoorMemoAll;
            }
            else
            {
                // Without a plot the memo lasts one tick, and the doors found go straight into
                // s.WayDoors.
                plotDoorMemo = new Dictionary<int, Entity>();
                doorSet = s.WayDoors;
            }

            foreach (var e in tracked)
            {
                var p = Pos(e);
                // A raider on the plot map votes for the door PlotDoorsFrom finds from its spot;
                // otherwise it votes only when within 5 of the heart route, for the door ahead of
                // its place on the route.
                if (PlotNode(s, s.Plot, p) >= 0)
                {
                    s.RouteKnown = true;
                    var door = PlotDoorsFrom(s, p, doorSet, plotDoorMemo);
                    if (door != Entity.Null) doorVotes[door] = doorVotes.TryGetValue(door, out var n) ? n + 1 : 1;
                }
                else
                {
                    var frac = OnRoute(walks, s.HeartRoute, p, 5f, null);
                    if (frac >= 0)
                    {
                        s.RouteKnown = true;
                        // When the heart route has a plot, WayDoor is passed in as an extra lookup
                        // by node index; otherwise no lookup is passed.
                        var door = DoorsAlong(walks, s.HeartRoute, frac, tickGates, routeDoorMemo, s.WayDoors,
                            s.HeartRoute.Plot != null ? idx => WayDoor(s, idx) : (Func<int, Entity>)null);
                        if (door != Entity.Null) doorVotes[door] = doorVotes.TryGetValue(door, out var n) ? n + 1 : 1;
                    }
                }
            }

            // The main door is the one most raiders are headed for; lacking that, a live door near the raiders.
            UpdateBomb(s, tracked, tickGates);
            // Ties go to the first door met, since LINQ ordering is stable.
            if (doorVotes.Count > 0)
                s.MainDoor = doorVotes.OrderByDescending(kv => kv.Value).First().Key;
            else if (tracked.Count > 0 && (s.MainDoor == Entity.Null || !blockers.Any(b => b.e == s.MainDoor)))
            {
                // With no votes, a main door that still stands is kept. Otherwise each live
                // blocker scores the smaller of its distance to the home and its distance to the
                // raiders' mean plus 0.4 times the mean's distance to the home, and the lowest
                // score wins. Example: home at 0, mean at 30, so the second term is distance+12; a
                // door at 20 scores 20 and a door at 35 scores 17, so the door at 35 wins.
                var mid = tracked.Select(e => Pos(e)).Aggregate(float3.zero, (a, v) => a + v) / tracked.Count;
                var dMid = math.distance(XZ(mid), XZ(s.Home));
                var live = blockers.Where(b => !Ecs.Has<Dead>(b.e) && b.e.Index != -1).ToList();
                s.MainDoor = live.Count == 0 ? Entity.Null
                    : live.OrderBy(b => { var w = XZ(b.p); return Mathf.Min(math.distance(w, XZ(s.Home)), math.distance(w, XZ(mid)) + 0.4f * dMid); }).First().e;
            }
            // Doors found through the plot memo and the plot's own doors join WayDoors, so it
            // holds every door found on a way in this tick.
            if (plot0 != null) s.WayDoors.UnionWith(doorSet);
            if (s.PlotDoors.Count > 0)
            {
                s.WayDoors.UnionWith(s.PlotDoors);
                if (doorVotes.Count == 0)
                    foreach (var g in s.PlotDoors)
                        if (tickGates.Any(b => b.e == g))
                            doorVotes[g] = 1;
            }
            // A main door missing from the live blockers is dropped, so no raider is sent to a
            // dead door.
            if (s.MainDoor != Entity.Null && !blockers.Any(b => b.e == s.MainDoor)) s.MainDoor = Entity.Null;

            // Has a value only when there is a main door; the hunt turns toward the door only in
            // that case.
            var mainDoorPos = s.MainDoor != Entity.Null ? (float3?)PiecePos(s.MainDoor) : null;
            Prof.Stop("steering setup (doors, routes, bomb)", prof, "steering raiders");

            _stepDoor.Clear();
            foreach (var e in tracked)
            {
                var p = Pos(e);
                var key = Key(e);
                if (IsTreantRaid(s)) KeepTreantAwake(e);
                Defender near = null; float nd = float.MaxValue;
                // Nearest online player by 3D distance, height included; with nobody online dNear
                // is float.MaxValue, so every player-range test below fails.
                foreach (var d in online) { var dd = math.distancesq(d.Pos, p); if (dd < nd) { nd = dd; near = d; } }
                var dNear = near != null ? math.distance(near.Pos, p) : float.MaxValue;

                // Raiders far from every player and out of any fight are steered only every 0.3 s.
                var far = dNear > 40f && !_engaged.Contains(key) && !_allyFoe.ContainsKey(key)
                          && (s.Bomb == null || (e != s.Bomb.Sapper && math.distance(XZ(p), XZ(s.Bomb.DoorPos)) > Settings.F("BombStandBack") + 6f));

                // A far raider whose next steer time has not come yet counts as marching and keeps
                // its last orders; otherwise its next steer is set 0.3 s ahead. A raider that is
                // not far loses its entry, so it is steered every tick.
                if (far) { if (_nextSteer.TryGetValue(key, out var nd2) && Now < nd2) { marching++; continue; } _nextSteer[key] = Now + 0.3f; }
                else _nextSteer.Remove(key);

                // Stuck detector
                if (!_stuck.TryGetValue(key, out var st) || math.distance(st.last, p) > 1.5f) { _stuck[key] = (p, Now); st = _stuck[key]; }
                // The stuck record moves to the current spot whenever the raider has gone more
                // than 1.5 from it, so wedged means it stayed within 1.5 of one spot for
                // IdleChargeSeconds. Example: with 8 s, a raider shuffling 1 m for 8 s is wedged.
                var wedged = Now - st.t >= idleSec;

                // About to set a bomb: that is the whole order.
                if (s.Bomb != null && e == s.Bomb.Sapper && !s.Bomb.Planted && BombDuty(s, e, p, key, online, ref standing)) continue;

                // Engagement carries over only while the nearest player stays within ChaseRange.
                var engaged = _engaged.Contains(key) && dNear <= chase;
                // Same floor means within 2.5 in height.
                var sameFloor = near != null && math.abs(near.Pos.y - p.y) <= 2.5f;
                var sightProf = Prof.Start();
                var aggroTarget = false;
                // Any exception while reading the aggro target leaves aggroTarget false.
                if (near != null && dNear <= chase)
                    try { aggroTarget = Ecs.Has<AggroConsumer>(e) && Ecs.Read<AggroConsumer>(e).AggroTarget.GetEntityOnServer() == near.Character; } catch { }
                // A player counts as sighted if the raider's aggro already points at him, or if he
                // is on the same floor and within aggro range (or the raider was engaged) and is
                // either within 3 or has no blocker or wall in the straight line; GoodFight has
                // the last word in both cases.
                var sighted = (aggroTarget
                            || (sameFloor && (dNear <= aggroRange || engaged) && (dNear <= 3f || (BlockerOn(p, near.Pos, blockers) == Entity.Null && !WallBetween(p, near.Pos, _walls)))))
                              && GoodFight(e, key, near.Character, dNear, wedged, st.t, idleSec);
                Prof.Stop("steering: players in sight", sightProf, "steering raiders");
                if (sighted)
                {
                    // When fighting, the raider's home and fight anchor move to where it stands,
                    // it is leashed to ChaseRange, and it is pointed at the player.
                    _engaged.Add(key); SetHome(e, p); Leash(e, chase);
                    AnchorFight(e, p); Hurry(e); PointAt(e, near.Character); fighting++;
                    continue;
                }

                // Servants and creatures in sight are fought too.
                var allyProf = Prof.Start();
                var ally = AllyFoe(s, key, p, aggroRange, chase, blockers);
                Prof.Stop("steering: servants and creatures in sight", allyProf, "steering raiders");
                // An ally foe that GoodFight turns down is removed from _allyFoe, so the raider
                // goes on to marching.
                if (ally != Entity.Null && !GoodFight(e, key, ally, math.distance(Ecs.Read<Translation>(ally).Value, p), wedged, st.t, idleSec))
                { _allyFoe.Remove(key); ally = Entity.Null; }
                if (ally != Entity.Null)
                {
                    SetHome(e, p); Leash(e, chase); AnchorFight(e, p); Hurry(e); PointAt(e, ally); fighting++;
                    continue;
                }
                // Reaching here means no fight this tick, so engagement ends and the far-raider
                // throttle can apply again from the next tick.
                _engaged.Remove(key);

                // Bomb duty is checked again, now for any raider; the earlier check covered only
                // the sapper before the bomb is planted.
                if (BombDuty(s, e, p, key, online, ref standing)) continue;

                // A raider still walking to a goal set in the last 1.5 s keeps going.
                if (_goal.TryGetValue(key, out var onway) && Now - onway.t < 1.5f && math.distance(XZ(p), XZ(onway.goal)) > 4f)
                { marching++; continue; }

                // The plot map is tried only outside a hunt and beyond HeartStandOff plus 3 from
                // the heart centre; PlotStep 1 means moving, 2 means standing, and any other value
                // falls through.
                if (Now >= s.HuntUntil && math.distance(XZ(p), XZ(HeartCenter(s.Heart, s.Home))) > heartStandOff + 3f)
                {
                    var plotProf = Prof.Start();
                    var plotStep = PlotStep(s, e, p, key, wedged, online, reach, tickGates);
                    Prof.Stop("steering: plot walking map", plotProf, "steering raiders");
                    if (plotStep == 1) { marching++; continue; }
                    if (plotStep == 2) { standing++; continue; }
                }

                var gateProf = Prof.Start();
                // atDoor tells a raider standing at its door apart from one still closing in.
                var closingIn = GateApproach(s, e, p, key, blockers, online, reach, out var atDoor);
                Prof.Stop("steering: closing on a door", gateProf, "steering raiders");
                if (closingIn)
                {
                    if (atDoor) standing++;
                    else closing++;
                    continue;
                }

                // A stuck raider starts a 30 s hunt for a player.
                if (wedged && Now >= s.HuntUntil && Settings.B("HuntWhenIdle"))
                {
                    // The hunted player was picked at the top of this tick, so raiders start following a
                    // newly begun hunt only from the next tick.
                    s.HuntUntil = Now + 30f;
                    huntsStarted++;
                    // Every tracked raider's stuck record is cleared, so none counts as wedged
                    // again until it has stood still for another IdleChargeSeconds.
                    foreach (var t in s.Tracked) _stuck.Remove(Key(t));
                }

                // Following the hunted player's route comes first; a null result means the raider
                // is off that route, and the direct chase runs only if it is also off the heart
                // route. Any other result falls through to the heart route.
                if (Now < s.HuntUntil && hunted != null)
                {
                    var lead = Follow(e, p, key, walks, huntedRoute, blockers, online, 5f, false);
                    if (lead == Lead.AtDoor) { standing++; walked++; continue; }
                    if (lead == Lead.Moving) { hunting++; walked++; continue; }
                    if (lead == null && OnRoute(walks, s.HeartRoute, p, 5f, null) < 0)
                    {
                        var chaseTo = hunted.Pos;
                        if (mainDoorPos is float3 doorSpot)
                        {
                            // The turn toward the door happens when the raider is farther from the
                            // home than the main door and the player is within the door's distance
                            // plus 2. Example: door 20 from home, raider at 30, player at 15: the
                            // raider heads for a point 2 outside the door, or stands if it is
                            // already within WallReach of it.
                            var dr = math.distance(XZ(doorSpot), XZ(s.Home));
                            if (math.distance(XZ(p), XZ(s.Home)) > dr
                                && math.distance(XZ(hunted.Pos), XZ(s.Home)) < dr + 2f)
                            {
                                // The player is inside the main door: go for the door first.
                                _unitDoor[key] = s.MainDoor;
                                if (math.distance(XZ(p), XZ(doorSpot)) <= reach)
                                {
                                    SetHome(e, p); standing++;
                                    continue;
                                }
                                // The tiny x offset keeps normalize from getting a zero vector
                                // when the raider stands exactly on the door spot.
                                var outward = math.normalize(XZ(p) - XZ(doorSpot) + new float2(1e-3f, 0f));
                                chaseTo = new float3(doorSpot.x + outward.x * 2f, doorSpot.y, doorSpot.z + outward.y * 2f);
                            }
                        }
                        var chaseStep = StepToward(s, e, p, chaseTo, key, blockers, online);
                        // When StepToward finds no way, ThroughOpening is tried, and if it
                        // succeeds the raider counts as moving.
                        if (chaseStep == Step.NoWay && ThroughOpening(s, e, p, online)) chaseStep = Step.Moving;
                        if (chaseStep == Step.AtDoor) { standing++; continue; }
                        if (chaseStep == Step.Moving) { hunting++; continue; }
                        // With no way on, the raider's home is pinned where it stands.
                        SetHome(e, p); noWay++;
                        continue;
                    }
                }

                // Measured to s.Home, whereas the plot-map test used HeartCenter.
                var dHeart = math.distance(XZ(p), XZ(s.Home));
                if (dHeart > heartStandOff + 3f)
                {
                    var followProf = Prof.Start();
                    // The heart route is followed with a tolerance of 30, against 5 for the hunt,
                    // and gets the far flag.
                    var follow = Follow(e, p, key, walks, s.HeartRoute, blockers, online, 30f, far);
                    Prof.Stop("steering: following the walked way", followProf, "steering raiders");
                    if (follow == Lead.AtDoor) { standing++; walked++; _stuck.Remove(key); continue; }
                    if (follow == Lead.Moving) { marching++; walked++; continue; }
                }

                // Off the walked way and away from the heart: the main door if it lies ahead, else the nearest one.
                var doorsInward = blockers.Where(b => math.distance(XZ(b.p), XZ(s.Home)) < dHeart).ToList();
                (Entity e, float3 p)? entry = doorsInward.Count != 0 && dHeart > heartStandOff + 3f
                    ? (doorsInward.Any(b => b.e == s.MainDoor)
                        ? doorsInward.First(b => b.e == s.MainDoor)
                        : doorsInward.OrderBy(b => math.distancesq(XZ(b.p), XZ(p))).First())
                    : null;
                // The door is the main door if it lies nearer the home than the raider, else the
                // nearest such door; there is none within HeartStandOff plus 3 of the home, or
                // when no door is nearer the home than the raider.
                if (entry.HasValue) _unitDoor[key] = entry.Value.e;
                else _unitDoor.Remove(key);

                float3 stand;
                float gateStop;
                if (entry.HasValue)
                {
                    var door = entry.Value.p;
                    var away = new float3(p.x - door.x, 0f, p.z - door.z);
                    // The stand point is 2 out from the door toward the raider; if the raider is
                    // on the door, the home-to-door direction is used, and +x if that is zero too.
                    away = math.lengthsq(away) < 0.01f ? new float3(door.x - s.Home.x, 0f, door.z - s.Home.z) : away;
                    away = math.lengthsq(away) < 0.01f ? new float3(1, 0, 0) : math.normalize(away);
                    stand = door + away * 2f;
                    gateStop = reach * 0.8f;
                    if (math.distance(XZ(p), XZ(door)) <= reach)
                    {
                        SetHome(e, p); standing++; _stuck.Remove(key);
                        continue;
                    }
                }
                else
                {
                    var mid = HeartCenter(s.Heart, s.Home);
                    var dir = new float3(p.x - mid.x, 0f, p.z - mid.z);
                    dir = math.lengthsq(dir) < 0.01f ? new float3(1, 0, 0) : math.normalize(dir);
                    // The stand point lies on a ring of radius HeartStandOff around the heart
                    // centre, in line with the raider. Example: standoff 4 with the raider 10 east
                    // of the centre puts the stand point 4 east.
                    stand = new float3(mid.x + dir.x * heartStandOff, mid.y, mid.z + dir.z * heartStandOff);
                    // Near the heart (within HeartStandOff plus 3 in XZ and 2.5 in height)
                    // gateStop is unbounded, so the raider stops where it is; otherwise it must
                    // get within 1 of the stand point.
                    gateStop = math.distance(XZ(p), XZ(mid)) <= heartStandOff + 3f && math.abs(p.y - mid.y) <= 2.5f ? float.MaxValue : 1f;
                }
                if (math.distance(XZ(p), XZ(stand)) <= gateStop)
                {
                    SetHome(e, p); steered++; _stuck.Remove(key);
                    // Only raiders at the heart swing; raiders at a door just stand.
                    if (!entry.HasValue) HeartSwing(s, e, key);
                    continue;
                }
                var stepProf = Prof.Start();
                var step = StepToward(s, e, p, stand, key, blockers, online);
                Prof.Stop("steering: stepping toward a door or the heart", stepProf, "steering raiders");
                if (step == Step.NoWay && ThroughOpening(s, e, p, online)) step = Step.Moving;
                if (step == Step.AtDoor) standing++;
                else if (step == Step.Moving) marching++;
                else
                {
                    SetHome(e, p); noWay++;
                }
            }

            // The summary is logged at most every 10 s and shows only this tick's counts.
            if (Now >= _nextMarchLog)
            {
                _nextMarchLog = Now + 10f;
                Plugin.Dbg($"PVESieges: march: {marching} marching, {hunting} hunting, {fighting} fighting, {closing} closing on a door, "
                    + $"{standing} at a door, {steered} at the heart, {noWay} with no known way on, "
                    + $"{huntsStarted} started a hunt; {walked} on a walked way "
                    + $"({walks.N.Count} walked spots), {s.WayDoors.Count} door(s) on the way in.");
            }
        }

        // The door ahead of the heart route's last node when that node lies on the plot map: the first
        // standing door on the way down the map from it, sharing the plot's door memo.
        Entity WayDoor(Siege s, int index)
        {
            var plot = s.Plot;
            if (plot == null || s.HeartRoute == null) return Entity.Null;
            // index is a node of the heart route's graph; the search from that node shares the
            // plot's memo with the door votes in March.
            return PlotDoorsFrom(s, s.HeartRoute.G.N[index], plot.DoorMemoAll, plot.DoorMemo);
        }
    }
}
