using Xunit;

namespace Wildblood.Tests;

[Collection("Host")]
public class HostTests
{
    [Fact]
    public void Host_loads_the_world_and_hands_typed_lines_to_the_games_console()
    {
        using var host = new HostFixture();
        Assert.Contains("World World loaded; Player at", host.Started);
        Assert.Contains("help - Lists the commands", host.Run("help"));
    }
}
