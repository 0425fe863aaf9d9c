using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Gameplay.Systems;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Il2CppInterop.Runtime;

namespace CastleSieges
{
    public partial class SiegeDirector
    {
        // Have each treant that is ready at the gate channel its volley, once the stragglers
        // on the apron have arrived or have had long enough to.
        void TreantVolley(Siege s, Bomb b, List<Entity> alive)
        {
            float3 dpos = b.DoorPos;
            // The apron counts only living raiders within approach range of the door that are not
            // in _engaged.
            var apron = alive.Where(e => math.distance(XZ(Pos(e)), XZ(dpos)) <= GateApproachRange
                                      && !_engaged.Contains(Key(e))).ToList();
            // Drop dead treants first, so a corpse never counts as ready.
            b.Ready.RemoveWhere(e => !IsAlive(e));
            if (b.Ready.Count == 0) return;
            // Hold the volley until every treant on the apron is ready, or until 8 seconds have
            // passed since the first one arrived, so a single straggler can't stall it.
            if (b.Ready.Count < apron.Count && Now - b.ArrivedAt < 8f) return;  // let the stragglers through

            var dbg = Ecs.Server.GetExistingSystemManaged<DebugEventsSystem>();
            foreach (var e in b.Ready) {
                Face(e, dpos);
                try {
                    dbg.ApplyBuff(new FromCharacter { User = s.Owner, Character = e },
                        new ApplyBuffDebugEvent { BuffPrefabGUID = new PrefabGUID(TreantChannelBuff) });
                } catch {}
            }
            // For treants, Planted marks the volley as fired, and it stops BombDuty from walking
            // them back to their spots.
            b.Planted = true;
            b.PlantedAt = Now;
            Plugin.Dbg($"PVESieges: {b.Ready.Count} treant(s) loose their entangling volley at the {(IsDoor(b.Door) ? "gate" : "wall")}.");
        }

        // The bomb work for one raider this tick: treants line up before the gate, the sapper walks up
        // and plants the barrel, the others stand back from the door. Returns true when the unit was
        // handled here.
        bool BombDuty(Siege s, Entity e, float3 p, long k, List<Defender> defenders, ref int atGate)
        {
            Bomb b = s.Bomb;
            if (b == null) return false;
            float3 door = b.DoorPos;
            float dist = math.distance(XZ(p), XZ(door));
            // More than 4 units of height from the door means another floor, so the unit is not on
            // bomb duty.
            if (math.abs(p.y - door.y) > 4f) return false;
            float2 n = b.Out;  // unit vector from the wall into the courtyard
            if (IsTreantRaid(s))
            {
                // In range → stand in one deployment spot before the gate and wait for the volley.
                if (dist > GateApproachRange) return false;
                // For a non-negative k, the slot is -2..2, giving five spots 2.5 apart across the
                // gate. For example, k = 13 gives slot 1, which is 2.5 units to one side, 7 units
                // out from the door.
                int slot = (int)(k % 5L) - 2;
                float2 side = new float2(-n.y, n.x) * (slot * 2.5f);
                float3 spot = new float3(door.x + n.x * 7f + side.x, p.y, door.z + n.y * 7f + side.y);
                // A treant still walking is taken out of Ready. Once the volley is planted, it
                // stays where it is, even off its spot.
                if (math.distance(XZ(p), XZ(spot)) > 1.5f && !b.Planted) { Go(e, spot, p, defenders); b.Ready.Remove(e); }
                else { SetHome(e, p); Face(e, door); b.Ready.Add(e); if (b.ArrivedAt < 0f) b.ArrivedAt = Now; }
                _stuck.Remove(k);
                atGate++;
                return true;
            }
            if (e == b.Sapper && !b.Planted)
            {
                // The sapper: if it ended up inside, it gives up the bomb; otherwise it walks up and plants it.
                if (math.distance(XZ(p), XZ(s.Home)) < math.distance(XZ(door), XZ(s.Home)) - 0.5f)
                {
                    b.Tried.Add(e); b.Sapper = Entity.Null;
                    Plugin.Dbg("PVESieges: the sapper ended up inside; another raider takes the bomb.");
                    return false;
                }
                // The plant reach grows with WideBy of the door piece.
                if (dist <= Settings.F("WallReach") + 0.5f + WideBy(b.Door))
                {
                    if (b.ArrivedAt < 0f) b.ArrivedAt = Now;
                    // The sapper stands still for SapperSetSeconds before the barrel goes down.
                    if (Now - b.ArrivedAt < Settings.F("SapperSetSeconds")) { SetHome(e, p); _stuck.Remove(k); return true; }
                    // The barrel sits 0.8 units out on the courtyard side of the door.
                    float3 at = new float3(door.x + n.x * 0.8f, door.y, door.z + n.y * 0.8f);
                    b.Barrel = PlantBarrel(at);
                    b.Planted = true; b.PlantedAt = Now;
                    // For example, a fuse of 10 s and a FuseBurn of 3 lights it 7 s after
                    // planting. A burn longer than the fuse lights it at once.
                    b.LightAt = Now + Math.Max(0f, Settings.F("BombFuseSeconds") - FuseBurn());
                    return true;
                }
                // Within 14 units, the sapper walks to a point 1.5 units out from the door.
                // Farther away, ordinary movement takes over.
                if (dist <= 14f) { Go(e, new float3(door.x + n.x * 1.5f, p.y, door.z + n.y * 1.5f), p, defenders); return true; }
                return false;
            }
            // The bombardiers: within standing-back range, between the door and their own skirmish line,
            // and pushed back out to that range if they are closer.
            float back = Settings.F("BombStandBack");
            if (dist > back + 3f) return false;
            // Raiders already inside are left to other logic.
            if (math.distance(XZ(p), XZ(s.Home)) < math.distance(XZ(door), XZ(s.Home)) - 0.5f) return false;
            // Raiders between back-0.5 and back+3 hold position. Closer ones are sent to back+0.5,
            // so they land inside that band rather than on its edge.
            if (dist < back - 0.5f)
            {
                // k % 9 - 4 gives -4..4, so offsets reach 5.2 units to either side.
                float2 side = new float2(-n.y, n.x) * (((int)(k % 9L) - 4) * 1.3f);  // staggered, not in a line
                Go(e, new float3(door.x + n.x * (back + 0.5f) + side.x, p.y, door.z + n.y * (back + 0.5f) + side.y), p, defenders);
            }
            else SetHome(e, p);
            _stuck.Remove(k);
            atGate++;
            return true;
        }

