/*
 * Checks how the settings file is moved to its new name and tidied at start-up. Each test writes
 * settings text through Server.Settings, runs a short script, then reads PVESieges.cfg back and
 * inspects single sections with Section. Section depends on each section header being a [name]
 * line at the start of a line.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CastleSieges.Tests;

public class SettingsTests
{
    /// <summary>
    /// Must match the written advanced header exactly, parentheses included, because Section
    /// escapes it and matches it literally.
    /// </summary>
    const string AdvancedName = "Castle Sieges - Advanced (only change these if you know what you are doing)";

    /// <summary>The lines of one [section] of the written settings file.</summary>
    static string Section(Server server, string name)
    {
        var cfg = File.ReadAllText(Path.Combine(server.Config, "PVESieges.cfg"));
        // Multiline makes ^ match at every line start, and Singleline lets .*? cross lines. The
        // lazy group ends at the next line that starts with [ or at the end of the text. A missing
        // section yields an empty string, so DoesNotContain checks pass on it. The header must be
        // followed directly by \n.
        return Regex.Match(cfg, @"^\[" + Regex.Escape(name) + @"\]\n(.*?)(?=^\[|\z)", RegexOptions.Multiline | RegexOptions.Singleline).Groups[1].Value;
    }

    [Fact]
    public void OldFileIsMovedAndTidied()
    {
        using var server = new Server();
        // The old file holds one regular key, an advanced key placed under the regular section
        // (DebugLog), one unknown key in each of those sections, and a foreign section that must
        // come through untouched.
        server.Settings(Server.Regular("Waves = 4", "DebugLog = true", "OldThing = 1") + Server.Advanced("Gone = 2") + "[Other]\nKeep = 1\n", "lorviro.castlesieges.cfg");
        var output = server.Run("run 1\n");
        Assert.Contains("settings moved from lorviro.castlesieges.cfg to PVESieges.cfg", output);
        // The counts follow from the input: DebugLog is the 1 moved, and OldThing and Gone are the
        // 2 removed.
        Assert.Contains("config tidied: 1 advanced setting(s) moved to their own section (values kept), 2 setting(s) that no longer do anything removed.", output);
        Assert.False(File.Exists(Path.Combine(server.Config, "lorviro.castlesieges.cfg")));
        var regular = Section(server, "Castle Sieges");
        var advanced = Section(server, AdvancedName);
        Assert.Contains("Waves = 4", regular);
        Assert.DoesNotContain("DebugLog", regular);
        Assert.DoesNotContain("OldThing", regular);
        Assert.Contains("DebugLog = true", advanced);
        Assert.DoesNotContain("Gone", advanced);
        Assert.Contains("Keep = 1", Section(server, "Other"));

        // Both files there: the new one wins and the old one stays where it is.
        using var both = new Server();
        // Settings returns the server, so the calls chain: the old file gets Waves = 5 and the new
        // file gets Waves = 2. Finding 2 afterwards shows the new file was the one read.
        both.Settings(Server.Regular("Waves = 5"), "lorviro.castlesieges.cfg").Settings(Server.Regular("Waves = 2"));
        output = both.Run("run 1\n");
        Assert.DoesNotContain("settings moved", output);
        Assert.True(File.Exists(Path.Combine(both.Config, "lorviro.castlesieges.cfg")));
        Assert.Contains("Waves = 2", Section(both, "Castle Sieges"));
    }

    [Fact]
    public void AdvancedUnderRegularOverridesAndUnreadableIsDropped()
    {
        using var server = new Server();
        // The value under the regular section wins over the one already in the advanced section; one that won't
        // parse is dropped, not counted, and the default stays.
        server.Settings(Server.Regular("SpikeMs = fast", "ChatCommandAdminOnly = false") + Server.Advanced("ChatCommandAdminOnly = true"));
        var output = server.Run("player Bo\nsay Bo !siegehelp\nrun 1\n");
        Assert.Contains("config tidied: 1 advanced setting(s) moved to their own section (values kept), 0 setting(s) that no longer do anything removed.", output);
        // Bo is not an admin, so seeing the !siege line in his help proves the false value was in
        // force on this very run.
        Assert.Contains("[chat Bo] !siege [faction] - call a siege", output);
        var advanced = Section(server, AdvancedName);
        Assert.Contains("ChatCommandAdminOnly = false", advanced);
        Assert.Contains("SpikeMs = 5", advanced);
        Assert.DoesNotContain("SpikeMs", Section(server, "Castle Sieges"));
        Assert.DoesNotContain("ChatCommandAdminOnly", Section(server, "Castle Sieges"));
    }
}
