/*
 * Pins the boundaries of the safety policy. Starting is refused only on battery at 30% or less. A
 * running session stops at that same level. A reached time limit is reported ahead of a low
 * battery, with a message that names the limit.
 */
using Privitro.Core;
using Xunit;

namespace Privitro.Tests;

public sealed class SafetyPolicyTests
{
    /// <summary>
    /// A fixed start lets each case set the elapsed time exactly.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void StartIsBlockedOnlyOnBatteryAtThirtyPercentOrLess()
    {
        Assert.Equal(SafetyStopReason.BatteryLow, SafetyPolicy.CanStart(new PowerSnapshot(true, 30)).Reason);
        Assert.False(SafetyPolicy.CanStart(new PowerSnapshot(true, 31)).ShouldStop);
        Assert.False(SafetyPolicy.CanStart(new PowerSnapshot(false, 10)).ShouldStop);
        // An unknown level on battery does not block a start.
        Assert.False(SafetyPolicy.CanStart(new PowerSnapshot(true, null)).ShouldStop);
    }

    [Fact]
    public void SessionStopsWhenTheBatteryReachesThirtyPercentUnplugged()
    {
        var stop = SafetyPolicy.EvaluateSession(Start, Start.AddMinutes(5), new PowerSnapshot(true, 30));

        Assert.Equal(SafetyStopReason.BatteryLow, stop.Reason);
        Assert.Contains("30%", stop.Message);
        Assert.Same(SafetyDecision.Continue, SafetyPolicy.EvaluateSession(Start, Start.AddMinutes(5), new PowerSnapshot(true, 31)));
    }

    [Theory]
    [InlineData(45, "The 45-minute session limit was reached.")]
    [InlineData(90, "The one-hour session limit was reached.")]
    [InlineData(480, "The 8-hour session limit was reached.")]
    public void TimeLimitWinsOverBatteryAndNamesItsDuration(int limitMinutes, string expectedStart)
    {
        var limit = TimeSpan.FromMinutes(limitMinutes);

        // Five percent on battery would also stop the session, so a SessionLimitReached reason
        // shows that time is checked first.
        var stop = SafetyPolicy.EvaluateSession(Start, Start + limit, new PowerSnapshot(true, 5), limit);

        Assert.Equal(SafetyStopReason.SessionLimitReached, stop.Reason);
        Assert.StartsWith(expectedStart, stop.Message);
        // One second short of the limit the session goes on, so the limit counts as reached once
        // elapsed time equals it.
        Assert.False(SafetyPolicy.EvaluateSession(Start, Start + limit - TimeSpan.FromSeconds(1), new PowerSnapshot(false, null), limit).ShouldStop);
    }
}
