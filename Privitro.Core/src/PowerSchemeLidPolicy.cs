using System;

namespace Privitro.Core
{
    /// <summary>
    /// One scheme's lid-close action index, plugged in (AcValue) and on battery (DcValue).
    /// </summary>
    public sealed record PowerSchemeLidPolicy(Guid SchemeId, uint AcValue, uint DcValue);
}
