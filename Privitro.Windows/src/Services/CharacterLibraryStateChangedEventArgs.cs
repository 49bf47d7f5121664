namespace Privitro.Windows.Services;

/// <summary>
/// The sync state at the moment the event was raised.
/// </summary>
public sealed class CharacterLibraryStateChangedEventArgs : EventArgs
{
    public CharacterLibraryStateChangedEventArgs(bool isSyncing, string message, bool isError)
    {
        IsSyncing = isSyncing;
        Message = message;
        IsError = isError;
    }

    public bool IsSyncing { get; }

    public string Message { get; }

    public bool IsError { get; }
}
