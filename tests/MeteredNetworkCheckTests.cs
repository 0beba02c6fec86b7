using Xunit;

namespace Tests;

[Collection(nameof(Machine))]
public sealed class MeteredNetworkCheckTests
{
    [Fact]
    public void ExitsWithWinGetsMeteredCodeOnlyOnAMeteredNetwork()
    {
        using var machine = new Machine();

        // A process exit code keeps its low byte here, as Linux passes on only that.
        Assert.Equal(1835954030 & 0xFF, machine.RunProgram("MeteredNetworkCheck", "", new Dictionary<string, string> { ["NETWORK_COST"] = "Fixed" }).ExitCode);
        Assert.Equal(0, machine.RunProgram("MeteredNetworkCheck", "").ExitCode);
    }
}
