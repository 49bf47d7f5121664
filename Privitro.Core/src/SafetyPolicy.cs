/*
 * Static checks that decide whether a session may start and whether a running one must stop.
 * CanStart looks only at battery state. EvaluateSession tests elapsed time against a limit first,
 * then battery. Each returns a SafetyDecision carrying a reason and a message, or
 * SafetyDecision.Continue.
 */
using System;

namespace Privitro.Core
{
    public enum SafetyStopReason
    {
        None,
        BatteryLow,
        SessionLimitReached
    }

    public static class SafetyPolicy
    {
        /// <summary>
        /// The threshold is inclusive: on battery, 30% blocks and 31% passes. While plugged in, any
        /// percentage passes.
        /// </summary>
        public const int MinimumBatteryPercent = 30;
        public static readonly TimeSpan MaximumSessionDuration = TimeSpan.FromHours(8);

        public static SafetyDecision CanStart(PowerSnapshot power)
        {
            return power.IsOnBattery && power.BatteryPercent is <= MinimumBatteryPercent
                ? new SafetyDecision(
                    true,
                    SafetyStopReason.BatteryLow,
                    $"Connect power or charge above {MinimumBatteryPercent}% before starting.")
                : SafetyDecision.Continue;
        }

        /// <summary>
        /// Applies the default eight-hour limit; the other overload accepts a custom limit or null.
        /// </summary>
        public static SafetyDecision EvaluateSession(DateTimeOffset startedAt, DateTimeOffset now, PowerSnapshot power)
        {
            return EvaluateSession(startedAt, now, power, MaximumSessionDuration);
        }

        public static SafetyDecision EvaluateSession(
            DateTimeOffset startedAt,
            DateTimeOffset now,
            PowerSnapshot power,
            TimeSpan? maximumSessionDuration)
        {
            // A null limit skips this check. The comparison is inclusive: exactly eight hours
            // after the start stops the session with the text "8-hour". Because time is checked
            // first, a session that is both over the limit and low on battery reports
            // SessionLimitReached.
            if (maximumSessionDuration is { } sessionLimit && now - startedAt >= sessionLimit)
            {
                return new SafetyDecision(
                    true,
                    SafetyStopReason.SessionLimitReached,
                    "The " + FormatDuration(sessionLimit) + " session limit was reached. Windows can sleep normally again.");
            }

            // Uses the same battery rule as CanStart, with a message worded for a session already
            // running.
            return power.IsOnBattery && power.BatteryPercent is <= MinimumBatteryPercent
                ? new SafetyDecision(
                    true,
                    SafetyStopReason.BatteryLow,
                    $"Battery reached {MinimumBatteryPercent}% while unplugged. Windows can sleep normally again.")
                : SafetyDecision.Continue;
        }

        /// <summary>
        /// Truncates to whole minutes or hours: 90 minutes gives "one-hour" and 45 minutes gives
        /// "45-minute".
        /// </summary>
        private static string FormatDuration(TimeSpan duration)
        {
            if (duration.TotalMinutes < 60)
            {
                return $"{(int)duration.TotalMinutes}-minute";
            }

            // Whole hours are truncated, so eight hours gives "8-hour" and 150 minutes gives
            // "2-hour".
            var hours = (int)duration.TotalHours;
            return hours == 1 ? "one-hour" : $"{hours}-hour";
        }
    }
}
