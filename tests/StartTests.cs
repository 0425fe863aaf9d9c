/*
 * Checks start-up and the mod's life cycle: loading on the server, doing nothing on a game client,
 * standing down when an older copy is loaded, help text filtered by rights and settings, the
 * delayed welcome, timing reports, and removing its patches on unload. Each test runs a script
 * through Server.Run, sometimes with extra arguments, and checks the log or the settings
 * directory.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CastleSieges.Tests;

public class StartTests
{
    [Fact]
    public void ServerStartWritesSettingsHooksAndTicks()
    {
        using var server = new Server();
        var output = server.Run("player Ana admin\nsay Ana !siegehelp\nrun 1\n");
        // The counts are the totals that loading is expected to report.
        Assert.Contains("server loaded (11 factions, 78 unit types, 118 wave rows)", output);
        Assert.Contains("server world found, siege director running", output);
        Assert.Contains("[chat Ana] !siegehelp - this list", output);
        var cfg = File.ReadAllText(Path.Combine(server.Config, "PVESieges.cfg"));
        Assert.Contains("[Castle Sieges]", cfg);
        Assert.Contains("[Castle Sieges - Advanced (only change these if you know what you are doing)]", cfg);
    }

    [Fact]
    public void GameClientDoesNothing()
    {
        using var server = new Server();
        // The --client argument runs as a game client. Only one PVESieges line may appear, and the
        // Config directory must not be created, so no settings are written.
        var output = server.Run("run 2\n", "--client");
        Assert.Contains("PVESieges: game client: nothing to do here; sieges run on the server.", output);
        Assert.Single(Regex.Matches(output, "PVESieges: "));
        Assert.False(Directory.Exists(server.Config));
    }

    [Fact]
    public void OlderCopyLoadedKeepsThisOneOffButMigrates()
    {
        using var server = new Server();
        server.Settings(Server.Regular("Waves = 4"), "lorviro.castlesieges.cfg");
        // With --loaded naming the older id, the mod warns and stays off: there are no chat
        // replies and no director. The old file is still moved, as the Waves = 4 check shows.
        var output = server.Run("player Ana admin\nsay Ana !siegehelp\nrun 2\n", "--loaded", "lorviro.castlesieges");
        Assert.Contains("[Warning: PVESieges] PVESieges: an older copy of this mod (1.0.0, id lorviro.castlesieges) is loaded as well", output);
        Assert.DoesNotContain("[chat Ana]", output);
        Assert.DoesNotContain("siege director running", output);
        Assert.Contains("Waves = 4", File.ReadAllText(Path.Combine(server.Config, "PVESieges.cfg")));
    }

    [Fact]
    public void HelpListsWhatThePlayerMayUse()
    {
        using var server = new Server();
        // Ana is an admin and Bo is not, so the admin-only lines must reach only Ana.
        var output = server.Run("player Ana admin\nplayer Bo\nsay Ana !siegehelp\nsay Bo !siege help\nrun 1\n");
        Assert.Contains("[chat Ana] !siege all [faction] - a siege on every castle", output);
        Assert.Contains("[chat Ana] Factions: ", output);
        Assert.Contains("[chat Bo] !siegemsg [on|off]", output);
        Assert.Contains("[chat Bo] !siegeoptout / !siegeoptin", output);
        Assert.Contains("[chat Bo] !siegehelp - this list", output);
        Assert.DoesNotContain("[chat Bo] !siege [faction]", output);
        Assert.DoesNotContain("[chat Bo] Factions: ", output);

        // New settings are written to the same server before the next run. Once the admin-only
        // rule is lifted, Bo sees the siege commands. With opt-out off, its commands leave the
        // help.
        server.Settings(Server.Advanced("ChatCommandAdminOnly = false", "AllowOptOut = false"));
        output = server.Run("player Bo\nsay Bo !siegehelp\nrun 1\n");
        Assert.Contains("[chat Bo] !siege [faction] - call a siege", output);
        Assert.Contains("[chat Bo] Factions: ", output);
        Assert.DoesNotContain("!siege all", output);
        Assert.DoesNotContain("!siegeoptout", output);

        // With ChatCommand off, the siege commands vanish even for an admin, but !siegehelp still
        // answers.
        server.Settings(Server.Advanced("ChatCommand = false"));
        output = server.Run("player Ana admin\nsay Ana !siegehelp\nrun 1\n");
        Assert.Contains("[chat Ana] !siegehelp - this list", output);
        Assert.DoesNotContain("[chat Ana] !siege [faction]", output);
        Assert.DoesNotContain("[chat Ana] !siege all", output);
    }

    [Fact]
    public void WelcomeComesAFewSecondsAfterJoining()
    {
        using var server = new Server();
        // Bo joins at 6 s and only 7 s follow, too early for his welcome. Ana's 13 s are enough
        // for hers.
        var output = server.Run("player Ana\nrun 6\nplayer Bo\nrun 7\n");
        Assert.Contains("[chat Ana] <color=#c0392b>[Castle Siege]</color> This server has castle raids. Type <color=#f1c40f>!siegehelp</color>", output);
        Assert.DoesNotContain("[chat Bo]", output); // 7 s in: not yet

        server.Settings(Server.Advanced("WelcomeMessage = false"));
        // This gives the same 13 s in which Ana was welcomed above, so the silence comes from the
        // setting.
        Assert.DoesNotContain("[chat Ana]", server.Run("player Ana\nrun 13\n"));
    }

    [Fact]
    public void DebugLogReportsTimingsEachMinuteAndSpikes()
    {
        using var server = new Server();
        // SpikeMs 0 makes every frame count as a spike, so a spike line must appear. 62 s is
        // enough for one 60 s report.
        server.Settings(Server.Advanced("DebugLog = true", "SpikeMs = 0"));
        var output = server.Run("run 62\n");
        Assert.Matches(@"\[ms\] last 60 s: [\d.]+ ms in all over \d+ frames", output);
        Assert.Contains("PVESieges: [ms] spike: the mod took ", output);
        Assert.Contains("PVESieges: [ms] since start: highest generator", output);
    }

    [Fact]
    public void UnloadRemovesItsPatches()
    {
        using var server = new Server();
        // One second of running is enough; the host reports the patch count when the mod is
        // unloaded.
        Assert.Contains("[host] unloaded; methods still patched: 0", server.Run("run 1\n"));
    }
}
