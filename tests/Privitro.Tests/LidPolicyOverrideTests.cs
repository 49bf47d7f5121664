/*
 * A fake platform starting at AC 1 and DC 2 takes the place of powrprof, and each test resets the
 * Privitro folder so no recovery record is carried over. The tests apply an override, which sets
 * AC to 0 and leaves a recovery file, then restore or recover and check both values, the file and,
 * for refusals, the write count.
 */
using Privitro.Core;
using Privitro.Windows.Services;
using Xunit;

namespace Privitro.Tests;

/// <summary>
/// The coordinator joined with the real recovery file store, as the program starts them.
/// </summary>
public sealed class LidPolicyOverrideTests
{
    private readonly FakeLidPlatform _platform = new() { Ac = 1, Dc = 2 };

    public LidPolicyOverrideTests()
    {
        TestSupport.ResetPrivitroFolder();
    }

    private LidPolicyOverrideCoordinator NewCoordinator() => new(_platform, new LidPolicyRecoveryFileStore());

    [Fact]
    public void OverrideIsAppliedThenRestored()
    {
        var coordinator = NewCoordinator();

        // Without battery only AC changes.
        Assert.True(coordinator.ApplyTemporaryOverride(includeBattery: false).Success);
        Assert.Equal((0u, 2u), (_platform.Ac, _platform.Dc));
        Assert.True(File.Exists(LidPolicyRecoveryFileStore.RecoveryPath));

        Assert.True(coordinator.Restore().Success);
        Assert.Equal((1u, 2u), (_platform.Ac, _platform.Dc));
        Assert.False(File.Exists(LidPolicyRecoveryFileStore.RecoveryPath));
    }

    [Fact]
    public void ValueTheUserChangedDuringTheSessionIsLeftAlone()
    {
        var coordinator = NewCoordinator();
        coordinator.ApplyTemporaryOverride(includeBattery: true);
        // AC changed to 3 by the user mid-session stays 3 on restore, while DC ends at 2.
        _platform.Ac = 3;

        Assert.True(coordinator.Restore().Success);
        Assert.Equal((3u, 2u), (_platform.Ac, _platform.Dc));
    }

    [Fact]
    public void FailedWriteIsRolledBack()
    {
        // The DC write fails with access denied; any value already written is put back and no
        // recovery file remains.
        _platform.FailNext = nameof(FakeLidPlatform.WriteDc);

        var result = NewCoordinator().ApplyTemporaryOverride(includeBattery: true);

        Assert.False(result.Success);
        Assert.Equal(LidPolicyOverrideCoordinator.AccessDeniedError, result.ErrorCode);
        Assert.Equal((1u, 2u), (_platform.Ac, _platform.Dc));
        Assert.False(File.Exists(LidPolicyRecoveryFileStore.RecoveryPath));
    }

    [Fact]
    public void SecondOverrideIsRefusedWhileARecordIsOpen()
    {
        var coordinator = NewCoordinator();
        coordinator.ApplyTemporaryOverride(includeBattery: false);

        // The refused second call changes nothing, and one restore brings AC back to 1, the value
        // from before the first override.
        Assert.False(coordinator.ApplyTemporaryOverride(includeBattery: true).Success);
        Assert.Equal((0u, 2u), (_platform.Ac, _platform.Dc));
        Assert.True(coordinator.Restore().Success);
        Assert.Equal(1u, _platform.Ac);
    }

    [Fact]
    public void InterruptedSessionIsRecoveredOnTheNextStart()
    {
        // The first coordinator is dropped without restoring, as after a crash; a new one finds
        // the file and restores.
        NewCoordinator().ApplyTemporaryOverride(includeBattery: true);

        var recovery = NewCoordinator().RecoverAfterInterruptedSession();

        Assert.True(recovery.Success);
        Assert.Equal((1u, 2u), (_platform.Ac, _platform.Dc));
        Assert.False(File.Exists(LidPolicyRecoveryFileStore.RecoveryPath));
    }

    [Theory]
    [InlineData("null")]
    [InlineData("{ not json")]
    public void UnreadableRecordStopsBeforeAnyWrite(string content)
    {
        // A record holding JSON null or malformed text makes apply fail before any platform write.
        Directory.CreateDirectory(TestSupport.PrivitroFolder);
        File.WriteAllText(LidPolicyRecoveryFileStore.RecoveryPath, content);

        var result = NewCoordinator().ApplyTemporaryOverride(includeBattery: true);

        Assert.False(result.Success);
        Assert.Contains("No power setting was changed", result.Message);
        Assert.Equal(0, _platform.Writes);
    }
}
