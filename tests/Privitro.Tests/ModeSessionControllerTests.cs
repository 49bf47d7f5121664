/*
 * Runs a mode session controller against a fake lid platform, a recovery file store, the Windows
 * power status reader and fresh preferences. The tests check that always-on rewrites the
 * plugged-in lid value and that leaving the mode puts it back, whether the user leaves or the
 * session limit ends it. The constructor wipes the app folder first, so each test starts from
 * default preferences.
 */
using Privitro.Core;
using Privitro.Windows.Services;
using Xunit;

namespace Privitro.Tests;

public sealed class ModeSessionControllerTests
{
    /// <summary>
    /// Both values start at 1, so a 0 during always-on and a 1 afterwards show both the override
    /// and its restore.
    /// </summary>
    private readonly FakeLidPlatform _platform = new() { Ac = 1, Dc = 1 };
    private readonly UserPreferencesService _preferences;
    private readonly ModeSessionController _controller;

    public ModeSessionControllerTests()
    {
        TestSupport.ResetPrivitroFolder();
        _preferences = new UserPreferencesService();
        _controller = new ModeSessionController(
            new LidPolicyOverrideCoordinator(_platform, new LidPolicyRecoveryFileStore()),
            new WindowsPowerStatusReader(),
            _preferences);
    }

    [Fact]
    public void AlwaysOnChangesTheLidActionForTheSessionAndSleepyPutsItBack()
    {
        var changes = new List<ModeChangedEventArgs>();
        _controller.ModeChanged += (_, change) => changes.Add(change);

        Assert.True(_controller.SetAlwaysOnWithTemporaryLidOverride(continueOnBattery: false).Success);
        Assert.Equal(PrivitroMode.AlwaysOn, _controller.CurrentMode);
        Assert.Equal(0u, _platform.Ac);
        // With default preferences the end falls within the last minute before an hour from now;
        // the one-minute window absorbs the time the call itself takes.
        Assert.InRange(_controller.EndsAt!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));

        Assert.True(_controller.SetMode(PrivitroMode.Sleepy).Success);
        Assert.Equal(1u, _platform.Ac);
        Assert.Null(_controller.EndsAt);
        // One event for entering always-on and one for returning to sleepy.
        Assert.Equal(2, changes.Count);
    }

    [Fact]
    public void SessionLimitReturnsToSleepyAndRestoresTheLidAction()
    {
        // A one-millisecond limit expires almost at once, so the stop comes from the controller's
        // own timing and not from a call in the test.
        _preferences.AlwaysOnDuration = TimeSpan.FromMilliseconds(1);
        using var stopped = new ManualResetEventSlim();
        ModeChangedEventArgs? stop = null;
        _controller.ModeChanged += (_, change) =>
        {
            if (change.IsSafetyStop)
            {
                stop = change;
                stopped.Set();
            }
        };

        _controller.SetAlwaysOnWithTemporaryLidOverride(continueOnBattery: false);

        // Wait returns false after ten seconds with no stop, which fails the test instead of
        // hanging it.
        Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(PrivitroMode.Sleepy, _controller.CurrentMode);
        Assert.Equal(1u, _platform.Ac);
        Assert.Contains("session limit was reached", stop!.Message);
    }
}
