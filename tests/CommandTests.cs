/*
 * Drives the plugin's chat commands end to end through a Server: settings built with
 * Server.Regular or Server.Advanced, then a newline-separated script of host commands (player,
 * castle, say, move, run, night, kill, ground), then assertions on the returned text. Chat replies
 * appear as "[chat NAME]" lines, and "[host] N killed" comes from the host's kill command, so it
 * counts the spawned units still standing. Player and castle positions are chosen so that someone
 * is, or is not, standing at their castle, which decides the "nobody home" and "Go home first"
 * cases. Each configuration gets its own Server, disposed at the end of its using scope.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace CastleSieges.Tests;

public class CommandTests
{
    /// <summary>
    /// Counts non-overlapping regex matches, so callers escape brackets and parentheses, as in
    /// @"\[host\] 0 killed".
    /// </summary>
    static int Count(string output, string pattern) => Regex.Matches(output, pattern).Count;

    [Fact]
    public void SiegeOnOwnCastleWarnsThenSendsWaves()
    {
        using var server = new Server();
        // WarningSeconds = 3 keeps the warning short enough that "run 8" reaches the first wave.
        // The single \d in the warning pattern below relies on this.
        server.Settings(Server.Regular("WarningSeconds = 3"));
        // Messages are switched on with !siegemsg first, so the chat warning and wave lines reach
        // Ana. "run 20" comes before any command in these scripts.
        var output = server.Run("player Ana admin at 0 0 0\ncastle Ana level 2 at 0 0 0\nrun 20\nsay Ana !siegemsg on\nrun 1\nsay Ana !siege 7 militia\nrun 8\n");
        Assert.Matches(@"\[chat Ana\] .*a militia muster marches on your castle! They attack in \d seconds\.", output);
        // heartLevel=2 comes from "castle ... level 2", and defenders=1 is Ana alone at her
        // castle. The 7 from "!siege 7" becomes the raider count per wave.
        Assert.Contains("siege started (!siege) faction=militia heartLevel=2 defenders=1 waves=3", output);
        Assert.Contains("[chat Ana] Siege called: 7 raiders in every wave.", output);
        Assert.Contains("[Castle Siege]</color> Wave 1 of 3: 7 Militia attack!", output);
    }

    [Fact]
    public void SiegeRefusals()
    {
        using var server = new Server();
        // Bo is not an admin. Cy is an admin but stands at x 400 while his castle is at x 600, so
        // he is refused as not at home.
        var output = server.Run("player Ana admin at 0 0 0\nplayer Bo at 200 0 0\nplayer Cy admin at 400 0 0\n" +
            "castle Ana at 0 0 0\ncastle Bo at 200 0 0\ncastle Cy at 600 0 0\nrun 20\n" +
            "say Bo !siege\nsay Cy !siege\nsay Ana !siege xyz\nsay Ana !siegeoptout\nrun 1\nsay Ana !siege\nsay Ana !siegeoptin\nrun 1\n" +
            "say Ana !siege bandits\nrun 1\nsay Ana !siege\nrun 1\n");
        Assert.Contains("[chat Bo] Only admins can call a siege", output);
        Assert.Contains("[chat Cy] Go home first", output);
        Assert.Contains("[chat Ana] Unknown faction 'xyz'. Try: bandits, skeletons", output);
        Assert.Contains("[chat Ana] Your clan has opted out of raids.", output);
        Assert.Contains("[chat Ana] Your castle is already under siege!", output);
        // Exactly one start proves every refusal above started nothing.
        Assert.Equal(1, Count(output, "siege started"));

        using var off = new Server();
        // ChatCommand = false turns off both !siege and !siegestop, each with its own reply.
        off.Settings(Server.Advanced("ChatCommand = false"));
        output = off.Run("player Ana admin at 0 0 0\ncastle Ana at 0 0 0\nrun 20\nsay Ana !siege\nsay Ana !siegestop\nrun 1\n");
        Assert.Contains("[chat Ana] The !siege command is turned off on this server.", output);
        Assert.Contains("[chat Ana] Siege commands are turned off on this server.", output);

        using var open = new Server();
        // With ChatCommandAdminOnly = false a non-admin may call a plain siege. Setting a raider
        // count and targeting every castle still stay admin-only, and both refusals here leave no
        // siege started.
        open.Settings(Server.Advanced("ChatCommandAdminOnly = false"));
        output = open.Run("player Bo at 0 0 0\ncastle Bo at 0 0 0\nrun 20\nsay Bo !siege 5\nsay Bo !siege all\nrun 1\n");
        Assert.Contains("[chat Bo] Only admins can set the number of raiders.", output);
        Assert.Contains("[chat Bo] Only admins can call a siege on every castle", output);
        Assert.DoesNotContain("siege started", output);
    }

    [Fact]
    public void SiegeAllHitsEveryCastleWithSomeoneHome()
    {
        using var server = new Server();
        server.Settings(Server.Regular("WarningSeconds = 3"));
        // Ana and Bo stand at their castles (x 0 and 200), but Cy stands at x 900 while his castle
        // is at x 400. So "!siege all" hits 2 castles and skips 1.
        var output = server.Run("player Ana admin at 0 0 0\nplayer Bo at 200 0 0\nplayer Cy at 900 0 0\n" +
            "castle Ana at 0 0 0\ncastle Bo at 200 0 0\ncastle Cy at 400 0 0\nrun 20\n" +
            "say Ana !siege all venom 4\nrun 6\nsay Ana !siege all\nrun 1\n");
        Assert.Contains("[chat Ana] Sieges called on 2 castle(s), 1 skipped (nobody home).", output);
        Assert.Equal(2, Count(output, @"siege started \(!siege all\) faction=venom"));
        Assert.Equal(2, Count(output, "wave 1/3 attacking with 4 units"));
        // The second "!siege all" finds both earlier sieges still running and Cy still away: 0
        // called, 2 already under siege, 1 skipped.
        Assert.Contains("[chat Ana] Sieges called on 0 castle(s), 2 already under siege, 1 skipped (nobody home).", output);
    }

    [Fact]
    public void SiegeStopEndsOneOrAllAndDespawnsRaiders()
    {
        using var server = new Server();
        server.Settings(Server.Regular("WarningSeconds = 3"));
        var output = server.Run("player Ana admin at 0 0 0\nplayer Bo at 200 0 0\ncastle Ana at 0 0 0\ncastle Bo at 200 0 0\nrun 20\n" +
            "say Ana !siegestop\nsay Ana !siege bandits\nrun 8\nsay Bo !siegestop\nsay Ana !siegestop\nrun 1\nkill raiders\n" +
            "say Ana !siege all\nrun 8\nsay Ana !siegestop all\nrun 1\nkill raiders\n");
        Assert.Contains("[chat Ana] No siege is going on.", output);
        Assert.Contains("[chat Bo] Only admins can stop a siege", output);
        Assert.Contains("wave 1/3 attacking with 5 units", output);
        Assert.Contains("siege by bandits stopped by Ana.", output);
        Assert.Contains("[chat Ana] Stopped the siege by Bandits.", output);
        Assert.Contains("[chat Ana] Stopped 2 sieges.", output);
        // One "0 killed" after the single stop and one after "!siegestop all".
        Assert.Equal(2, Count(output, @"\[host\] 0 killed"));
    }

    [Fact]
    public void SiegeStopByNonAdminOnlyNearby()
    {
        using var server = new Server();
        // Settings strings are concatenated, so Regular and Advanced options apply together.
        server.Settings(Server.Regular("WarningSeconds = 3") + Server.Advanced("ChatCommandAdminOnly = false"));
        var output = server.Run("player Ana at 0 0 0\nplayer Bo at 200 0 0\ncastle Ana at 0 0 0\ncastle Bo at 200 0 0\nrun 20\n" +
            "say Ana !siege militia\nsay Bo !siege venom\nrun 1\nmove Bo 400 0 0\nsay Bo !siegestop all\nsay Bo !siegestop\nrun 1\nmove Ana 150 0 0\nsay Ana !siegestop\nrun 1\n");
        Assert.Contains("[chat Bo] There's no siege on your castle.", output);
        Assert.Contains("[chat Bo] Only admins can stop every siege", output);
        Assert.Contains("siege by venom stopped by Ana.", output);
        Assert.DoesNotContain("siege by militia stopped", output);
    }

    [Fact]
    public void OptOutSkipsNightRaidsAndTurnsBackWaitingOnes()
    {
        using var server = new Server();
        // NightChance = 1 and NightStartDelaySeconds = 0 make every night roll a raid at once for
        // each castle. TreantRaidChance = 0 rules out the other raid kind.
        server.Settings(Server.Regular("NightChance = 1", "TreantRaidChance = 0", "NightStartDelaySeconds = 0"));
        var output = server.Run("player Ana at 0 0 0\nplayer Bo at 200 0 0\nplayer Cy at 900 0 0\n" +
            "castle Ana at 0 0 0\ncastle Bo at 200 0 0\ncastle Cy at 400 0 0\nsay Ana !siegeoptout\nrun 20\nnight\nrun 25\n" +
            "say Cy !siegeoptout\nrun 1\nmove Cy 400 0 0\nrun 5\nsay Ana !siegeoptin\nrun 1\n");
        Assert.Contains("[chat Ana] <color=#c0392b>[Castle Siege]</color> You are opted out of raids until the server restarts.", output);
        Assert.Contains("1 raid(s) rolled for castles with nobody home", output);
        Assert.Contains("[chat Cy] <color=#c0392b>[Castle Siege]</color> You are opted out of raids until the server restarts. The raid that was coming turns back.", output);
        Assert.Contains("[chat Ana] <color=#c0392b>[Castle Siege]</color> You take part in raids again.", output);
        Assert.Equal(1, Count(output, "siege started")); // Bo's only

        using var off = new Server();
        // AllowOptOut = false makes !siegeoptout answer with a refusal instead of opting out.
        off.Settings(Server.Advanced("AllowOptOut = false"));
        output = off.Run("player Ana at 0 0 0\nsay Ana !siegeoptout\nrun 1\n");
        Assert.Contains("[chat Ana] <color=#c0392b>[Castle Siege]</color> Opting out of raids is turned off on this server.", output);
    }

    [Fact]
    public void SiegeMsgShowsOrHidesRaidMessages()
    {
        using var server = new Server();
        server.Settings(Server.Regular("WarningSeconds = 3"));
        // A bare !siegemsg toggles: the first call here shows messages and the second ("off")
        // hides them. The 8 s run after "off" covers wave 1 with WarningSeconds = 3. Wave 1 is
        // therefore logged ("wave 1/3 attacking") but not chatted ("Wave 1 of 3"), while wave 2
        // arrives after "on".
        var output = server.Run("player Ana admin at 0 0 0\ncastle Ana at 0 0 0\nrun 20\nsay Ana !siegemsg\nrun 1\nsay Ana !siege bandits\nrun 1\n" +
            "say Ana !siegemsg off\nrun 8\nsay Ana !siegemsg on\nrun 30\n");
        Assert.Contains("[chat Ana] <color=#c0392b>[Castle Siege]</color> Raid messages shown until the server restarts. Type !siegemsg to hide them.", output);
        Assert.Contains("[chat Ana] <color=#c0392b>[Castle Siege]</color> Raid messages hidden until the server restarts. Type !siegemsg to show them.", output);
        Assert.Matches(@"\[chat Ana\] .*a bandit gang is coming", output);
        Assert.Contains("wave 1/3 attacking", output);
        Assert.DoesNotContain("Wave 1 of 3", output);
        Assert.Contains("[Castle Siege]</color> Wave 2 of 3", output);
    }

    [Fact]
    public void SiegeTerrainMapsTheGroundForAdminsOnly()
    {
        using var server = new Server();
        server.Settings(Server.Advanced("ChatCommandAdminOnly = false"));
        // The blocked rectangle spans x 2..6 and z -3..1 (5 x 5 = 25 m², corners included). The
        // raised one spans x -8..-4 at height 2.
        var output = server.Run("player Ana admin at 0 0 0\nplayer Bo at 5 0 0\nground 2 -3 6 1 0 blocked\nground -8 -3 -4 1 2\nrun 2\nsay Ana !siege terrain\nsay Bo !siege terrain\nsay Bo !siege pieces\nsay Bo !siege vfx\nrun 1\n");
        Assert.Contains("PVESieges: terrain round (0, 0) (41 x 41 m, north up; ground under you 0.0 m)", output);
        // The map is 41 columns (x -20..20) by 41 rows. The five rows z -3..1 hold the two
        // rectangles, leaving 41 - 5 = 36 plain rows.
        Assert.Equal(36, Count(output, @"PVESieges: terrain \| ={41}"));
        // In a row with the rectangles: 12 '=' for x -20..-9, 5 '^' for -8..-4, 5 '=' for -3..1, 5
        // 'X' for 2..6, then 14 '=' for 7..20, 41 in all. Ana's own row breaks this pattern,
        // leaving 4.
        Assert.Equal(4, Count(output, @"PVESieges: terrain \| ={12}\^{5}={5}X{5}={14}"));
        // Ana's row at z 0 puts '@' at column 21, which is x 0, inside the middle '=' run.
        Assert.Contains("PVESieges: terrain | ============^^^^^===@=XXXXX==============", output);
        Assert.Contains("[chat Ana] Terrain map round you (41 x 41 m) is in the server log: the ground under you is at 0.0 m; 25 m² water, rock, cliff or trees", output);
        Assert.Contains("[chat Bo] Only admins can read the terrain.", output);
        Assert.Contains("[chat Bo] Only admins can list pieces.", output);
        Assert.Contains("[chat Bo] Only admins can preview the effect.", output);
    }

    [Fact]
    public void SiegePiecesListsWhatTheRaidSees()
    {
        using var server = new Server();
        // Ana stands at (0, 0, -12), on the south wall line of the castle at the origin. The door
        // (x -2) and the wall segment at x 2 are each 2.0 m away and 4.0 x 0.5 m, from the host's
        // half-sizes of 2 and 0.25. Moving to (100, 0, 100) leaves nothing within 4 m.
        var output = server.Run("player Ana admin at 0 0 -12\ncastle Ana at 0 0 0\nrun 2\nsay Ana !siege pieces\nrun 1\nmove Ana 100 0 100\nsay Ana !siege pieces\nrun 1\n");
        Assert.Contains("[chat Ana] 0: door, breakable; 4.0 x 0.5 m, 2.0 m away", output);
        Assert.Contains("[chat Ana] 0: wall, breakable; 4.0 x 0.5 m, 2.0 m away", output);
        Assert.Contains("PVESieges: [pieces] 0: door, breakable", output);
        Assert.Contains("[chat Ana] No castle pieces within 4 m of you.", output);
    }

    [Fact]
    public void SiegeVfxPlaysTheHeartLostEffect()
    {
        using var server = new Server();
        // The effect is an entity made from its prefab; the stand-in's `kill raiders` counts it while it stands.
        var output = server.Run("player Ana admin at 0 0 0\ncastle Ana at 0 0 0\nrun 2\nsay Ana !siege vfx fountain\nrun 1\nkill raiders\n" +
            "say Ana !siege vfx 12345\nsay Ana !siege vfx nope\nrun 1\n");
        Assert.Contains("[chat Ana] Playing fountain: the Blood Fountain's eruption (-1830781170). To use it when raiders take a heart, set HeartLostEffect = -1830781170.", output);
        Assert.Contains("[host] 1 killed", output);
        Assert.Contains("[chat Ana] Playing effect 12345.", output);
        Assert.Contains("[chat Ana] Unknown effect 'nope'. Try: crimsonnova, bloodsoul, feeddracula, ringofblood, fountain, or a prefab id.", output);
        Assert.DoesNotContain("effect failed", output);
    }

    [Fact]
    public void OptOutIsPerClan()
    {
        using var server = new Server();
        server.Settings(Server.Regular("NightChance = 1", "TreantRaidChance = 0", "NightStartDelaySeconds = 0") + Server.Advanced("ShowRaidMessages = true"));
        // Ana and Bo share clan Reds; Cy is clanless at his own castle. Bo's opt-out covers the
        // whole clan, so only Cy's castle gets the night raid and only Cy sees "They attack in".
        var output = server.Run("player Ana clan Reds at 0 0 0\nplayer Bo clan Reds at 200 0 0\nplayer Cy admin at 400 0 0\n" +
            "castle Ana at 0 0 0\ncastle Bo at 200 0 0\ncastle Cy at 400 0 0\nsay Bo !siegeoptout\nrun 20\nnight\nrun 25\n" +
            "say Cy !siege all\nsay Cy !siegeoptout\nsay Ana !siegeoptin\nrun 1\n");
        Assert.Contains("[chat Bo] <color=#c0392b>[Castle Siege]</color> Your clan is opted out of raids until the server restarts.", output);
        Assert.Contains("Bo opted their clan out of raids.", output);
        Assert.Matches(@"\[chat Cy\] .*They attack in", output);
        Assert.DoesNotMatch(@"\[chat (Ana|Bo)\] .*They attack in", output);
        Assert.Equal(1, Count(output, @"siege started \(night\)"));
        Assert.Contains("[chat Cy] Sieges called on 0 castle(s), 1 already under siege, 2 skipped (opted out).", output);
        Assert.Contains("[chat Cy] <color=#c0392b>[Castle Siege]</color> You are opted out of raids until the server restarts. The raid under way still plays out.", output);
        Assert.Contains("[chat Ana] <color=#c0392b>[Castle Siege]</color> Your clan takes part in raids again.", output);
    }

    [Fact]
    public void MessageChoiceIsPerPlayerOverTheDefault()
    {
        using var server = new Server();
        server.Settings(Server.Advanced("ShowRaidMessages = true"));
        // ShowRaidMessages = true is the default here, and Bo's bare !siegemsg hides messages for
        // him alone. Ana, a clan mate 5 m away, still sees the bandit warning while Bo does not.
        var output = server.Run("player Ana admin clan Reds at 0 0 0\nplayer Bo clan Reds at 5 0 0\ncastle Ana at 0 0 0\nrun 20\nsay Bo !siegemsg\nrun 1\nsay Ana !siege bandits\nrun 1\n");
        Assert.Contains("[chat Bo] <color=#c0392b>[Castle Siege]</color> Raid messages hidden until the server restarts.", output);
        Assert.Matches(@"\[chat Ana\] .*a bandit gang is coming", output);
        Assert.DoesNotMatch(@"\[chat Bo\] .*a bandit gang is coming", output);
    }
}
