/*
 * Checks how Ana's walks near a castle are written to one trail file per castle under
 * Server.Trails, read back on the next start, filtered by the plot and by journey, ignored when
 * Trails is off, and moved over from the old single file. Walk turns spots into move steps one
 * second apart, and Save waits past the once-a-minute write.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CastleSieges.Tests;

public class TrailTests
{
    static string Walk(params string[] spots) => string.Concat(spots.Select(p => $"move Ana {p}\nrun 1\n"));
    // The walks are saved once a minute.
    const string Save = "run 65\n";

    [Fact]
    public void WalksNearACastleAreSavedPerCastleAndReadBackNextStart()
    {
        using var server = new Server();
        server.Settings(Server.Advanced("Trails = true", "DebugLog = true"));
        server.Run("player Ana at 80 0 0\ncastle Ana at 0 0 0\nrun 5\n" + Walk("72 0 0", "64 0 0", "56 0 0", "48 0 0", "48 0 8", "48 0 16") + Save);
        // The file for the castle at the origin.
        var file = Path.Combine(server.Trails, "castles", "0000000000000000.trails");
        var lines = File.ReadAllLines(file);
        // Points are written as x y z with one decimal, followed by more fields.
        Assert.Contains(lines, l => l.StartsWith("64.0 0.0 0.0 "));
        Assert.Contains(lines, l => l.StartsWith("48.0 0.0 16.0 "));
        var output = server.Run("player Ana at 80 0 0\ncastle Ana at 0 0 0\nrun 5\n");
        // Every line written is expected to be read back as one point on the next start.
        Assert.Contains($"castle at (0,0): remembered {lines.Length} trail points.", output);
    }

    [Fact]
    public void TrailsKeepJourneysAndOnlyTheFirstStepIntoThePlot()
    {
        using var server = new Server();
        server.Settings(Server.Advanced("Trails = true"));
        // 44 -> 30 is a jump of over 8 m: a fresh journey. The plot reaches 20 m out: 18 is the first step in it.
        server.Run("player Ana at 50 0 0\ncastle Ana at 0 0 0\nrun 5\n" + Walk("44 0 0", "30 0 0", "24 0 0", "18 0 0", "12 0 0", "6 0 0") + Save);
        var lines = File.ReadAllLines(Path.Combine(server.Trails, "castles", "0000000000000000.trails"));
        // Field 3 of a line is its journey mark. Single also fails if a spot was written twice.
        string Seg(string at) => lines.Single(l => l.StartsWith(at)).Split(' ')[3];
        Assert.Equal(Seg("50.0 0.0 0.0"), Seg("44.0 0.0 0.0"));
        Assert.NotEqual(Seg("44.0 0.0 0.0"), Seg("30.0 0.0 0.0"));
        Assert.Equal(Seg("30.0 0.0 0.0"), Seg("18.0 0.0 0.0"));
        // Steps deeper into the plot than the first one are not kept.
        Assert.DoesNotContain(lines, l => l.StartsWith("12.0 ") || l.StartsWith("6.0 "));
    }

    [Fact]
    public void SavedTrailsAreReadOnlyFromWellFormedLinesAndOnlyWithTrailsOn()
    {
        using var server = new Server();
        var castles = Path.Combine(server.Trails, "castles");
        Directory.CreateDirectory(castles);
        // Only the first and last lines are well formed with four fields. The text line and the
        // three-field line are skipped, which leaves 2 points.
        File.WriteAllText(Path.Combine(castles, "0000000000000000.trails"), "50.0 0.0 0.0 1\nnot a point\n44.0 0.0 0.0\n30.0 0.0 0.0 2\n");
        server.Settings(Server.Advanced("Trails = false", "DebugLog = true"));
        var output = server.Run("player Ana at 50 0 0\ncastle Ana at 0 0 0\nrun 5\n" + Walk("44 0 0", "38 0 0") + Save);
        // With Trails off the file is neither read (no "remembered 2") nor added to (no 38.0
        // line).
        Assert.DoesNotContain("remembered 2 trail points", output);
        Assert.DoesNotContain(File.ReadAllLines(Path.Combine(castles, "0000000000000000.trails")), l => l.StartsWith("38.0 "));
        server.Settings(Server.Advanced("Trails = true", "DebugLog = true"));
        Assert.Contains("castle at (0,0): remembered 2 trail points.", server.Run("player Ana at 50 0 0\ncastle Ana at 0 0 0\nrun 5\n"));
    }

    [Fact]
    public void TheOldSingleTrailFileIsSplitIntoPerCastleFiles()
    {
        using var server = new Server();
        Directory.CreateDirectory(server.Trails);
        var old = Path.Combine(server.Trails, "trails.txt");
        // The old format uses whole-number coordinates. The first two spots lie near Ana's castle
        // and the third near Bo's castle at 500.
        File.WriteAllText(old, "50 0 0 3\n55 0 0 3\n450 0 10 4\n");
        server.Settings(Server.Advanced("Trails = true"));
        var output = server.Run("player Ana at 0 0 0\nplayer Bo at 500 0 0\ncastle Ana at 0 0 0\ncastle Bo at 500 0 0\nrun 5\n");
        Assert.Contains("walked spots and trails are now kept per castle (the old single files were split up and removed).", output);
        Assert.False(File.Exists(old));
        var castles = Path.Combine(server.Trails, "castles");
        // l[..12] keeps the coordinates, 12 characters in "50.0 0.0 0.0", which shows the whole
        // numbers are written back with one decimal.
        Assert.Equal(new[] { "50.0 0.0 0.0", "55.0 0.0 0.0" }, File.ReadAllLines(Path.Combine(castles, "0000000000000000.trails")).Select(l => l[..12]));
        // The third spot is expected in the file of the castle at 500 0 0.
        Assert.StartsWith("450.0 0.0 10.0 ", File.ReadAllText(Path.Combine(castles, "000001f400000000.trails")));
    }
}
