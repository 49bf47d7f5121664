using System;

namespace Privitro.Core
{
    /// <summary>
    /// The lid-close values found before Privitro changed them; only the Changed sides are restored.
    /// </summary>
    public sealed record LidPolicyRecoveryRecord(
        Guid SchemeId,
        uint OriginalAcValue,
        uint OriginalDcValue,
        bool ChangedAc,
        bool ChangedDc,
        DateTimeOffset CapturedAt);
}
