using HartLevelMonitor.Core;
using HartLevelMonitor.Core.Devices;
using Xunit;

namespace HartLevelMonitor.Tests;

[Collection(DeviceLinkCollection.Name)]
public class DriverStandInTests
{
    [Fact]
    public async Task IdentifiesAtFixedAddressAndMatchesDefinition()
    {
        using var standIn = StandIn.Start("UltraFlex1300", poll: 0);
        // Connecting at address 0 without a scan finds the device because it answers at 0.
        var (driver, address) = await StandIn.ConnectAsync(0);
        using (driver)
        {
            Assert.NotNull(address);
            Assert.True(new UltraFlex1300DeviceDefinition().Matches(address!));
            Assert.False(new UrmDeviceDefinition().Matches(address!));

            var pv = await driver.SendCommandAsync(HartCommand.ReadPrimaryVariable, address!);
            Assert.Equal(1500f, pv.ParsePrimaryVariable());
        }
    }

    [Fact]
    public async Task ScanFindsTheDeviceAtAnotherAddress()
    {
        using var standIn = StandIn.Start("URM", poll: 1);
        var (driver, address) = await StandIn.ConnectAsync(0, scan: true);
        using (driver)
        {
            Assert.NotNull(address);
            Assert.True(new UrmDeviceDefinition().Matches(address!));
            Assert.False(new UltraFlex1300DeviceDefinition().Matches(address!));
        }
    }

    [Fact]
    public async Task MemoryWrittenWith252IsReadBackWith251()
    {
        using var standIn = StandIn.Start("UltraFlex1300");
        var (driver, address) = await StandIn.ConnectAsync();
        using (driver)
        {
            // The 252 request is the 251 read request below plus the two bytes to store, AB CD.
            var write = await driver.SendCommandAsync((HartCommand)252, address!, new byte[] { 0, 0x55, 0x14, 1, 0x01, 0x2C, 2, 0xAB, 0xCD });
            Assert.True(write.IsSuccess);
            var read = await driver.SendCommandAsync(HartCommand.ReadWriteDeviceMemory, address!, new byte[] { 0, 0x55, 0x14, 1, 0x01, 0x2C, 2 });
            // The read reply's data carries four bytes before the memory contents, hence the
            // Skip(4).
            Assert.Equal(new byte[] { 0xAB, 0xCD }, read.Data.Skip(4).ToArray());
        }
    }

    [Fact]
    public async Task SilentLineGivesNoAddressAndNoResponse()
    {
        using var standIn = StandIn.Start("UltraFlex1300", poll: 0);
        // The device answers at 0, but the connection asks at 3 and does not scan, so no address
        // comes back.
        var (driver, address) = await StandIn.ConnectAsync(3);
        using (driver)
        {
            Assert.Null(address);
            // With no reply within the 500 ms timeout, SendCommandAsync yields null.
            Assert.Null(await driver.SendCommandAsync(HartCommand.ReadPrimaryVariable, new byte[] { 0xA6, 33, 0, 0, 0 }, timeoutMs: 500));
        }
    }
}
