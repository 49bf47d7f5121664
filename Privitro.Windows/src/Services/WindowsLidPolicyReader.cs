/*
 * Turns the platform's read of the active scheme's lid action into a snapshot, holding null
 * whenever that read reports failure.
 */
using Privitro.Core;

namespace Privitro.Windows.Services;

public sealed class WindowsLidPolicyReader
{
    private readonly IPowerSchemeLidPolicyPlatform _platform;

    public WindowsLidPolicyReader(IPowerSchemeLidPolicyPlatform platform)
    {
        _platform = platform;
    }

    public LidPolicySnapshot Read()
    {
        return new LidPolicySnapshot(_platform.ReadActive(out var policy).Success ? policy : null);
    }
}
