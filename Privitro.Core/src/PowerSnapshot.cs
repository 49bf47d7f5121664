namespace Privitro.Core
{
    /// <summary>
    /// BatteryPercent is null when Windows reports no battery level.
    /// </summary>
    public sealed record PowerSnapshot(bool IsOnBattery, int? BatteryPercent);
}
