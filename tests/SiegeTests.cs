/*
 * Drives whole sieges through scripted runs. Run writes the regular and advanced settings, each
 * given as newline-separated lines, plays a script of player, castle, clock and chat steps on its
 * own Server, and returns the log text that each test searches. Night and AnaAtHome are shared
 * set-ups. The tests cover which raids start, how waves are sized, and how a siege ends.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace CastleSieges.Tests;

public class SiegeTests
{
    // The clock: a turn counts after 15 s, the first reading only seeds it.
    const string Night = "run 20\nnight\nrun 20\n";
    /// <summary>
    /// An admin stands on her own castle, then 20 s pass, so the clock is seeded and a turn counted
    /// before the test's own steps.
    /// </summary>
    const string AnaAtHome = "player Ana admin at 0 0 0\ncastle Ana at 0 0 0\nrun 20\n";

    static string Run(string regular, string advanced, string script)
    {
        using var server = new Server();
        // Splitting on \n turns each argument into one setting line; an empty argument becomes a
        // single empty line.
        server.Settings(Server.Regular(regular.Split('\n')) + Server.Advanced(advanced.Split('\n')));
        return server.Run(script);
    }

    [Fact]
    public void NightfallRaidsCastlesWithSomeoneHomeAndWaitsForTheAway()
    {
        // Ana stands on her level 1 castle, while Bo is 200 m from his level 2 castle. At
        // nightfall only Ana's siege starts, and Bo's raid waits. NightFactions is read by heart
        // level: dunley for level 1, skeletons for level 2. Moving Bo home then starts his waiting
        // raid.
        var output = Run("NightChance = 1\nTreantRaidChance = 0\nNightStartDelaySeconds = 0\nNightFactions = dunley,skeletons", "ShowRaidMessages = true",
            "player Ana at 0 0 0\nplayer Bo at 500 0 0\ncastle Ana level 1 at 0 0 0\ncastle Bo level 2 at 300 0 0\n" + Night + "move Bo 300 0 0\nrun 12\n");
        Assert.Contains("siege started (night) faction=dunley heartLevel=1 defenders=1", output);
        Assert.Contains("[chat Bo] <color=#c0392b>[Castle Siege]</color> The Restless Dead are coming for your castle. They will march on it when you return home.", output);
        // The 1 is Bo's raid, the only castle with nobody home.
        Assert.Contains("1 raid(s) rolled for castles with nobody home; they wait until someone gets back.", output);
        Assert.Contains("siege started (night, waited for you to come home) faction=skeletons heartLevel=2", output);
    }

    [Fact]
    public void RaidRollsFollowTheirChancesWithTreantsFirst()
    {
        // Nightfall with NightChance 0 brings nothing; sunrise with DayChance 1 does.
        var output = Run("NightChance = 0\nDayChance = 1\nTreantRaidChance = 0\nNightStartDelaySeconds = 0", "", AnaAtHome + Night + "day\nrun 20\n");
        Assert.Single(Regex.Matches(output, "siege started"));
        Assert.Contains("siege started (day) faction=", output);
        // The treant roll comes before the night roll, and its waves have TreantWaveSize raiders.
        output = Run("NightChance = 1\nTreantRaidChance = 1\nTreantWaveSize = 1\nNightStartDelaySeconds = 0\nWarningSeconds = 1", "", AnaAtHome + Night + "run 5\n");
        Assert.Contains("siege started (night (treants)) faction=treants", output);
        Assert.Contains("wave 1/3 attacking with 1 units.", output);
    }

    [Fact]
    public void TestSiegeStartsOncePerCastle()
    {
        // The test siege starts during the set-up's 20 s. After !siegestop ends it, 30 more
        // seconds pass, and Single shows no second test siege began for the same castle.
        var output = Run("", "TestSiegeAfterSeconds = 3", AnaAtHome + "say Ana !siegestop\nrun 30\n");
        Assert.Contains("siege started (config test) faction=", output);
        Assert.Contains("stopped by Ana.", output);
        Assert.Single(Regex.Matches(output, "config test"));
    }

    [Fact]
    public void VBloodKillSendsTheBossFactionWhenTheKillerIsHome()
    {
        // Ana makes the first kill 300 m from her castle, so the militia raid waits. The second id
        // has no faction and raises no raid. Walking home then starts the waiting siege.
        var output = Run("VBloodRaidChance = 1", "ShowRaidMessages = true",
            "player Ana at 300 0 0\ncastle Ana at 0 0 0\nrun 20\nvblood Ana -29797003\nvblood Ana 12345\nrun 3\nmove Ana 0 0 0\nrun 12\n");
        Assert.Contains("a V Blood (militia_guard_vblood) was slain; raid roll", output);
        Assert.Contains("militia will raid the clan's castle when one of them is home.", output);
        Assert.Contains("[chat Ana] <color=#c0392b>[Castle Siege]</color> Word of your kill spreads. The Militia will march on your castle when you return home.", output);
        Assert.Contains("a V Blood (12345) was slain; it has no faction to raid for: no raid.", output);
        Assert.Contains("siege started (V Blood kill) faction=militia", output);
    }

    [Fact]
    public void SiegeWarnsSendsWavesBlowsTheDoorAndTakesTheHeart()
    {
        // The short warning and heart hold let the full course of warning, waves, broken door and
        // lost heart fit inside 60 s.
        var output = Run("WarningSeconds = 2\nHeartHoldSeconds = 5", "DebugLog = true\nShowRaidMessages = true", AnaAtHome + "say Ana !siege bandits\nrun 60\n");
        Assert.Contains("a bandit gang is coming to loot your castle! They attack in", output);
        Assert.Contains("outside your plot", output);
        Assert.Contains("[chat Ana] <color=#d9a441>[Castle Siege]</color> Wave 1 of 3: 5 Bandits attack!", output);
        Assert.Contains("broke a gate door", output);
        Assert.Contains("the bandits took the heart; siege lost.", output);
        Assert.Contains("They hold your castle heart. The siege is lost.", output);
    }

    [Fact]
    public void BeatingTheWavesWinsAndTheCaptainDropsSpoilsPerDefender()
    {
        // Ana and Bo, both in clan Reds, defend. Killing the captain first and then the other
        // raiders ends the single wave in victory.
        var output = Run("WarningSeconds = 2\nWaves = 1", "ShowRaidMessages = true",
            "player Ana admin clan Reds at 0 0 0\nplayer Bo clan Reds at 3 0 0\ncastle Ana at 0 0 0\nrun 20\nsay Ana !siege bandits\nrun 6\nkill captain\nrun 1\nkill raiders\nrun 3\n");
        Assert.Matches(@"Raid Captain \(Bandit \w+\) has fallen!", output);
        // A share per defender: bandits drop materials and shards, named in chat.
        Assert.Equal(4, Regex.Matches(output, @"\[drop\] \d+ x -?\d+ at").Count);
        Assert.Contains("[chat Bo] <color=#d9a441>[Castle Siege]</color> The Raid Captain dropped its spoils where it fell!", output);
        // Group 2 is the text after the |, and Ana is expected to get it as chat. TrimEnd removes
        // a trailing \r or spaces that .+ picked up.
        var shares = Regex.Match(output, @"Raid Captain loot \(bandits, raid level \d+, difficulty \d, 2 share\(s\)\): (.+) \| (.+)");
        Assert.True(shares.Success);
        Assert.Contains("[chat Ana] <color=#d9a441>[Castle Siege]</color> " + shares.Groups[2].Value.TrimEnd(), output);
        Assert.Contains("VICTORY over bandits.", output);
    }

    [Fact]
    public void SiegeEndsOnTimeLimitFallenDefendersAndOfflineClan()
    {
        // A 1000 s heart hold keeps the heart from being taken, so only the ending under test can
        // finish the siege.
        const string regular = "WarningSeconds = 2\nWaves = 1\nWaveTimeLimitSeconds = 10\nHeartHoldSeconds = 1000";
        const string start = AnaAtHome + "say Ana !siege bandits\n";
        // No raider near a player (ChaseRange 1), so the clock runs out.
        Assert.Contains("wave 1 timed out with 10 attackers left.", Run(regular, "ChaseRange = 1", start + "run 20\n"));
        // Killing Ana, the only defender, ends the siege before the 10 s wave limit can run out.
        var output = Run(regular, "", start + "run 6\nkill Ana\nrun 3\n");
        Assert.Contains("all 1 defender(s) and their servants fell; the bandits win.", output);
        Assert.DoesNotContain("timed out", output);
        // Ana going offline instead of dying calls the siege off, and no defeat line is written.
        output = Run(regular, "", start + "run 6\nleave Ana\nrun 3\n");
        Assert.Contains("siege by bandits called off: the castle's owner and clan are all offline.", output);
        Assert.DoesNotContain("fell;", output);
    }

    [Fact]
    public void WaveSizesFollowSettingsDefendersAndTheSiegeCommand()
    {
        const string two = "player Ana admin clan Reds at 0 0 0\nplayer Bo clan Reds at 3 0 0\ncastle Ana at 0 0 0\nrun 20\n";
        const string regular = "WarningSeconds = 1\nWaveSeconds = 3\nHeartHoldSeconds = 1000\nWave1Size = 2\nWave2Size = 3\nWave3Size = 4";
        // Two defenders: ExtraRaidersPerDefender (3) more in each wave; the captain is one of wave 3's.
        var output = Run(regular, "DebugLog = true\nShowRaidMessages = true", two + "say Ana !siege bandits\nrun 20\n");
        // The two defenders add 3 to each wave, so the sizes 2, 3 and 4 from the settings become
        // 5, 6 and 7.
        Assert.Contains("[chat Ana] <color=#d9a441>[Castle Siege]</color> Wave 1 of 3: 5 Bandits attack!", output);
        Assert.Contains("Wave 2 of 3: 6 Bandits attack!", output);
        Assert.Contains("Final wave! 7 Bandits storm the castle!", output);
        // FodderPercentWave1 100: only fodder (thug, hunter) in wave 1.
        Assert.Matches(@"wave 1 units: (\d+x Bandit_(Thug|Hunter) lvl \d+, )*\d+x Bandit_(Thug|Hunter) lvl \d+ \(", output);
        // !siege bandits 5: five in every wave, whatever the settings and defenders.
        output = Run(regular, "ShowRaidMessages = true", two + "say Ana !siege bandits 5\nrun 20\n");
        // The count after the faction overrides both the size settings and the defender extras, as
        // the three waves of 5 show.
        Assert.Contains("[chat Ana] Siege called: 5 raiders in every wave.", output);
        Assert.Contains("Wave 1 of 3: 5 Bandits attack!", output);
        Assert.Contains("Wave 2 of 3: 5 Bandits attack!", output);
        Assert.Contains("Final wave! 5 Bandits storm the castle!", output);
    }

    [Fact]
    public void RandomizeWavesOffUsesTheSheetLineUp()
    {
        // Bandits' wave 1 on the sheet: 5 thugs, 4 deadeyes, 2 hunters; 7 of 11 are fodder.
        var output = Run("WarningSeconds = 1\nWave1Size = 0\nFodderPercentWave1 = 63.64", "DebugLog = true\nRandomizeWaves = false", AnaAtHome + "say Ana !siege bandits\nrun 5\n");
        // The expected order lists the fodder types, thugs and hunters, before the deadeyes.
        Assert.Matches(@"wave 1 units: 5x Bandit_Thug lvl \d+, 2x Bandit_Hunter lvl \d+, 4x Bandit_Deadeye lvl \d+ \(", output);
    }

    [Fact]
    public void NightFactionsPickByHeartLevelAndBlanksPickAnUnlockedFaction()
    {
        var script = "";
        // Five players each stand on their own castle, with heart levels 1 to 5, 400 m apart.
        for (int l = 1; l <= 5; l++) script += $"player A{l} at {l * 400} 0 0\ncastle A{l} level {l} at {l * 400} 0 0\n";
        // By heart level the list reads: 1 militia, 2 blank, 3 dunley, 4 ghosts, 5 blank (the
        // trailing comma). For each blank level the regexes below accept several possible
        // factions.
        var output = Run("NightChance = 1\nTreantRaidChance = 0\nNightStartDelaySeconds = 0\nNightFactions = militia,,dunley,ghosts,", "", script + Night);
        Assert.Contains("siege started (night) faction=militia heartLevel=1 ", output);
        Assert.Matches(@"siege started \(night\) faction=(bandits|skeletons) heartLevel=2 ", output);
        Assert.Contains("siege started (night) faction=dunley heartLevel=3 ", output);
        Assert.Contains("siege started (night) faction=ghosts heartLevel=4 ", output);
        Assert.Matches(@"siege started \(night\) faction=(army|legion|venom) heartLevel=5 ", output);
    }
}
