/*
 * Handles the chat requests and join events that are queued elsewhere, and checks two of the ways
 * a running siege can be lost. Each queue (JoinHook.Joined, MsgRequests, SiegeRequests) is locked
 * only while an entry is taken off it, and the chat replies and game changes happen after the lock
 * is released. New players move through _joining and end up in _toldJoin, so each one gets at most
 * one welcome per session. The !siege handler starts sieges through StartSiege, which adds to
 * _sieges. DefendersFallen and HoldHeart look at a Siege, call End(s, false) when it is lost, and
 * return true only in that case.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using SemanticVersioning;

using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

using Stunlock.Core;
using Stunlock.Network;

using ProjectM;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.CastleBuilding;

namespace CastleSieges;

public partial class SiegeDirector
{
        /// <summary>
        /// Players wait in _joining as (seenAt, since). seenAt is 0 until their character first
        /// appears, and since is when they were queued. The map is checked every 2 seconds. For
        /// example, a player queued at t=90 whose character shows at t=100 gets seenAt=100, and the
        /// welcome goes out on the first check at or after t=108.
        /// </summary>
        void WelcomeJoiners()
    {
        // The lock covers only the draining of the hook's queue. Each drained user starts in the
        // unseen state.
        lock (JoinHook.Joined)
            while (JoinHook.Joined.Count > 0)
            {
                var c = JoinHook.Joined.Dequeue();
                _joining[c] = (0, Now); // announce once they're loaded in
            }
        // If the hook isn't confirmed, connected users are polled every 5 s. If it is hooked but
        // still Unknown, the poll runs once, because Unknown is cleared here.
        if (!JoinHook.Hooked || JoinHook.Unknown)   // stay on the safety net until we know the hook is there
            if (Now >= _nextJoinCheck)
            {
                JoinHook.Unknown = false;          // re-check every 5s
                _nextJoinCheck = Now + 5f;
                // A user is queued only if they have not been told yet and are not already
                // pending.
                var online = new HashSet<Entity>();
                foreach (var (ue, user, _) in ConnectedUsers())
                {
                    online.Add(ue);
                    if (!_toldJoin.Contains(ue) && !_joining.ContainsKey(ue))
                        _joining[ue] = (0, Now);
                }
                // Pruning _toldJoin to online users means a player who logs out and back in is
                // welcomed again.
                _toldJoin.RemoveWhere(e => !online.Contains(e)); // forget people who've logged out
            }
        if (_joining.Count == 0 || Now < _nextJoinTell) return;
        _nextJoinTell = Now + 2f;
        // ToList takes a snapshot, because entries are removed or replaced inside the loop.
        foreach (var e in _joining.Keys.ToList())
        {
            var (seenAt, since) = _joining[e];
            if (!Ecs.EM.Exists(e) || !Ecs.Has<User>(e)) { _joining.Remove(e); continue; }
            var user = Ecs.Read<User>(e);
            // A disconnected user stays pending for up to 30 s after being queued, then is
            // dropped.
            if (!user.IsConnected) { if (Now - since > 30) _joining.Remove(e); continue; } // they left
            var ch = user.LocalCharacter.GetEntityOnServer();
            // A user with no character, for example one sitting in the menu, is kept for up to 900
            // s from being queued.
            if (ch == Entity.Null || !Ecs.EM.Exists(ch)) { if (Now - since > 900) _joining.Remove(e); continue; } // in the menu, not in yet
            if (seenAt <= 0) { _joining[e] = (Now, since); continue; }   // first sight: wait a few seconds for the game to settle
            if (Now - seenAt < 8f) continue;                            //   then tell them
            _joining.Remove(e); _toldJoin.Add(e);   // one go: no retry burst, no repeat for the rest of the session
            // The setting is checked after the user is marked as told. With welcomes turned off,
            // users are still recorded, so they are not checked again.
            if (!Settings.B("WelcomeMessage")) continue;
            var welcome = new FixedString512Bytes(
                $"<color=#c0392b>[Castle Siege]</color> This server has castle raids. Type <color=#f1c40f>!siegehelp</color> for the siege commands.");
            ServerChatUtils.SendSystemMessageToClient(Ecs.EM, user, ref welcome);
        }
    }
        /// <summary>
        /// Each queued !siegemsg request sets a per-player display choice. "on" or "show" shows
        /// messages, and "off" or "hide" hides them. Any other argument, including an empty one,
        /// flips the player's current choice. For example, a bare !siegemsg from someone who sees
        /// messages sets show to false.
        /// </summary>
        void HandleMessageRequests()
    {
        while (true)
        {
            (Entity user, string arg) req;
            // The lock is held just long enough to dequeue, so the chat send below runs outside
            // it.
            lock (MsgRequests) { if (MsgRequests.Count == 0) break; req = MsgRequests.Dequeue(); }
            if (!Ecs.EM.Exists(req.user)) continue;
            var u = Ecs.Read<User>(req.user);
            var want = req.arg.ToLowerInvariant();
            bool show = want == "on" || want == "show" || (want != "off" && want != "hide" && !WantsMessages(u));
            // The choice is keyed by PlatformId, not by the user entity.
            _msgChoice[u.PlatformId] = show;   // in-memory only: back to the config default after a restart
            var reply = new FixedString512Bytes(
                $"<color=#c0392b>[Castle Siege]</color> Raid messages {(show ? "shown" : "hidden")} until the server restarts. Type !siegemsg to {(show ? "hide" : "show")} them.");
            ServerChatUtils.SendSystemMessageToClient(Ecs.EM, u, ref reply);
        }
    }
        /// <summary>
        /// Sends one system chat line to a single user.
        /// </summary>
        void Say(User u, string m) { var s = new FixedString512Bytes(m); ServerChatUtils.SendSystemMessageToClient(Ecs.EM, u, ref s); }
        /// <summary>
        /// Works through queued !siege requests. First it checks the ChatCommand and admin-only
        /// settings. Then it removes an optional wave size and sends the rest to an admin
        /// subcommand (terrain, pieces, vfx, all) or to a siege on the caller's own castle.
        /// </summary>
        void HandleSiegeRequests()
    {
        while (true)
        {
            (Entity user, string arg) req;
            lock (SiegeRequests)
            {
                if (SiegeRequests.Count == 0) break;
                req = SiegeRequests.Dequeue();
            }

            if (!Ecs.EM.Exists(req.user)) continue;
            var u = Ecs.Read<User>(req.user);
            if (!Settings.B("ChatCommand"))
            { Say(u, "The !siege command is turned off on this server."); continue; }
            if (Settings.B("ChatCommandAdminOnly") && !u.IsAdmin)
            { Say(u, "Only admins can call a siege (log in with adminauth first)."); continue; }

            // "!siege 20 [faction]": a wave size first, then what the command used to mean
            int waveSize = 0;
            var words = new List<string>();
            // After "vfx", numbers are kept as words because that subcommand takes a prefab id.
            bool keepNumbers = req.arg.Trim().StartsWith("vfx", StringComparison.OrdinalIgnoreCase);
            // Only the first positive integer becomes the wave size, capped at 200. For example,
            // "250 undead" gives waveSize 200 and leaves "undead". A zero or negative number stays
            // a word.
            foreach (var w in req.arg.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (!keepNumbers && waveSize == 0 && int.TryParse(w, out var n) && n > 0) waveSize = Math.Min(n, 200);
                else words.Add(w);
            // A non-admin who gives a number is refused before any subcommand runs.
            if (waveSize > 0 && !u.IsAdmin) { Say(u, "Only admins can set the number of raiders."); continue; }
            req.arg = string.Join(" ", words);

            // The text splits into at most two parts: a subcommand word and everything after it.
            var parts = req.arg.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);

            // One-off checks for admins, so you can line a castle up between sieges
            if (parts.Length > 0 && parts[0].Equals("terrain", StringComparison.OrdinalIgnoreCase))
            {
                if (!u.IsAdmin) { Say(u, "Only admins can read the terrain."); continue; }
                // The caller is found among online players by their user entity. Without this,
                // there is no position to measure from.
                var me = OnlinePlayers().FirstOrDefault(d => d.UserEntity == req.user);
                if (me == null) { Say(u, "Couldn't find you."); continue; }
                Say(u, Terrain.Dump(me.Pos));
                continue;
            }
            if (parts.Length > 0 && parts[0].Equals("pieces", StringComparison.OrdinalIgnoreCase))
            {
                if (!u.IsAdmin) { Say(u, "Only admins can list pieces."); continue; }
                var me = OnlinePlayers().FirstOrDefault(d => d.UserEntity == req.user);
                if (me == null) { Say(u, "Couldn't find you."); continue; }
                var near = new List<(float Dist, string Line)>();
                // Every piece connected to a heart is checked. Only pieces within 4 m horizontally
                // and 4 m vertically of the caller are kept. Each is listed by prefab hash (0 if
                // it has none), the roles the scan gives it, its Rect size and its distance.
                foreach (var p in Ecs.Query(Ecs.RO<CastleHeartConnection>(), Ecs.RO<Translation>()))
                {
                    var hp = Ecs.Read<Translation>(p).Value;
                    float dist = math.distance(XZ(hp), XZ(me.Pos));
                    if (dist > 4 || math.abs(hp.y - me.Pos.y) > 4) continue;
                    var seenAs = new List<string>();
                    if (Ecs.Has<CastleWall>(p)) seenAs.Add("wall");
                    if (Ecs.Has<Door>(p)) seenAs.Add(IsOpenDoor(p) ? "door (open)" : "door");
                    if (Ecs.Has<CastleWallPillar>(p)) seenAs.Add("pillar");
                    if (Ecs.Has<CastleRailing>(p)) seenAs.Add("railing");
                    if (IsFence(p)) seenAs.Add("fence (counts as a wall)");
                    if (IsEntrance(p)) seenAs.Add("doorway");
                    if (Ecs.Has<Health>(p)) seenAs.Add("breakable");
                    var box = Rect(p);
                    int prefab = Ecs.Has<PrefabGUID>(p) ? Ecs.Read<PrefabGUID>(p).GuidHash : 0;
                    near.Add((dist, $"{prefab}: {(seenAs.Count > 0 ? string.Join(", ", seenAs) : "nothing the scan uses")}; {box.max.x - box.min.x:F1} x {box.max.y - box.min.y:F1} m, {dist:F1} m away"));
                }
                if (near.Count == 0) { Say(u, "No castle pieces within 4 m of you."); continue; }
                // At most the 12 nearest pieces are sent, and each line is also written to the
                // log.
                foreach (var (_, line) in near.OrderBy(x => x.Dist).Take(12))
                {
                    Say(u, line);
                    Plugin.L.LogInfo($"PVESieges: [pieces] {line}");
                }
                continue;
            }
            if (parts.Length > 0 && parts[0].Equals("vfx", StringComparison.OrdinalIgnoreCase))
            {
                if (!u.IsAdmin) { Say(u, "Only admins can preview the effect."); continue; }
                var me = OnlinePlayers().FirstOrDefault(d => d.UserEntity == req.user);
                if (me == null) { Say(u, "Couldn't find you."); continue; }
                // An empty pick leaves vfxId at 0 with the default heart-lost label.
                var pick = parts.Length > 1 ? parts[1].Trim() : "";
                int vfxId = 0;
                string vfxLabel = "the effect played when raiders take a heart";
                if (pick.Length > 0)
                {
                    // A name from VfxNames is tried first, then any non-zero integer. Anything
                    // else lists the known names and aborts.
                    var named = VfxNames.FirstOrDefault(v => v.name.Equals(pick, StringComparison.OrdinalIgnoreCase));
                    if (named.name != null) { vfxId = named.id; vfxLabel = $"{named.name}: {named.desc} ({named.id})"; }
                    else if (int.TryParse(pick, out int custom) && custom != 0) { vfxId = custom; vfxLabel = $"effect {custom}"; }
                    else { Say(u, $"Unknown effect '{pick}'. Try: {string.Join(", ", VfxNames.Select(v => v.name))}, or a prefab id."); continue; }
                }
                // The effect plays at the caller's own defended castle heart if they have one,
                // otherwise at their own position.
                var here = FindDefendedCastles().FirstOrDefault(c => c.Owner == req.user);
                HeartLostVfx(here != null ? HeartCenter(here.Heart, here.Pos) : me.Pos, vfxId, here != null ? here.Heart : me.Character);
                // When no id was picked, the reply quotes the current HeartLostEffect setting.
                Say(u, $"Playing {vfxLabel}. To use it when raiders take a heart, set HeartLostEffect = {(vfxId != 0 ? vfxId : Settings.I("HeartLostEffect"))}.");
                continue;
            }

            // Admin only. Starts a siege on every owned heart that has defenders, is not already
            // besieged and has not opted out, optionally with one faction for all of them.
            if (parts.Length > 0 && parts[0].Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (!u.IsAdmin) { Say(u, "Only admins can call a siege on every castle (log in with adminauth first)."); continue; }
                FactionRow? allFaction = null;
                if (parts.Length > 1)
                {
                    var want = parts[1].Trim().ToLowerInvariant();
                    // A faction matches on an exact Id or on part of its name. A default row with
                    // a null Id means nothing matched.
                    var f = Sheets.Factions.FirstOrDefault(x => x.Id == want || x.Name.ToLowerInvariant().Contains(want));
                    if (f.Id == null) { Say(u, $"Unknown faction '{parts[1]}'. Try: {string.Join(", ", Sheets.Factions.Select(x => x.Id))}."); continue; }
                    allFaction = f;
                }
                int started = 0, already = 0, empty = 0, optout = 0;
                // The defended-castle scan runs once, and every heart is looked up in its result.
                var castles = FindDefendedCastles(); // the costly scan, done once
                foreach (var heart in Ecs.Query(Ecs.RO<CastleHeart>(), Ecs.RO<UserOwner>(), Ecs.RO<Translation>()))
                {
                    var owner = Ecs.Read<UserOwner>(heart).Owner.GetEntityOnServer();
                    // Hearts whose owner is not a live user entity are skipped without being
                    // counted.
                    if (owner == Entity.Null || !Ecs.EM.Exists(owner) || !Ecs.Has<User>(owner)) continue;
                    if (_sieges.Any(s => s.Heart == heart)) { already++; continue; }
                    var target = castles.FirstOrDefault(c => c.Heart == heart);
                    if (target == null) { empty++; continue; }     // no defenders: skip the empty ones, reusing the scan we did
                    if (OptedOut(owner)) { optout++; continue; }   // a clan that has opted out stays out
                    StartSiege(target.Heart, target.Owner, target.Pos, target.Level, target.Defenders.Count, "!siege all", allFaction);
                    // The wave size is set on the last entry in _sieges, which is taken as the
                    // siege just started.
                    if (waveSize > 0) _sieges[_sieges.Count - 1].WaveSize = waveSize;
                    started++;
                }
                Say(u, $"Sieges called on {started} castle(s){(already > 0 ? $", {already} already under siege" : "")}{(empty > 0 ? $", {empty} skipped (nobody home)" : "")}{(optout > 0 ? $", {optout} skipped (opted out)" : "")}.");
                Plugin.L.LogInfo($"PVESieges: {u.CharacterName} called a siege on every castle with someone home: {started} started, {already} already under siege, {empty} skipped (nobody home).");
                continue;
            }

            // find the caller's castle (command must be done at home, near their own heart)
            var castle = FindDefendedCastles().FirstOrDefault(c => c.Owner == req.user);
            if (castle == null)
            { Say(u, "Go home first: stand near your own castle heart, then type !siege."); continue; }
            if (_sieges.Any(s => s.Heart == castle.Heart))
            { Say(u, "Your castle is already under siege!"); continue; }
            if (OptedOut(castle.Owner))
            { Say(u, "Your clan has opted out of raids. Type !siegeoptin to take part again."); continue; }

            FactionRow? chosen = null;
            // Whatever is left after the wave size is removed is read as a faction name.
            if (!string.IsNullOrWhiteSpace(req.arg))
            {
                var want = req.arg.Trim().ToLowerInvariant();
                var match = Sheets.Factions.FirstOrDefault(f => f.Id == want || f.Name.ToLowerInvariant().Contains(want));
                if (match.Id == null) { Say(u, $"Unknown faction '{req.arg}'. Try: {string.Join(", ", Sheets.Factions.Select(f => f.Id))}."); continue; }
                chosen = match;
            }
            // !siege <waveSize> [faction]: admin-only, and never writes to the config file
            StartSiege(castle.Heart, castle.Owner, castle.Pos, castle.Level, castle.Defenders.Count, "!siege", chosen);
            if (waveSize > 0) _sieges[_sieges.Count - 1].WaveSize = waveSize;
            if (waveSize > 0) Say(u, $"Siege called: {waveSize} raiders in every wave.");
        }
    }
        /// <summary>
        /// Everyone within RewardRadius of the heart is added as a participant on every call. The
        /// siege is lost only when EndWhenDefendersFall is on, there is at least one participant,
        /// no participant is up and no servant is standing. A participant is down if their entity
        /// is gone, they are disconnected, they have no character, or their character is Dead or
        /// has dead Health.
        /// </summary>
        bool DefendersFallen(Siege s)
    {
        // Players who stand by the heart count too, even if they'd never joined the raid (e.g. they
        // logged in mid-siege) or rejoined later under a new person record
        foreach (var d in PlayersNear(s.Home, Settings.F("RewardRadius")))
            s.Participants.Add(d.UserEntity);

        if (!Settings.B("EndWhenDefendersFall") || s.Participants.Count == 0) return false;
        bool anyUp = s.Participants.Any(e =>
        {
            if (!Ecs.EM.Exists(e)) return false;
            var u = Ecs.Read<User>(e);
            if (!u.IsConnected) return false;
            var ch = u.LocalCharacter.GetEntityOnServer();
            return ch != Entity.Null && Ecs.EM.Exists(ch) && !Ecs.Has<Dead>(ch) && !(Ecs.Has<Health>(ch) && Ecs.Read<Health>(ch).IsDead);
        });
        int servantsUp = ServantsStanding(s);
        if (anyUp || servantsUp > 0)
        {
            // When only servants are keeping the siege alive, the defenders are told once, through
            // ToldServantsHold.
            if (!anyUp && !s.ToldServantsHold)
            {
                s.ToldServantsHold = true;
                Tell(s, servantsUp == 1 ? "Your servant holds the line!" : $"Your {servantsUp} servants hold the line!");
            }
            return false;
        }
        Plugin.L.LogInfo($"PVESieges: all {s.Participants.Count} defender(s) and their servants fell; the {s.Faction.Id} win.");
        var msg = new FixedString512Bytes($"<color={s.Faction.Color}>[Castle Siege]</color> All defenders and servants have fallen. {s.Faction.Defeat}");
        // The defeat message goes only to participants who still exist and want raid messages.
        foreach (var e in s.Participants)
            if (Ecs.EM.Exists(e) && WantsMessages(Ecs.Read<User>(e)))
                ServerChatUtils.SendSystemMessageToClient(Ecs.EM, Ecs.Read<User>(e), ref msg);
        End(s, false);
        return true;
    }
        /// <summary>
        /// Counts live, enabled servants connected to coffin stations of this siege's heart and
        /// within RewardRadius of Home. Distance is in 3D. If an exception occurs, it is logged and
        /// the count so far is returned.
        /// </summary>
        static int ServantsStanding(Siege s)
    {
        int n = 0;
        try
        {
            float reward = Settings.F("RewardRadius");
            foreach (var tomb in Ecs.Query(Ecs.RO<ServantCoffinstation>(), Ecs.RO<CastleHeartConnection>()))
            {
                var hc = Ecs.Read<CastleHeartConnection>(tomb);
                if (hc.CastleHeartEntity.GetEntityOnServer() != s.Heart) continue;
                var cs = Ecs.Read<ServantCoffinstation>(tomb);
                var servant = cs.ConnectedServant.GetEntityOnServer();
                if (servant == Entity.Null || !Ecs.EM.Exists(servant) || !IsAlive(servant) || !Ecs.Has<Translation>(servant)) continue;
                if (Ecs.Has<Disabled>(servant)) continue; // recalled to the coffin: not standing
                // It has to be with the heart, like the rest of the defence
                if (math.distance(Ecs.Read<Translation>(servant).Value, s.Home) > reward) continue;
                n++;
            }
        }
        catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: couldn't count servants: {ex.Message}"); }
        return n;
    }
        /// <summary>
        /// The heart is held when a live tracked attacker is within HeartReach of the heart center.
        /// If a Plot exists, the attacker must also pass ReachesHeart with limit
        /// (int)(reach*1.5)+3, so 9 for a reach of 4. The first held tick starts the timer and
        /// warns the defenders. Any tick with nobody holding resets it to -1. For example, with
        /// HeartHoldSeconds 20 and contact at t=50, the siege is lost at the first held tick at or
        /// after t=70.
        /// </summary>
        bool HoldHeart(Siege s)
    {
        float reach = Settings.F("HeartReach");
        var hc = HeartCenter(s.Heart, s.Home); // the hit detection uses the heart mover's offset, the spot you see
        bool heldNow = s.Tracked.Where(e => IsAlive(e) && Ecs.Has<Translation>(e) && math.distance(Pos(e), hc) <= reach)
                                .ToList().Any(e => s.Plot == null || ReachesHeart(s, Pos(e), (int)(reach * 1.5f) + 3));
        if (!heldNow) { s.HeartHeldSince = -1f; return false; }
        if (s.HeartHeldSince < 0) { s.HeartHeldSince = Now; Tell(s, $"They've reached your castle heart! Drive them off within {(int)Settings.F("HeartHoldSeconds")} seconds!"); Plugin.Dbg($"PVESieges: attackers reached the heart."); return false; }
        if (Now - s.HeartHeldSince < Settings.F("HeartHoldSeconds")) return false;
        Plugin.L.LogInfo($"PVESieges: the {s.Faction.Id} took the heart; siege lost.");
        // The 0 passed here is the same id the vfx preview uses for its default heart-lost effect.
        HeartLostVfx(hc, 0, s.Heart);
        Tell(s, "They hold your castle heart. The siege is lost.");
        End(s, false);
        return true;
    }
        /// <summary>
        /// The five read-only component types are built on first access and cached in _vfxStrip:
        /// gameplay-event damage, heal, buff application, hit collider casting and on-hit event
        /// creation.
        /// </summary>
        static ComponentType[] VfxStrip => _vfxStrip ??= new[] { Ecs.RO<DealDamageOnGameplayEvent>(), Ecs.RO<HealOnGameplayEvent>(), Ecs.RO<ApplyBuffOnGameplayEvent>(), Ecs.RO<HitColliderCast>(), Ecs.RO<CreateGameplayEventsOnHit>() };

        /// <summary>
        /// Takes X and Z from the heart's Geom position and Y from fallback. For example, Geom
        /// (10,5,20) with fallback (9,2,19) gives (10,2,20). If the heart is null, missing or
        /// throws, the fallback is returned unchanged.
        /// </summary>
        static float3 HeartCenter(Entity heart, float3 fallback)
    {
        try
        {
            if (heart != Entity.Null && Ecs.EM.Exists(heart))
            {
                var c = Geom(heart).pos;                       // the piece's real logic point (SortCenter)
                return new float3(c.x, fallback.y, c.z);         // the origin's height: the floor the players stand on
            }
        }
        catch { }
        return fallback;
    }
}
