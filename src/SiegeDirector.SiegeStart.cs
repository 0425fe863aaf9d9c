/*
 * Decides when castle sieges begin and builds the Siege record for each one. MaybeStartSieges
 * walks the castles that have defenders nearby. In order it tries a one-off config test siege, a V
 * Blood raid owed by the clan, a raid that waited while nobody was home, and then the treant,
 * night and day rolls. After a nightfall or sunrise roll it calls RollAway, which rolls the same
 * chances for unattended castles and parks any hit in _pendingHeart until a later pass finds
 * someone home. StartSiege resolves the faction, warning timing and wave count and appends to
 * _sieges; the remaining helpers read or write unit levels, raw modifiable floats and the
 * captain's name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Stunlock.Core;
using Stunlock.Network;
using HarmonyLib;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using ProjectM;
using ProjectM.CastleBuilding;
using ProjectM.Network;
using ProjectM.Gameplay.Systems;
using Il2CppInterop.Runtime;
using Il2CppMscorlib = Il2CppSystem;
using Debug = UnityEngine.Debug;
using Random = System.Random;

namespace CastleSieges;

public partial class SiegeDirector
{
    void MaybeStartSieges()
    {
        float setUp = Settings.F("TestSiegeAfterSeconds"), delay = Settings.F("NightStartDelaySeconds");
        // True for one pass per night: once the delay has elapsed and until _nightRolled is set
        // below. With delay 30 and nightfall at 100, it first holds at Now 130.
        bool night = !_nightRolled && _nightStarted >= 0 && Now - _nightStarted >= delay;
        bool day = !_dayRolled && _dayStarted >= 0 && Now - _dayStarted >= delay;
        // With no roll due, test sieges off and nothing pending, the castle scan is skipped
        // entirely.
        if (!night && !day && setUp <= 0 && _pendingRaids.Count == 0 && _pendingHeart.Count == 0) return;

        var home = FindDefendedCastles();
        // Drop timers for castles nobody is near any more, so the config's TestSiege can measure
        // a fresh, unbroken siege-free stretch if someone comes home.
        var homeKeys = new HashSet<long>(home.Select(c => Key(c.Heart)));
        // Keys are copied with ToList so entries can be removed while iterating.
        foreach (long k in _homeSince.Keys.ToList()) if (!homeKeys.Contains(k)) _homeSince.Remove(k);
        foreach (var c in home)
        {
            long k = Key(c.Heart);
            if (_sieges.Any(s => s.Heart == c.Heart)) continue;   // already under siege
            // The home timer starts on the first pass that finds the castle attended and unsieged.
            if (!_homeSince.ContainsKey(k)) _homeSince[k] = Now;
            if (OptedOut(c.Owner)) { _pendingHeart.Remove(c.Heart); continue; }   // opt-out drops a waiting raid
            // With TestSiegeAfterSeconds 600 and a castle home since 1000, the test siege fires at
            // Now 1600; _testSieged is never cleared here, so it fires once per castle.
            if (setUp > 0 && !_testSieged.Contains(k) && Now - _homeSince[k] >= setUp)   // config TestSiege, once per castle
            {
                _testSieged.Add(k); StartSiege(c.Heart, c.Owner, c.Pos, c.Level, c.Defenders.Count, "config test");
                continue;
            }
            var team = TeamKey(c.Owner);
            // The debt is only paid when at least one defender is on the owner's team; allied or
            // other players nearby do not trigger it.
            if (_pendingRaids.TryGetValue(team, out FactionRow? vForced) && c.Defenders.Any(d => SameTeam(c.Owner, d)))   // V Blood debt comes due the moment the clan comes home
            {
                _pendingRaids.Remove(team);
                StartSiege(c.Heart, c.Owner, c.Pos, c.Level, c.Defenders.Count, "V Blood kill", vForced);
                continue;
            }
            if (_pendingHeart.TryGetValue(c.Heart, out var forced))   // and so does a raid rolled while nobody was home
            {
                _pendingHeart.Remove(c.Heart);
                StartSiege(c.Heart, c.Owner, c.Pos, c.Level, c.Defenders.Count, $"{forced.kind}, waited for you to come home", forced.fac);
                continue;
            }
            if ((night || day) && RaidKindBusy(team, "vblood"))   // no roll while the clan has a V Blood raid waiting or under way
            {
                Plugin.Dbg("PVESieges: " + (night ? "nightfall" : "sunrise") + ": no roll for a castle whose clan has a V Blood raid waiting, under way or just behind it.");
                continue;
            }
            FactionRow? pick = null;
            string why = null;
            // Treants get their own roll before the night and day rolls.
            if ((night || day) && _rng.NextDouble() < Settings.F("TreantRaidChance"))
                if (Sheets.Factions.FirstOrDefault(f => f.Id == "treants") is { Id: not null } tree) { pick = tree; why = night ? "night (treants)" : "day (treants)"; }
            if (pick == null && night)
            {
                double roll = _rng.NextDouble();
                if (roll < Settings.F("NightChance"))
                {
                    string[] nf = Settings.S("NightFactions").Split(',');
                    int tier = HeartTier(c.Level);
                    // NightFactions is a comma list indexed by heart tier: heart level 3 gives
                    // tier 2 and the third entry. A short list or an unknown id falls back to
                    // PickFaction.
                    string nid = tier < nf.Length ? nf[tier].Trim() : "";
                    var nf1 = Sheets.Factions.FirstOrDefault(f => f.Id == nid);
                    pick = nf1.Id != null ? nf1 : PickFaction(c.Level);
                    why = "night";
                }
                else Plugin.Dbg($"PVESieges: night {_night}: no raid (rolled {roll:F2}).");
            }
            // If night and day are both due and the night roll already picked, the day roll is
            // skipped.
            if (pick == null && day)
            {
                double roll = _rng.NextDouble();
                if (roll < Settings.F("DayChance")) { pick = PickFaction(c.Level); why = "day"; }
                else Plugin.Dbg($"PVESieges: sunrise: no raid (rolled {roll:F2}).");
            }
            if (pick == null) continue;
            StartSiege(c.Heart, c.Owner, c.Pos, c.Level, c.Defenders.Count, why, pick);
        }
        // The flags are set after the loop so every castle gets exactly one chance per nightfall
        // or sunrise.
        if (night || day)
        {
            // Passing night as false means RollAway uses the day chance.
            RollAway(home, night);
            if (night) _nightRolled = true;
            if (day) _dayRolled = true;
            _recentKind.Clear();
        }
    }

    /// <summary>Rolls raids for castles with nobody home but with a clan member online; the raiders wait
    /// until someone gets back.</summary>
    void RollAway(List<Castle> home, bool night)
    {
        long t = Prof.Start();
        try
        {
        var homeHearts = new HashSet<Entity>(home.Select(c => c.Heart));
        var online = OnlinePlayers();
        int waiting = 0;
        var rolls = new List<(Entity Heart, Entity Owner, List<Defender> Near)>();
        foreach (Entity heart in Ecs.Query(Ecs.RO<CastleHeart>(), Ecs.RO<UserOwner>(), Ecs.RO<Translation>()))
        {
            // Castles already handled by the home pass, already holding a waiting raid, or under
            // siege are left alone.
            if (homeHearts.Contains(heart) || _pendingHeart.ContainsKey(heart) || _sieges.Any(x => x.Heart == heart)) continue;   // being walked already
            Entity owner = Ecs.Read<UserOwner>(heart).Owner.GetEntityOnServer();
            // Hearts whose owner entity is gone or is not a user get no roll.
            if (owner == Entity.Null || !Ecs.EM.Exists(owner) || !Ecs.Has<User>(owner)) continue;   // abandoned ground
            // Only castles with an online clan member get a roll, and only those members are
            // notified.
            var near = online.Where(d => SameTeam(owner, d)).ToList();
            if (near.Count > 0) rolls.Add((heart, owner, near));
        }

        foreach (var (heart, owner, near) in rolls)
        {
            if (OptedOut(owner) || RaidKindBusy(TeamKey(owner), "vblood")) continue;   // no roll while the clan has a V Blood raid waiting or under way
            int level = Ecs.Read<CastleHeart>(heart).Level;
            FactionRow? pick = null;
            string kind = null;
            // The same rolls the home pass makes per castle.
            if (_rng.NextDouble() < Settings.F("TreantRaidChance"))
                if (Sheets.Factions.FirstOrDefault(x => x.Id == "treants") is { Id: not null } tree) { pick = tree; kind = night ? "night (treants)" : "day (treants)"; }
            if (pick == null && night && _rng.NextDouble() < Settings.F("NightChance"))
            {
                string[] nf = Settings.S("NightFactions").Split(',');
                int tier = HeartTier(level);
                string nid = tier < nf.Length ? nf[tier].Trim() : "";
                var nf1 = Sheets.Factions.FirstOrDefault(x => x.Id == nid);
                pick = nf1.Id != null ? nf1 : PickFaction(level);
                kind = "night";
            }
            else if (pick == null && !night && _rng.NextDouble() < Settings.F("DayChance")) { pick = PickFaction(level); kind = "day"; }
            if (pick is not { } raid) continue;
            // MaybeStartSieges consumes this entry when someone comes home.
            _pendingHeart[heart] = (raid, kind);
            waiting++;
            // Tell the clan members who are online.
            var notice = new FixedString512Bytes("<color=#c0392b>[Castle Siege]</color> The " + raid.Name + " are coming for your castle. They will march on it when you return home.");
            foreach (Defender d in near)
                if (WantsMessages(d.User)) ServerChatUtils.SendSystemMessageToClient(Ecs.EM, d.User, ref notice);
        }
        if (waiting > 0) Plugin.L.LogInfo($"PVESieges: {waiting} raid(s) rolled for castles with nobody home; they wait until someone gets back.");
        }
        finally { Prof.Stop("castle scan: raids for castles with nobody home", t, "raid start checks"); }
    }

    /// <summary>
    /// A character's gear level: its armor, spell and weapon levels added up.
    /// Read straight off the entity; 0 means it could not be read, never a level.
    /// </summary>
    static int PlayerLevel(Entity ch)
    {
        try
        {
            if (ch == Entity.Null || !Ecs.EM.Exists(ch) || !Ecs.Has<Equipment>(ch)) return 0;
            var e = Ecs.Read<Equipment>(ch);
            // For example, 30.4 + 29.8 + 30.1 = 90.3 rounds to 90.
            return (int)Math.Round(e.ArmorLevel._Value + e.SpellLevel._Value + e.WeaponLevel._Value);
        }
        catch (Exception e) { Plugin.L.LogWarning($"PVESieges: couldn't read a defender's level: {e.Message}"); return 0; }
    }

    /// <summary>A unit prefab's own level; 0 when it could not be read.</summary>
    static int PrefabLevel(int guid)
    {
        // Zero is cached too, so a prefab whose level could not be read is not looked up again.
        if (_prefabLevel.TryGetValue(guid, out int v)) return v;
        v = 0;
        // Read from the unit's prefab entity; cached per prefab.
        try
        {
            var pcs = Ecs.Server.GetExistingSystemManaged<PrefabCollectionSystem>();
            if (pcs._PrefabGuidToEntityMap.TryGetValue(new PrefabGUID(guid), out var p) && Ecs.EM.Exists(p) && Ecs.Has<UnitLevel>(p)) v = Ecs.Read<UnitLevel>(p).Level._Value;
        }
        catch (Exception e) { Plugin.L.LogWarning($"PVESieges: couldn't read a unit's level: {e.Message}"); }
        return _prefabLevel[guid] = v;
    }

    /// <summary>
    /// Sets a unit's level, falling back to writing the field directly; a failure is logged once.
    /// </summary>
    static void SetLevel(Entity e, int level)
    {
        // A negative level leaves the unit unchanged.
        if (level < 0) return;
        if (!Ecs.Has<UnitLevel>(e)) return;
        try
        {
            var l = Ecs.Read<UnitLevel>(e);
            l.Level._Value = level;
            try { Ecs.Write(e, l); }
            catch { Ecs.WriteField<UnitLevel, int>(e, nameof(UnitLevel.Level), level); }
        }
        catch (Exception e2)
        {
            // The flag is static, so after the first failure later failures are silent for the
            // rest of the process.
            if (_setLevelWarned) return;
            _setLevelWarned = true;
            Plugin.L.LogWarning($"PVESieges: couldn't set raider levels: {e2.Message}");
        }
    }
    static string UnitName(string prefab)
    {
        // "CHAR_ChurchOfLight_Paladin" becomes "ChurchOfLight_Paladin", then "Church of
        // Light_Paladin", then "Church of Light Paladin".
        string n = prefab.StartsWith("CHAR_") ? prefab.Substring(5) : prefab;
        if (n == "Legion_Assassin") return "Exsanguinator";
        return n.Replace("ChurchOfLight", "Church of Light").Replace("Undead_", "")
                .Replace("_", " ").Trim();
    }

    // Modifiable floats are read and written at a raw offset; the (type index, offset) pair is cached per field.
    static (int, int) ModAt(Type comp, string field)
    {
        if (_modAt.TryGetValue((comp, field), out var ci)) return ci;
        var ct = ComponentType.ReadWrite(Il2CppType.From(comp));
        // The float's address is the field's offset within the component plus the offset of _Value
        // inside ModifiableFloat.
        int off = Marshal.OffsetOf(comp, field).ToInt32() + Marshal.OffsetOf<ModifiableFloat>("_Value").ToInt32();
        return _modAt[(comp, field)] = ((int)ct.TypeIndex, off);
    }
    unsafe static float ReadMod(Entity e, Type comp, string field)
    {
        var (ti, off) = ModAt(comp, field);
        // Reads through a read-only raw pointer; the entity must already have the component.
        return *(float*)((byte*)Ecs.EM.GetComponentDataRawRO(e, (TypeIndex)ti) + off);
    }
    unsafe static void WriteMod(Entity e, Type comp, string field, float v)
    {
        var (ti, off) = ModAt(comp, field);
        *(float*)((byte*)Ecs.EM.GetComponentDataRawRW(e, (TypeIndex)ti) + off) = v;
    }

    static void NameCaptain(Entity e)
    {
        try
        {
            // The Name field is written after the component is added if it was missing.
            var ct = ComponentType.ReadWrite(Il2CppType.Of<NameableInteractable>());
            if (!Ecs.EM.HasComponent(e, ct)) Ecs.EM.AddComponent(e, ct);
            Ecs.WriteField<NameableInteractable, FixedString64Bytes>(e, nameof(NameableInteractable.Name), new FixedString64Bytes("Raid Captain"));
        }
        catch (Exception ex) { Plugin.L.LogWarning($"PVESieges: naming the Raid Captain failed: {ex.Message}"); }
    }

    /// <summary>
    /// Maps heart level to a 0 to 4 tier: level 1 gives 0, level 5 or above gives 4, and 0 or below
    /// gives 0.
    /// </summary>
    static int HeartTier(int heartLevel) => Math.Clamp(heartLevel - 1, 0, 4);

    FactionRow PickFaction(int heartLevel)
    {
        string lvl = HeartTier(heartLevel).ToString();
        // HeartLevels is a comma list of tiers; when no faction lists the tier, factions with
        // MinHeartLevel 0 are used instead.
        var eligible = Sheets.Factions.Where(f => f.HeartLevels.Split(',').Any(x => x.Trim() == lvl)).ToList();
        if (eligible.Count == 0) eligible = Sheets.Factions.Where(f => f.MinHeartLevel == 0).ToList();
        int top = eligible.Max(f => f.MinHeartLevel);
        // Factions at the highest MinHeartLevel count double. With A (weight 3, min 0) and B
        // (weight 2, min 2), the total is 3 + 4 = 7, so a roll of 0 to 2 picks A and 3 to 6 picks
        // B.
        int total = eligible.Sum(f => f.Weight * (f.MinHeartLevel == top ? 2 : 1));
        int roll = _rng.Next(total);
        foreach (var f in eligible) { roll -= f.Weight * (f.MinHeartLevel == top ? 2 : 1); if (roll < 0) return f; }
        return eligible[0];
    }

    void StartSiege(Entity heart, Entity owner, float3 home, int level, int defenders, string why, FactionRow? forced = null)
    {
        // A forced faction from a V Blood debt, a waiting raid or a roll skips the weighted pick.
        var f = forced ?? PickFaction(level);
        var s = new Siege
        {
            Kind = why.Contains("V Blood") ? "vblood" : why.StartsWith("!siege") || why == "config test" ? "command" : "random",
            Heart = heart, Owner = owner, Home = home, Faction = f, Wave = 1,
            SheetMax = Math.Max(1, Sheets.Waves.Where(w => w.Faction == f.Id).Select(w => w.Wave).DefaultIfEmpty(1).Max()),
            WaveCount = Settings.B("AllAtOnce") ? 1 : Math.Clamp(Settings.I("Waves"), 1, 10),
            Phase = Phase.Warning, PhaseEnds = Now + Settings.F("WarningSeconds") * (0.67f + (float)_rng.NextDouble() * 0.66f),
            Level = level,
        };

        // The first march check comes within a third of a second.
        s.NextMarch = Now + (float)_rng.NextDouble() * 0.33f;
        // Treants come in an exact number at a time.
        if (f.Id == "treants") s.WaveSize = Math.Max(1, Settings.I("TreantWaveSize"));
        _sieges.Add(s);
        if (heart != Entity.Null)
        {
            // Records this night for the castle.
            _lastSiegeNight[Key(heart)] = _night;
            // The heart's active event is saved before the siege changes anything.
            s.HeartEventBefore = Ecs.Read<CastleHeart>(heart).ActiveEvent;
        }
        // Seconds are truncated toward zero before replacing the {s} placeholder in the faction's
        // warning text.
        int secs = (int)(s.PhaseEnds - Now);
        Tell(s, f.Warning.Replace("{s}", secs.ToString()));
        Plugin.L.LogInfo($"PVESieges: siege started ({why}) faction={f.Id} heartLevel={level} defenders={defenders} waves={s.WaveCount}");
    }
}
