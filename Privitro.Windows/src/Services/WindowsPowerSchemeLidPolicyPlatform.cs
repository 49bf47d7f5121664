/*
 * ReadActive asks powrprof for the active scheme, copies its GUID out of the buffer Windows
 * allocated, frees that buffer and hands the GUID to Read, which fetches the plugged-in and
 * on-battery indexes of one lid setting. WriteAc and WriteDc each change one of those indexes, and
 * ApplyActiveScheme makes a scheme the active one. Every call passes IntPtr.Zero as the root key
 * and gets a Windows error code back, which Failure turns into a result whose wording depends on
 * whether the code equals the coordinator's access-denied value.
 */
using System.Runtime.InteropServices;
using Privitro.Core;

namespace Privitro.Windows.Services;

/// <summary>
/// Reads and writes the lid-close action of a power scheme through powrprof. A Windows error
/// becomes a failed result carrying its code.
/// </summary>
public sealed class WindowsPowerSchemeLidPolicyPlatform : IPowerSchemeLidPolicyPlatform
{
    private const uint Success = 0;
    private static readonly Guid SystemButtonSubgroup = new("4f971e89-eebd-4455-a8de-9e59040e7347");
    private static readonly Guid LidCloseAction = new("5ca83367-6e45-459f-a27b-476b1d01c936");

    public PowerPolicyOperationResult ReadActive(out PowerSchemeLidPolicy policy)
    {
        // Out parameters must be set on every path; on any failure the caller gets null, so it
        // must check Success first, as WindowsLidPolicyReader does.
        policy = null!;
        var error = PowerGetActiveScheme(IntPtr.Zero, out var schemePointer);
        if (error != Success)
        {
            return Failure(error, "read the active power plan");
        }

        Guid schemeId;
        // The buffer belongs to the caller and is released with LocalFree; the finally frees it
        // even if copying the GUID out throws.
        try
        {
            schemeId = Marshal.PtrToStructure<Guid>(schemePointer);
        }
        finally
        {
            LocalFree(schemePointer);
        }

        return Read(schemeId, out policy);
    }

    public PowerPolicyOperationResult Read(Guid schemeId, out PowerSchemeLidPolicy policy)
    {
        policy = null!;
        // Static readonly fields cannot be passed by ref, so the GUIDs are copied into locals
        // first; schemeId is a value parameter, so the native side can change only this copy.
        var subgroup = SystemButtonSubgroup;
        var setting = LidCloseAction;
        var error = PowerReadACValueIndex(IntPtr.Zero, ref schemeId, ref subgroup, ref setting, out var acValue);
        if (error == Success)
        {
            // DC is read only after AC succeeds; if either fails, error keeps that call's code,
            // and the shared failure message does not say which side failed.
            error = PowerReadDCValueIndex(IntPtr.Zero, ref schemeId, ref subgroup, ref setting, out var dcValue);
            if (error == Success)
            {
                policy = new PowerSchemeLidPolicy(schemeId, acValue, dcValue);
                return PowerPolicyOperationResult.Completed("The lid-close action was read.");
            }
        }

        return Failure(error, "read the lid-close action");
    }

    public PowerPolicyOperationResult WriteAc(Guid schemeId, uint value)
    {
        var subgroup = SystemButtonSubgroup;
        var setting = LidCloseAction;
        var error = PowerWriteACValueIndex(IntPtr.Zero, ref schemeId, ref subgroup, ref setting, value);
        return error == Success
            ? PowerPolicyOperationResult.Completed("The plugged-in lid-close action was written.")
            : Failure(error, "change the plugged-in lid-close action");
    }

    public PowerPolicyOperationResult WriteDc(Guid schemeId, uint value)
    {
        var subgroup = SystemButtonSubgroup;
        var setting = LidCloseAction;
        var error = PowerWriteDCValueIndex(IntPtr.Zero, ref schemeId, ref subgroup, ref setting, value);
        return error == Success
            ? PowerPolicyOperationResult.Completed("The on-battery lid-close action was written.")
            : Failure(error, "change the on-battery lid-close action");
    }

    public PowerPolicyOperationResult ApplyActiveScheme(Guid schemeId)
    {
        var error = PowerSetActiveScheme(IntPtr.Zero, ref schemeId);
        return error == Success
            ? PowerPolicyOperationResult.Completed("The power plan was applied.")
            : Failure(error, "apply the power plan");
    }

    /// <summary>
    /// For example, error 2 while applying gives "Windows could not apply the power plan (error
    /// 2)."; the code is also cast to int for the result.
    /// </summary>
    private static PowerPolicyOperationResult Failure(uint error, string action)
    {
        return PowerPolicyOperationResult.Failed(
            (int)error,
            error == LidPolicyOverrideCoordinator.AccessDeniedError
                ? $"Windows denied Privitro permission to {action}."
                : $"Windows could not {action} (error {error}).");
    }

    /// <summary>
    /// These functions report failure through their uint return value, so no SetLastError is asked
    /// for.
    /// </summary>
    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(IntPtr userRootPowerKey, out IntPtr activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, out uint acValueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, out uint dcValueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteACValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, uint acValueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerWriteDCValueIndex(IntPtr rootPowerKey, ref Guid schemeGuid, ref Guid subGroupOfPowerSettingsGuid, ref Guid powerSettingGuid, uint dcValueIndex);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(IntPtr userRootPowerKey, ref Guid schemeGuid);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
