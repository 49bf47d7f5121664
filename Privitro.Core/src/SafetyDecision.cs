namespace Privitro.Core
{
    public sealed record SafetyDecision(bool ShouldStop, SafetyStopReason Reason, string Message)
    {
        /// <summary>
        /// One shared instance for "keep going", with Reason None and an empty message.
        /// </summary>
        public static SafetyDecision Continue { get; } = new SafetyDecision(false, SafetyStopReason.None, string.Empty);
    }
}
