/*
 * Checks that a lid policy snapshot allows always-on only for the power source whose lid value is
 * 0 ("Do nothing"), and that a snapshot built from null counts as unread and allows neither
 * source.
 */
using Privitro.Core;
using Xunit;

namespace Privitro.Tests;

public sealed class LidPolicySnapshotTests
{
    [Fact]
    public void AlwaysOnIsSupportedOnlyWhenTheCurrentSourceDoesNothing()
    {
        var snapshot = new LidPolicySnapshot(new PowerSchemeLidPolicy(Guid.NewGuid(), AcValue: 1, DcValue: 0));
        var unread = new LidPolicySnapshot(null);

        Assert.True(snapshot.SupportsAlwaysOnFor(isOnBattery: true));
        Assert.False(snapshot.SupportsAlwaysOnFor(isOnBattery: false));
        Assert.Equal("Plugged in: Sleep · On battery: Do nothing", snapshot.Summary);
        Assert.False(unread.SupportsAlwaysOnFor(isOnBattery: true));
        Assert.False(unread.WasReadSuccessfully);
    }
}