        // Keep the raid captain's level aura applied, checked every ten seconds while a player is near.
        static void CaptainAura(Siege s)
        {
            try
            {
                Entity captain = s.Captain;
                if (captain == Entity.Null || !IsAlive(captain)) return;
                if (Now < s.NextAura) return;
                // The next check is scheduled before the position and player tests, so those run
                // at most every 10 s as well.
                s.NextAura = Now + 10f;

                // Skip the captain when it has no position or no player is within 60 units.
                if (!Ecs.Has<Translation>(captain)) return;
                float3 cp = Pos(captain);
                // This is a full 3D distance, unlike the flat XZ distances used for the gate.
                bool playerNearby = OnlinePlayers().Any(d => math.distance(d.Pos, cp) <= 60f);
                if (!playerNearby) return;

                // An aura buff that has been disabled is woken up, and removed if still disabled,
                // so it gets applied afresh below.
                if (HasBuff(captain, LevelAuraSelf, out var existing)
                    && (Ecs.Has<Disabled>(existing) || Ecs.Has<DisabledDueToNoPlayersInRange>(existing)))
                {
                    // A disabled buff is woken first. It is destroyed only if the Disabled tag is
                    // still present, so the check below re-applies it (the destroyed entity may
                    // still exist this tick).
                    KeepAwake(existing);
                    if (Ecs.Has<Disabled>(existing)) { DestroyUtility.Destroy(Ecs.EM, existing); existing = Entity.Null; }
                }

                if (existing == Entity.Null || !HasBuff(captain, LevelAuraSelf, out _))
                {
                    var dbg = Ecs.Server.GetExistingSystemManaged<DebugEventsSystem>();
                    dbg.ApplyBuff(new FromCharacter { User = s.Owner, Character = captain },
                        new ApplyBuffDebugEvent { BuffPrefabGUID = new PrefabGUID(LevelAuraSelf) });
                    // One flag is shared with the failure warning, so only the first of the two
                    // messages is ever logged.
                    if (!_toldAura)
                    {
                        _toldAura = true;
                        Plugin.Dbg($"PVESieges: Raid Captain aura {(HasBuff(captain, LevelAuraSelf, out _) ? "on" : "NOT on")}.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_toldAura)
                {
                    _toldAura = true;
                    Plugin.L.LogWarning($"PVESieges: the captain's aura failed: {ex.Message}");
                }
            }
        }

        // Remove every active buff instance carrying this PrefabGUID from an entity. Snapshots the buffer's
        // matching entities before destroying, so the destroys don't mutate the buffer mid-iteration.
        static int RemoveBuffs(Entity e, int guid)
        {
            try
            {
                if (!Ecs.EM.Exists(e) || !Ecs.EM.HasBuffer<BuffBuffer>(e)) return 0;
                var buffer = Ecs.EM.GetBuffer<BuffBuffer>(e);
                var list = new List<Entity>();
                for (int i = 0; i < buffer.Length; i++)
                {
                    Entity buff = buffer[i].Entity;
                    // Buffs already tagged for destruction are skipped, so the returned count
                    // covers only new removals.
                    if (buffer[i].PrefabGuid.GuidHash == guid && Ecs.EM.Exists(buff) && !Ecs.Has<DestroyTag>(buff))
                        list.Add(buff);
                }
                foreach (var b in list) DestroyUtility.Destroy(Ecs.EM, b);
                return list.Count;
            }
            catch { return 0; }
        }

        // Whether entity has a buff of the given PrefabGUID, and which buff entity carries it.
        static bool HasBuff(Entity e, int guid, out Entity buff)
        {
            buff = Entity.Null;
            if (!Ecs.EM.Exists(e) || !Ecs.EM.HasBuffer<BuffBuffer>(e)) return false;
            var buffer = Ecs.EM.GetBuffer<BuffBuffer>(e);
            for (int i = 0; i < buffer.Length; i++)
            {
                var bb = buffer[i];
                if (bb.PrefabGuid.GuidHash != guid) continue;
                if (!Ecs.EM.Exists(buffer[i].Entity)) continue;
                buff = buffer[i].Entity;
                return true;
            }
            return false;
        }

        // Pieces the dismantle machinery didn't take away: once their time is up, any that still
        // exist and aren't dead are destroyed outright.
        void CheckPendingDestroys()
        {
            // Iterating backwards lets RemoveAt run without skipping entries.
            for (int i = _pendingDestroy.Count - 1; i >= 0; i--)
            {
                var (piece, _, at) = _pendingDestroy[i];
                if (Now < at) continue;
                // The entry is dropped before the destroy, so a failed destroy is not retried.
                _pendingDestroy.RemoveAt(i);
                if (!Ecs.EM.Exists(piece) || Ecs.Has<Dead>(piece)) continue;
                Plugin.Dbg("PVESieges: the door was still standing after dismantling; removing it.");
                try { DestroyUtility.Destroy(Ecs.EM, piece); }
                catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: removing it failed: {ex.Message}"); }
            }
        }

        // Ask the game to dismantle a piece the same way a real player would (DismantleTileModelEvent,
        // fired by a user). The user is whoever owns the heart. Falls back to a straight destroy when
        // the piece has no network id, there is no owner, or the request fails, so the door never just
        // has to sit there.
        static void Dismantle(Entity piece, Entity ownerUser)
        {
            try
            {
                if (!Ecs.Has<NetworkId>(piece) || ownerUser == Entity.Null || !Ecs.EM.Exists(ownerUser))
                {
                    DestroyUtility.Destroy(Ecs.EM, piece);
                    return;
                }
                var character = Ecs.Read<User>(ownerUser).LocalCharacter.GetEntityOnServer();
                // This builds an event entity carrying FromCharacter and DismantleTileModelEvent.
                // The result is not checked here.
                var req = Ecs.EM.CreateEntity(ComponentType.ReadWrite(Il2CppType.Of<FromCharacter>()),
                                              ComponentType.ReadWrite(Il2CppType.Of<DismantleTileModelEvent>()));
                Ecs.WriteField<FromCharacter, Entity>(req, "User", ownerUser);
                Ecs.WriteField<FromCharacter, Entity>(req, "Character", character);
                Ecs.WriteField<DismantleTileModelEvent, NetworkId>(req, "Target", Ecs.Read<NetworkId>(piece));
                Plugin.Dbg("PVESieges: dismantle requested.");
            }
            catch (Exception ex)
            {
                Plugin.L.LogWarning($"PVESieges: dismantle failed ({ex.Message}); removing the piece.");
                DestroyUtility.Destroy(Ecs.EM, piece);
            }
        }

        // Keeps the game's raid alerts off the hearts of running sieges and of hearts guarded for a
        // while: a raid event set on them is put back to the event they had before.
        void GuardHearts()
        {
            foreach (var s in _sieges) Restore(s.Heart, s.HeartEventBefore);
            // Iterating a snapshot of the keys lets entries be removed inside the loop.
            foreach (var heart in _guardHearts.Keys.ToList())
            {
                var (before, until) = _guardHearts[heart];
                // Expired guards and hearts that no longer exist are dropped rather than restored.
                if (Now > until || !Ecs.EM.Exists(heart)) { _guardHearts.Remove(heart); continue; }
                Restore(heart, before);
            }
        }

        static void Restore(Entity heart, CastleHeartEvent before)
        {
            if (!Ecs.EM.Exists(heart)) return;
            var current = Ecs.Read<CastleHeart>(heart).ActiveEvent;
            // Only event values 2 through 4 are reverted. Any other event, or one already equal to
            // the saved value, is left as it is.
            if (current == before || (int)current is < 2 or > 4) return;
            try
            {
                Ecs.WriteField<CastleHeart, CastleHeartEvent>(heart, "ActiveEvent", before);
                // Clearing EventEndTime keeps an end time from the raid event from lingering.
                Ecs.WriteField<CastleHeart, double>(heart, "EventEndTime", 0.0);
                Plugin.Dbg($"PVESieges: castle heart was set to {current}; restored to {before}.");
            }
            catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: couldn't reset the castle heart state: {ex.Message}"); }
        }

        static double ServerTime()
        {
            var cycles = Ecs.Query(Ecs.RO<DayNightCycle>());
            // With no DayNightCycle entity, this falls back to Unity's own clock.
            return cycles.Count > 0 ? Ecs.Read<DayNightCycle>(cycles[0]).ServerTime : Time.timeAsDouble;
        }
    }
}
