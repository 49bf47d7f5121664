/*
 * Reads the Windows power status once per call and reduces it to whether the PC runs on battery
 * and its charge percent, or null where Windows reports none.
 */
using System.Runtime.InteropServices;
using Privitro.Core;

namespace Privitro.Windows.Services;

public sealed class WindowsPowerStatusReader
{
    private const byte AcOffline = 0;
    private const byte UnknownBatteryPercent = 255;

    /// <summary>
    /// Where Windows gives no power status, the PC counts as plugged in with no battery level.
    /// </summary>
    public PowerSnapshot Read()
    {
        // Short-circuiting means GetSystemPowerStatus is never called off Windows; a failed call
        // gives the same fallback.
        if (!OperatingSystem.IsWindows() || !GetSystemPowerStatus(out var status))
        {
            return new PowerSnapshot(false, null);
        }

        return new PowerSnapshot(
            status.ACLineStatus == AcOffline,
            status.BatteryLifePercent == UnknownBatteryPercent ? null : status.BatteryLifePercent);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }
}
