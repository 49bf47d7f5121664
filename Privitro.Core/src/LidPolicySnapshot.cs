namespace Privitro.Core
{
    /// <summary>
    /// The active scheme's lid-close actions as shown to the user; a null policy means Windows
    /// could not be read.
    /// </summary>
    public sealed record LidPolicySnapshot(PowerSchemeLidPolicy? Policy)
    {
        public bool WasReadSuccessfully => Policy is not null;

        public string Summary => Policy is { } policy
            ? $"Plugged in: {ActionName(policy.AcValue)} · On battery: {ActionName(policy.DcValue)}"
            : "Windows did not report the lid-close action.";

        public bool SupportsAlwaysOnFor(bool isOnBattery)
        {
            return Policy is { } policy &&
                (isOnBattery ? policy.DcValue : policy.AcValue) == LidPolicyOverrideCoordinator.DoNothingValue;
        }

        private static string ActionName(uint value)
        {
            return value switch
            {
                0 => "Do nothing",
                1 => "Sleep",
                2 => "Hibernate",
                3 => "Shut down",
                _ => $"action {value}"
            };
        }
    }
}
