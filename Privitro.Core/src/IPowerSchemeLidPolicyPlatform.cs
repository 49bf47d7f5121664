/*
 * Declares how lid values for a power scheme are read and written, for the active scheme or one
 * chosen by id. It also declares how a scheme is applied.
 */
using System;

namespace Privitro.Core
{
    public interface IPowerSchemeLidPolicyPlatform
    {
        PowerPolicyOperationResult ReadActive(out PowerSchemeLidPolicy policy);

        PowerPolicyOperationResult Read(Guid schemeId, out PowerSchemeLidPolicy policy);

        PowerPolicyOperationResult WriteAc(Guid schemeId, uint value);

        PowerPolicyOperationResult WriteDc(Guid schemeId, uint value);

        PowerPolicyOperationResult ApplyActiveScheme(Guid schemeId);
    }
}
