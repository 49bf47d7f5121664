namespace Privitro.Windows.Services;

/// <summary>
/// In ModeSessionController, IsSafetyStop is true only when a timer check ended Always On.
/// </summary>
public sealed class ModeChangedEventArgs : EventArgs
{
    public ModeChangedEventArgs(string message, bool isSafetyStop)
    {
        Message = message;
        IsSafetyStop = isSafetyStop;
    }

    public string Message { get; }

    public bool IsSafetyStop { get; }
}
