using System;
using System.Net;
using Keyence.VSSdk;
using Program.Tests.VsCreator;

namespace Program.Tests.KeyenceVSSdk;

// Device search over UDP, aimed at loopback by VSSDK_SEARCH_ENDPOINT.
[Collection("VsCreator")]
public class DeviceSearchTests(VsCreatorFixture fixture)
{
    [Fact]
    public void SearchFindsTheStandInOnLoopback()
    {
        Environment.SetEnvironmentVariable("VSSDK_SEARCH_ENDPOINT", "127.0.0.1:8503");
        var device = Assert.Single(VSDeviceManager.Search(new VSSearchParam(TimeSpan.FromMilliseconds(500))));
        Assert.Equal(IPAddress.Loopback, device.IPAddress);
        // The model name arrives with underscores and is shown with hyphens.
        Assert.Equal(fixture.Host.Simulator.ModelName.Replace('_', '-'), device.ModelName.Value);
        Assert.Equal(fixture.Host.Simulator.UserDefinedName, device.UserDefinedName);
        Assert.Equal(fixture.Host.Simulator.MacAddress, device.MacAddress);
    }

    [Fact]
    public void SearchWithoutAnswerGivesAnEmptyListAfterTheTimeout()
    {
        // Nothing answers on 127.0.0.2 (the stand-in listens on 127.0.0.1 only).
        Environment.SetEnvironmentVariable("VSSDK_SEARCH_ENDPOINT", "127.0.0.2:8503");
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Empty(VSDeviceManager.Search(new VSSearchParam(TimeSpan.FromMilliseconds(300))));
        Assert.InRange(watch.ElapsedMilliseconds, 250, 5000);
    }
}
