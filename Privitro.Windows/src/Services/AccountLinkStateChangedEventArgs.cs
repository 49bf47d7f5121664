namespace Privitro.Windows.Services;

/// <summary>
/// Carries nothing: handlers read the new state from AccountLinkService.
/// </summary>
public sealed class AccountLinkStateChangedEventArgs : EventArgs;
