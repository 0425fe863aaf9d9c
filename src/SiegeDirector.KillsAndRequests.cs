/*
 * Turns V Blood kills and players' chat requests into changes of raid state, and adjusts the AI of
 * raiding attackers. Public Request methods enqueue work under a lock on the queue, and each
 * Handle method drains its queue one item at a time under that same lock. A qualifying boss kill
 * stores a faction in _pendingRaids under the killer's clan key. Opting out adds that key to
 * _optedOut, which blocks new V Blood raids and clears waiting ones, while stop requests mark
 * running sieges Done. The attacker helpers write AggroConsumer, AiMoveSpeeds and Movement fields
 * and push targets through aggro or alert buffers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace CastleSieges;

public partial class SiegeDirector
{
    /// <summary>Take in the queued V Blood kills: each may send the boss's faction to raid the
    /// killer's clan castle when one of them is home.</summary>
    private void HandleVBloodKills()
    {
        // The lock is held only for the dequeue, so a thread adding kills is never blocked while
        // one kill is being processed.
        while (true)
        {
            (Entity Victim, Entity Killer, int Prefab) k;
            lock (Kills) { if (Kills.Count == 0) break; k = Kills.Dequeue(); }
            // Kills whose killer does not lead to a player within UserOf's owner hops are dropped
            // without a log line.
            var user = UserOf(k.Killer);
            if (user == Entity.Null) continue;

            // The roll is drawn before the boss lookup, so a roll is used up even when the boss
            // has no faction.
            var roll = _rng.NextDouble();
            var boss = Sheets.Bosses.FirstOrDefault(b => b.PrefabGuid == k.Prefab);
            // A missing boss row is recognised by its null Id rather than by a null result.
            if (boss.Id == null)
            {
                Plugin.L.LogInfo($"PVESieges: a V Blood ({k.Prefab}) was slain; it has no faction to raid for: no raid.");
                continue;
            }

            // First throws if no faction has the boss's Faction id, so every boss row must name a
            // faction that exists in Factions.
            var faction = Sheets.Factions.First(f => f.Id == boss.Faction);
            var killerUser = Ecs.Read<User>(user);
            var who = "The " + faction.Name;

            // Only some boss kills raise a raid.
            if (roll >= Settings.F("VBloodRaidChance"))
            {
                // For example, with VBloodRaidChance at 0.25 a roll of 0.30 ends here, and a roll
                // of 0.10 goes on.
                Plugin.L.LogInfo($"PVESieges: a V Blood ({boss.Id}) was slain; raid roll {roll:F2} vs {Settings.F("VBloodRaidChance"):F2}: no raid this time.");
                continue;
            }

            // For a player with no clan the key is the user entity itself, which is why clan !=
            // user is the later test for being in a clan.
            var clan = TeamKey(user);
            // A V Blood raid is not added while the clan has a "random" raid waiting, running or
            // just finished.
            if (RaidKindBusy(clan, "random"))
            {
                Plugin.L.LogInfo($"PVESieges: a V Blood ({boss.Id}) was slain; the clan has a random raid waiting, under way or just behind it: no V Blood raid this time.");
                continue;
            }
            if (_optedOut.Contains(clan))
            {
                Plugin.L.LogInfo($"PVESieges: a V Blood ({boss.Id}) was slain; the clan opted out of raids (!siegeoptout): no raid.");
                continue;
            }
            // A clan holds at most one waiting raid, and a later kill does not replace the stored
            // faction; it only tells the killer.
            if (_pendingRaids.TryGetValue(clan, out var already))
            {
                Plugin.L.LogInfo($"PVESieges: a V Blood ({boss.Id}) was slain; raid roll {roll:F2}: a raid ({already?.Id}) is already waiting for this clan's return home.");
                var heard = new FixedString512Bytes($"<color=#c0392b>[Castle Siege]</color> Word of your kill spreads, but the {already?.Name} are already set to march on your clan's castle when one of you is home.");
                if (WantsMessages(killerUser)) ServerChatUtils.SendSystemMessageToClient(Ecs.EM, killerUser, ref heard);
            }
            else
            {
                // Storing the faction here is what makes the TryGetValue check above turn away
                // later kills by the same clan.
                _pendingRaids[clan] = faction;
                Plugin.L.LogInfo($"PVESieges: a V Blood ({boss.Id}) was slain; raid roll {roll:F2} vs {Settings.F("VBloodRaidChance"):F2}: {faction.Id} will raid the clan's castle when one of them is home.");

                var word = new FixedString512Bytes($"<color=#c0392b>[Castle Siege]</color> Word of a clan-mate's kill spreads. The {faction.Name} will march on your clan's castle when one of you is home.");
                // Clan-mates other than the killer get the notice only when the killer is in a
                // clan and the mate has not turned raid messages off.
                foreach (var m in OnlinePlayers())
                    if (m.UserEntity != user && TeamKey(m.UserEntity) == clan && clan != user && WantsMessages(m.User))
                        ServerChatUtils.SendSystemMessageToClient(Ecs.EM, m.User, ref word);
                // Players in a clan get "your clan's castle" wording, and players with no clan get
                // "your castle when you return home".
                var killerWord = new FixedString512Bytes(clan != user
                    ? $"<color=#c0392b>[Castle Siege]</color> Word of your kill spreads. {who} will march on your clan's castle when one of you is home."
                    : $"<color=#c0392b>[Castle Siege]</color> Word of your kill spreads. {who} will march on your castle when you return home.");
                if (WantsMessages(killerUser)) ServerChatUtils.SendSystemMessageToClient(Ecs.EM, killerUser, ref killerWord);
            }
        }
    }


    /// <summary>Follow the entity's owner chain to a user entity (Entity.Null if none).</summary>
    private static Entity UserOf(Entity e)
    {
        // At most four owner links are followed, and the walk stops at a null or destroyed entity;
        // an entity owned by an entity owned by a player character resolves on the third pass.
        for (var i = 0; i < 4 && e != Entity.Null && Ecs.EM.Exists(e); i++)
        {
            // The user entity is returned, not the character entity.
            if (Ecs.Has<PlayerCharacter>(e)) return Ecs.Read<PlayerCharacter>(e).UserEntity;
            if (!Ecs.Has<EntityOwner>(e)) break;
            e = Ecs.Read<EntityOwner>(e).Owner;
        }
        return Entity.Null;
    }

    /// <summary>Top up an attacker's haste.</summary>
    private static void Hurry(Entity e)
    {
        // Any failure is swallowed, so a reflection or component error leaves the attacker's
        // speeds as they were.
        try
        {
            if (!Ecs.Has<AiMoveSpeeds>(e)) return;
            var run = ReadMod(e, typeof(AiMoveSpeeds), "Run");
            // Attackers with no real run speed are left alone.
            if (run <= 0.1f) return;
            // Walk and Return are raised to the run speed; the 0.01 tolerance keeps the fields
            // from being rewritten once they already match.
            if (math.abs(ReadMod(e, typeof(AiMoveSpeeds), "Walk") - run) > 0.01f) WriteMod(e, typeof(AiMoveSpeeds), "Walk", run);
            if (math.abs(ReadMod(e, typeof(AiMoveSpeeds), "Return") - run) > 0.01f) WriteMod(e, typeof(AiMoveSpeeds), "Return", run);
            if (Ecs.Has<Movement>(e))
            {
                var cur = ReadMod(e, typeof(Movement), "Speed");
                // _toldSpeed is static, so only the first attacker hurried ever writes this debug
                // line.
                if (!_toldSpeed) { _toldSpeed = true; Plugin.Dbg($"PVESieges: raider speeds: moving {cur:F2}, run {run:F2}."); }
                // Current speed is raised only while moving and clearly slower: with run 6.0, a
                // speed of 4.0 becomes 6.0, 5.97 is kept, and 0.3 (standing) is kept.
                if (cur > 0.5f && cur < run - 0.05f) WriteMod(e, typeof(Movement), "Speed", run);
            }
        } catch { }
    }

    /// <summary>Set the spot an attacker's leash is measured from.</summary>
    private static void AnchorFight(Entity e, float3 p)
    {
        // Moves the point that MaxDistanceFromPreCombatPosition is measured from; errors are
        // ignored.
        try { if (Ecs.Has<AggroConsumer>(e)) Ecs.WriteField<AggroConsumer, float3>(e, "PreCombatPosition", p); } catch { }
    }

    /// <summary>Set how far an attacker may chase from its pre-combat position.</summary>
    private static void Leash(Entity e, float metres)
    {
        // Writes the same field that Sharpen sets from ChaseRange, so a later call overrides that
        // value.
        try { if (Ecs.Has<AggroConsumer>(e)) Ecs.WriteField<AggroConsumer, float>(e, "MaxDistanceFromPreCombatPosition", metres); } catch { }
    }

    /// <summary>Widen an attacker's proximity aggro to RaiderAggroRange and its chase leash to
    /// ChaseRange, once per attacker.</summary>
    private void Sharpen(Entity e)
    {
        // HashSet.Add returns false for a known key, so only the first call per attacker writes;
        // an entity without AggroConsumer is not recorded and is checked again next time.
        if (!Ecs.Has<AggroConsumer>(e) || !_sharpened.Add(Key(e))) return;
        try
        {
            var was = Ecs.Read<AggroConsumer>(e).ProximityRadius;
            var detect = Settings.F("RaiderAggroRange");
            Ecs.WriteField<AggroConsumer, float>(e, "ProximityRadius", detect);
            Ecs.WriteField<AggroConsumer, float>(e, "MaxDistanceFromPreCombatPosition", Settings.F("ChaseRange"));
            // The count is 1 only right after the first attacker is added, so this debug line
            // appears once.
            if (_sharpened.Count <= 1) Plugin.Dbg($"PVESieges: attacker detection range {was:F0} m -> {detect:F0} m.");
        }
        catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: couldn't widen an attacker's detection range: {ex.Message}"); }
    }

    /// <summary>Point the attacker at a target: an external-aggro push where that buffer exists,
    /// an alert mark where not. Either path is given up for good after its first failure.</summary>
    private void PointAt(Entity e, Entity target)
    {
        // At most once every three seconds per attacker.
        var key = Key(e);
        // Throttle: a call at Now 10.0 sets the next allowed time to 13.0, calls at 11.0 or 12.9
        // return, and a call at 13.0 goes through.
        if (_nextPoint.TryGetValue(key, out var t) && Now < t) return;
        _nextPoint[key] = Now + 3f;

        // External aggro is tried first; when it throws, the flag is cleared for every attacker
        // and the same call falls through to the alert path.
        if (_externalAggroWorks && Ecs.EM.HasBuffer<ExternalAggroBufferElement>(e))
        {
            try
            {
                var buf = Ecs.EM.GetBuffer<ExternalAggroBufferElement>(e, false);
                // The target is given as both source and applier.
                buf.Add(new ExternalAggroBufferElement { Value = 100f, Source = target, Applier = target });
                return;
            }
            catch (Exception ex)
            {
                _externalAggroWorks = false;
                Plugin.L.LogWarning($"PVESieges: external aggro unavailable ({ex.Message}); using alerts.");
            }
        }
        // Used when the external-aggro buffer is missing or switched off; after its own first
        // failure, alerts are never tried again.
        if (_alertWorks && Ecs.EM.HasBuffer<AlertBuffer>(e))
        {
            try
            {
                var buf = Ecs.EM.GetBuffer<AlertBuffer>(e, false);
                buf.Add(new AlertBuffer { Value = 100f, Entity = target });
            }
            catch (Exception ex) { _alertWorks = false; Plugin.L.LogWarning($"PVESieges: alerts unavailable ({ex.Message})."); }
        }
    }

    /// <summary>Queue a siege request from a command handler.</summary>
    public static void RequestSiege(Entity user, string arg) { lock (SiegeRequests) SiegeRequests.Enqueue((user, arg)); }

    /// <summary>Queue a !siegestop [all] request.</summary>
    public static void RequestStop(Entity user, string arg) { lock (StopRequests) StopRequests.Enqueue((user, arg)); }

    /// <summary>Take in queued !siegestop requests — stop the running siege(s).</summary>
    private void HandleStopRequests()
    {
        // Drains the stop queue with the same lock-then-dequeue pattern as the kill queue.
        while (true)
        {
            (Entity User, string Arg) r;
            lock (StopRequests) { if (StopRequests.Count == 0) break; r = StopRequests.Dequeue(); }
            // Requests from users whose entity no longer exists are dropped without a reply.
            if (!Ecs.EM.Exists(r.User)) continue;
            var u = Ecs.Read<User>(r.User);
            void Reply(string m) { var s = new FixedString512Bytes(m); ServerChatUtils.SendSystemMessageToClient(Ecs.EM, u, ref s); }
            // Replies go straight to the requesting user and ignore the raid-message choice.
            if (!Settings.B("ChatCommand")) { Reply("Siege commands are turned off on this server."); continue; }
            if (Settings.B("ChatCommandAdminOnly") && !u.IsAdmin) { Reply("Only admins can stop a siege (log in with adminauth first)."); continue; }
            // Only sieges not yet Done are stoppable; this snapshot is what the "all" case stops.
            var running = _sieges.Where(x => x.Phase != Phase.Done).ToList();
            if (running.Count == 0) { Reply("No siege is going on."); continue; }
            List<Siege> target;
            // "all" is matched without regard to case and always needs an admin, even when
            // ChatCommandAdminOnly is off.
            if (r.Arg.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (!u.IsAdmin) { Reply("Only admins can stop every siege (log in with adminauth first)."); continue; }
                target = running;
            }
            else
            {
                // The siege on the player's castle, else the nearest one.
                Entity c = u.LocalCharacter.GetEntityOnServer();
                // With no live character the position falls back to the world origin, and
                // distances are measured from there.
                float3 at = c != Entity.Null && Ecs.EM.Exists(c) && Ecs.Has<Translation>(c) ? Ecs.Read<Translation>(c).Value : float3.zero;
                // A siege within CastleRadius of the player is taken first; otherwise the nearest
                // siege is chosen.
                var own = running.FirstOrDefault(x => math.distance(x.Home, at) <= Settings.F("CastleRadius"));
                // running has at least one entry here, so First always finds a siege.
                var pick = own ?? running.OrderBy(x => math.distance(x.Home, at)).First();
                // For example, with CastleRadius 40 and RewardRadius 100, a non-admin 70 m from a
                // siege's Home stops it, but at 150 m gets a refusal; admins are never refused.
                if (own == null && !u.IsAdmin && math.distance(pick.Home, at) > Settings.F("RewardRadius"))
                { Reply("There's no siege on your castle."); continue; }
                target = new List<Siege> { pick };
            }
            foreach (var x in target)
            {
                Tell(x, "The siege is called off.");
                // A bomb barrel that still exists is destroyed before the leftovers are despawned.
                if (x.Bomb?.Barrel is Entity b && b != Entity.Null && Ecs.EM.Exists(b)) DestroyUtility.Destroy(Ecs.EM, b, DestroyDebugReason.None, null, 0);
                DespawnLeftovers(x);
                // Setting Done takes the siege out of the running list the next time requests are
                // handled.
                x.Phase = Phase.Done;
                Plugin.L.LogInfo($"PVESieges: siege by {x.Faction.Id} stopped by {u.CharacterName}.");
            }
            Reply(target.Count == 1 ? $"Stopped the siege by {target[0].Faction.Name}." : $"Stopped {target.Count} sieges.");
        }
    }

    /// <summary>Remove the raid-messages file older versions kept the players' choices in.
    /// Runs once.</summary>
    private static void ForgetOldMsgFile()
    {
        // The static flag limits the attempt to once per process, whether or not the delete works.
        if (_oldMsgFileGone) return;
        _oldMsgFileGone = true;
        try
        {
            // The file is looked up under the local application data folder, in a CastleSieges
            // subfolder.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CastleSieges", "raid-messages.txt");
            if (File.Exists(path))
            {
                File.Delete(path);
                Plugin.L.LogInfo("PVESieges: removed the old raid-messages.txt (raid message choices are no longer saved).");
            }
        }
        catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: couldn't remove the old raid-messages.txt: {ex.Message}"); }
    }

    /// <summary>Should this player get the raid-related chat lines? Their own choice wins;
    /// otherwise ShowRaidMessages.</summary>
    private static bool WantsMessages(User u) => _msgChoice.TryGetValue(u.PlatformId, out var b) ? b : Settings.B("ShowRaidMessages");

    /// <summary>Queue a player's raid-message choice.</summary>
    public static void RequestMessages(Entity user, string arg) { lock (MsgRequests) MsgRequests.Enqueue((user, arg)); }

    /// <summary>Is this vampire's clan opted out of raids?</summary>
    private static bool OptedOut(Entity owner) => _optedOut.Count > 0 && _optedOut.Contains(TeamKey(owner));

    /// <summary>Queue an opt-out or opt-in of the user's clan, for the current server session.</summary>
    public static void RequestOptOut(Entity user, bool optOut)
    {
        // The request is only queued here; HandleOptRequests applies it.
        lock (OptRequests) OptRequests.Enqueue((user, optOut));
    }

    /// <summary>Take in queued opt-out/opt-in requests.</summary>
    private void HandleOptRequests()
    {
        // Drains opt requests one at a time under the queue's lock.
        while (true)
        {
            (Entity User, bool OptOut) o;
            lock (OptRequests) { if (OptRequests.Count == 0) break; o = OptRequests.Dequeue(); }
            // Requests from users whose entity no longer exists are dropped without a reply.
            if (!Ecs.EM.Exists(o.User)) continue;
            var u = Ecs.Read<User>(o.User);
            string reply;
            // When AllowOptOut is off, opt-in requests are refused with the same reply as
            // opt-outs.
            if (!Settings.B("AllowOptOut")) reply = "Opting out of raids is turned off on this server.";
            else
            {
                var team = TeamKey(o.User);
                // inClan is true for a clan member, and changes the reply wording to "your clan".
                bool inClan = team != o.User;
                if (o.OptOut)
                {
                    // Add returns false when the key is already present, which marks a repeat
                    // opt-out.
                    var already = !_optedOut.Add(team);
                    // Raids waiting for the clan turn back.
                    var turned = _pendingRaids.Remove(team);
                    // The keys are copied to a list first because entries are removed while
                    // looping.
                    foreach (var heart in _pendingHeart.Keys.ToList())
                    {
                        var owner = Ecs.Read<UserOwner>(heart).Owner.GetEntityOnServer();
                        // Waiting raids on hearts owned by any member of the clan are cancelled,
                        // and turned stays true once any removal succeeds.
                        if (owner != Entity.Null && Ecs.EM.Exists(owner) && TeamKey(owner) == team) turned |= _pendingHeart.Remove(heart);
                    }
                    // A raid already under way still plays out.
                    var busy = _sieges.Any(x => x.Phase != Phase.Done && x.Owner != Entity.Null && Ecs.EM.Exists(x.Owner) && TeamKey(x.Owner) == team);
                    // A clan member's first opt-out with a cancelled raid and one under way reads
                    // "Your clan is opted out of raids until the server restarts. The raid that
                    // was coming turns back. The raid under way still plays out. Type !siegeoptin
                    // to take part again."
                    reply = (already ? (inClan ? "Your clan has" : "You have") + " already opted out of raids."
                        : (inClan ? "Your clan is" : "You are") + " opted out of raids until the server restarts.")
                        + (turned ? " The raid that was coming turns back." : "") + (busy ? " The raid under way still plays out." : "") + " Type !siegeoptin to take part again.";
                    // Logs only a first opt-out; a clan member produces "opted their clan out of
                    // raids", and a player with no clan produces "opted out of raids".
                    if (!already) Plugin.L.LogInfo($"PVESieges: {u.CharacterName} opted {(inClan ? "their clan" : "out")} {(inClan ? "out " : "")}of raids{(turned ? " (a waiting raid turned back)" : "")}.");
                }
                else
                {
                    // Remove returns false when the key was not in the set, which gives the
                    // "aren't opted out" reply.
                    bool was = _optedOut.Remove(team);
                    reply = was ? (inClan ? "Your clan takes" : "You take") + " part in raids again." : (inClan ? "Your clan isn't" : "You aren't") + " opted out of raids.";
                    if (was) Plugin.L.LogInfo($"PVESieges: {u.CharacterName} opted {(inClan ? "their clan " : "")}back in to raids.");
                }
            }
            // The reply is always sent, whatever the player's raid-message choice.
            var msg = new FixedString512Bytes($"<color=#c0392b>[Castle Siege]</color> {reply}");
            ServerChatUtils.SendSystemMessageToClient(Ecs.EM, u, ref msg);
        }
    }
}
