using System.IO;
using Xunit;

namespace CastleSieges.Tests;

public class StartTests
{
    [Fact]
    public void ServerStartWritesSettingsHooksAndTicks()
    {
        using var server = new Server();
        var output = server.Run("player Ana admin\nsay Ana !siegehelp\nrun 1\n");
        Assert.Contains("server loaded (11 factions, 78 unit types, 118 wave rows)", output);
        Assert.Contains("server world found, siege director running", output);
        Assert.Contains("[chat Ana] !siegehelp - this list", output);
        var cfg = File.ReadAllText(Path.Combine(server.Config, "PVESieges.cfg"));
        Assert.Contains("[Castle Sieges]", cfg);
        Assert.Contains("[Castle Sieges - Advanced (only change these if you know what you are doing)]", cfg);
    }
}
