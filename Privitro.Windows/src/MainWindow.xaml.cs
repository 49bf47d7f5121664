/*
 * Main window of a tray-style app. The user picks a mode (Sleepy, Awake or Always On), and the
 * window shows battery, lid policy, session time and account state. Deeper options go to a single
 * owned SettingsWindow. Mode requests pass through RequestMode, which checks the power source and
 * the Windows lid policy before entering Always On and may show an in-window permission panel
 * instead of switching; that panel's Allow button asks the controller for a temporary lid
 * override. Changes raised by the controller, preferences, character store or account service all
 * end in RefreshStatus or RefreshAccountStatus, which rebuild the display by reading the services
 * again. Closing only hides the window until AllowClose has been called.
 */
using Privitro.Core;
using Privitro.Windows.Services;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Privitro.Windows;

public partial class MainWindow : Window
{
    private readonly ModeSessionController _modeController;
    private readonly WindowsPowerStatusReader _powerStatusReader;
    private readonly WindowsLidPolicyReader _lidPolicyReader;
    private readonly StartupRegistrationService _startupRegistration;
    private readonly AccountLinkService _accountLinkService;
    private readonly UserPreferencesService _preferences;
    private readonly CharacterPackStore _characterPackStore;
    /// <summary>
    /// Holds the open settings window, or null when none is open; its Closed handler clears this
    /// field so the next ShowSettings builds a new one.
    /// </summary>
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// Set once by AllowClose; until then OnClosing hides the window instead of closing it, and
    /// afterwards ShowFromTray does nothing.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// True while InitializePreferenceControls writes stored values into the controls, so the
    /// control handlers don't write those same values straight back into the preferences.
    /// </summary>
    private bool _initializingPreferences;

    public MainWindow(
        ModeSessionController modeController,
        WindowsPowerStatusReader powerStatusReader,
        WindowsLidPolicyReader lidPolicyReader,
        StartupRegistrationService startupRegistration,
        AccountLinkService accountLinkService,
        UserPreferencesService preferences,
        CharacterPackStore characterPackStore)
    {
        // Must run first, because the handlers and InitializePreferenceControls below use the
        // named XAML controls.
        InitializeComponent();
        _modeController = modeController;
        _powerStatusReader = powerStatusReader;
        _lidPolicyReader = lidPolicyReader;
        _startupRegistration = startupRegistration;
        _accountLinkService = accountLinkService;
        _preferences = preferences;
        _characterPackStore = characterPackStore;
        // A safety stop is shown as an error, and any pending lid permission prompt is hidden once
        // the mode has changed.
        _modeController.ModeChanged += (_, change) =>
        {
            ShowMessage(change.Message, change.IsSafetyStop);
            LidPermissionPanel.Visibility = Visibility.Collapsed;
            RefreshStatus();
        };
        _modeController.StatusUpdated += (_, _) => RefreshStatus();
        // These three handlers post their work through Dispatcher.BeginInvoke, so they touch
        // controls on the UI thread even if the event is raised on another thread; the mode
        // controller's handlers above update controls directly.
        _accountLinkService.StateChanged += AccountLinkService_StateChanged;
        _preferences.Changed += Preferences_Changed;
        _characterPackStore.Changed += CharacterPackStore_Changed;
        InitializePreferenceControls();

        RefreshStatus();
    }

    public void ShowFromTray()
    {
        // After Quit the window is closed for good, yet Shutdown still closes an open onboarding
        // guide, which calls this; showing a closed window would throw.
        if (_allowClose)
        {
            return;
        }

        Show();

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Setting Topmost on and then off brings the window in front of other windows without
        // leaving it pinned above them.
        Topmost = true;
        Topmost = false;
        Focus();
        RefreshStatus();
    }

    public void ShowMessage(string message, bool isError)
    {
        MessageText.Text = message;
        MessagePanel.Visibility = Visibility.Visible;
        // Brushes are looked up by resource key, and FindResource throws if the key is missing;
        // the error and normal cases also use different fixed background colours.
        MessagePanel.BorderBrush = isError
            ? (System.Windows.Media.Brush)FindResource("CoralBrush")
            : (System.Windows.Media.Brush)FindResource("MintBrush");
        MessagePanel.Background = isError
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(68, 51, 58))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 61, 52));
    }

    public void AllowClose()
    {
        _allowClose = true;
    }

    /// <summary>
    /// Before AllowClose, any close request, such as the title-bar button, is cancelled and the
    /// window is only hidden, so the same instance can be shown again from the tray. After it, the
    /// settings window is closed and the account, preference and character-store handlers are
    /// detached.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        _settingsWindow?.Close();
        _accountLinkService.StateChanged -= AccountLinkService_StateChanged;
        _preferences.Changed -= Preferences_Changed;
        _characterPackStore.Changed -= CharacterPackStore_Changed;
        base.OnClosing(e);
    }

    /// <summary>
    /// Only a switch into Always On from another mode is checked; re-requesting Always On, or
    /// asking for any other mode, goes straight to ActivateMode. If the lid policy does not allow
    /// Always On for the current power source, the permission panel opens and the selector is set
    /// back to the active mode so it doesn't show a mode that never started.
    /// </summary>
    public void RequestMode(PrivitroMode mode)
    {
        if (mode == PrivitroMode.AlwaysOn && _modeController.CurrentMode != PrivitroMode.AlwaysOn)
        {
            var powerSnapshot = _powerStatusReader.Read();
            var lidPolicy = _lidPolicyReader.Read();

            if (!lidPolicy.SupportsAlwaysOnFor(powerSnapshot.IsOnBattery))
            {
                ShowLidPermission(lidPolicy, powerSnapshot.IsOnBattery);
                ModeSelector.SelectedMode = _modeController.CurrentMode;
                return;
            }
        }

        // Every path that activates a mode also hides the permission panel.
        LidPermissionPanel.Visibility = Visibility.Collapsed;
        ActivateMode(mode);
    }

    private void ModeSelector_ModeRequested(object sender, PrivitroMode mode)
    {
        RequestMode(mode);
    }

    private void ActivateMode(PrivitroMode mode)
    {
        var result = _modeController.SetMode(mode);
        // A failed SetMode is shown as an error; the status is refreshed either way, so the UI
        // reflects whatever mode the controller actually holds.
        ShowMessage(result.Message, !result.Success);
        RefreshStatus();
    }

    private void ShowLidPermission(LidPolicySnapshot policy, bool isOnBattery)
    {
        // Brings the window up first, since RequestMode is public and may be called while the
        // window is hidden.
        ShowFromTray();
        PermissionCurrentPolicyText.Text = policy.WasReadSuccessfully
            ? $"Current plan · {policy.Summary}"
            : "Windows did not expose the current lid policy. Privitro will ask Windows directly.";
        // On battery, the checkbox is ticked and locked because continuing on battery is then
        // required; when plugged in, it starts unticked and is optional.
        BatteryPermissionCheckBox.IsChecked = isOnBattery;
        BatteryPermissionCheckBox.IsEnabled = !isOnBattery;
        BatteryPermissionDetailText.Text = isOnBattery
            ? "Required because this PC is currently running on battery. The 30% cutoff remains active."
            : "Optional while plugged in. Closed-lid battery use can create heat and drains the battery faster.";
        LidPermissionPanel.Visibility = Visibility.Visible;
        LidPermissionPanel.BringIntoView();
        BatteryPermissionCheckBox.Focus();
    }

    private void CancelLidPermissionButton_Click(object sender, RoutedEventArgs e)
    {
        LidPermissionPanel.Visibility = Visibility.Collapsed;
        ModeSelector.SelectedMode = _modeController.CurrentMode;
        ShowMessage("Nothing changed. The current Windows lid settings are still active.", false);
    }

    private void AllowLidPermissionButton_Click(object sender, RoutedEventArgs e)
    {
        var powerSnapshot = _powerStatusReader.Read();
        // Power is read again because the source may have changed since the panel opened; being on
        // battery forces continueOnBattery to true whatever the checkbox says.
        var continueOnBattery = BatteryPermissionCheckBox.IsChecked == true || powerSnapshot.IsOnBattery;
        var result = _modeController.SetAlwaysOnWithTemporaryLidOverride(continueOnBattery);
        ShowMessage(result.Message, !result.Success);

        // On failure the panel stays open, so the user can retry or cancel.
        if (result.Success)
        {
            LidPermissionPanel.Visibility = Visibility.Collapsed;
        }

        RefreshStatus();
    }

    /// <summary>
    /// ShowSettings takes a position in the settings window's NavigationList; these three buttons
    /// open it at positions 0, 1 and 3.
    /// </summary>
    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSettings(0);
    }

    private void CharacterButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSettings(1);
    }

    private void AccountStatusButton_Click(object sender, RoutedEventArgs e)
    {
        ShowSettings(3);
    }

    private void DismissMessageButton_Click(object sender, RoutedEventArgs e)
    {
        MessagePanel.Visibility = Visibility.Collapsed;
    }

    private void SessionDurationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializingPreferences)
        {
            return;
        }

        // The duration item's Tag holds a minute count as text, so Tag "120" becomes a two-hour
        // duration; a Tag that doesn't parse leaves the preference unchanged.
        if (SessionDurationComboBox.SelectedItem is ComboBoxItem { Tag: var tag }
            && int.TryParse(tag?.ToString(), out var minutes))
        {
            _preferences.AlwaysOnDuration = TimeSpan.FromMinutes(minutes);
        }
    }

    private void KeepDisplayAwakeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializingPreferences)
        {
            return;
        }

        _preferences.KeepDisplayAwake = KeepDisplayAwakeCheckBox.IsChecked == true;
    }

    private void ShowSettings(int selectedIndex)
    {
        // Only one settings window exists at a time, and Owner keeps it tied to this window; the
        // requested page is selected on both the new-window path and the reuse path.
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(
                _powerStatusReader,
                _lidPolicyReader,
                _startupRegistration,
                _accountLinkService,
                _modeController,
                _preferences,
                _characterPackStore)
            {
                Owner = this
            };
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        else
        {
            _settingsWindow.Show();
            _settingsWindow.Activate();
        }

        _settingsWindow.NavigationList.SelectedIndex = selectedIndex;
    }

    private void PowerSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens Windows Power Options through control.exe using shell execute; a failure is
            // reported in the message panel instead of being thrown.
            Process.Start(new ProcessStartInfo
            {
                FileName = "control.exe",
                Arguments = "powercfg.cpl",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            ShowMessage($"Could not open Windows Power Options: {ex.Message}", true);
        }
    }

    private void AccountLinkService_StateChanged(object? sender, AccountLinkStateChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(RefreshAccountStatus));
    }

    /// <summary>
    /// Rebuilds every status control from the current mode, a fresh power reading, a fresh lid
    /// policy reading and the preferences, then refreshes the account badge too.
    /// </summary>
    private void RefreshStatus()
    {
        var mode = _modeController.CurrentMode;
        ModeSelector.SelectedMode = mode;
        ModeBadgeText.Text = DisplayName(mode);
        ModeIndicator.Fill = mode switch
        {
            PrivitroMode.Awake => (System.Windows.Media.Brush)FindResource("CoralBrush"),
            PrivitroMode.AlwaysOn => (System.Windows.Media.Brush)FindResource("PurpleBrush"),
            _ => (System.Windows.Media.Brush)FindResource("MutedCreamBrush")
        };
        ModeDetailTitle.Text = DisplayName(mode);
        ModeDetailText.Text = mode switch
        {
            PrivitroMode.Sleepy => "Windows follows its normal sleep settings.",
            PrivitroMode.Awake => _preferences.KeepDisplayAwake
                ? "System and display sleep are blocked while the lid stays open."
                : "System sleep is blocked while the lid stays open; the display may turn off.",
            PrivitroMode.AlwaysOn => "Local work can continue with the lid closed, under the active safety limits.",
            _ => string.Empty
        };
        HeroMascot.Mode = mode;
        _characterPackStore.ApplyTo(HeroMascot);
        CharacterNameText.Text = _characterPackStore.ActiveCharacter.DisplayName;

        var power = _powerStatusReader.Read();
        // The percentage is shown only when the reader supplies one; otherwise only the power
        // source is shown.
        BatteryText.Text = power.BatteryPercent.HasValue
            ? power.IsOnBattery
                ? $"Battery {power.BatteryPercent}% · unplugged"
                : $"Battery {power.BatteryPercent}% · plugged in"
            : power.IsOnBattery ? "Running on battery" : "Plugged in";
        LidPolicyText.Text = $"Lid policy · {_lidPolicyReader.Read().Summary}";
        // The session length can't be changed while Always On is running; otherwise the help text
        // previews the stored duration.
        SessionDurationComboBox.IsEnabled = mode != PrivitroMode.AlwaysOn;
        DurationHelpText.Text = mode == PrivitroMode.AlwaysOn
            ? "Switch out of Always On to change this session limit."
            : $"Stops automatically after {FormatDuration(_preferences.AlwaysOnDuration)}.";
        if (mode == PrivitroMode.Sleepy)
        {
            SessionRemainingText.Text = "Ready";
        }
        else if (_modeController.EndsAt is { } endsAt)
        {
            // Remaining time is clamped at zero and shown as whole hours plus leftover minutes;
            // for example, 1 h 35 m 20 s displays as "1h 35m remaining", and a past end time shows
            // "0h 0m". A non-Sleepy mode with no end time shows "Active".
            var remaining = endsAt - DateTimeOffset.UtcNow;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            SessionRemainingText.Text = $"{(int)remaining.TotalHours}h {remaining.Minutes}m remaining";
        }
        else
        {
            SessionRemainingText.Text = "Active";
        }
        RefreshAccountStatus();
    }

    private void RefreshAccountStatus()
    {
        // Not linked gives "Local only", linked and connected gives "Account live", and linked but
        // not connected gives "Account linked"; the indicator turns mint whenever IsConnected is
        // true.
        AccountBadgeText.Text = _accountLinkService.IsLinked
            ? _accountLinkService.IsConnected ? "Account live" : "Account linked"
            : "Local only";
        AccountIndicator.Fill = (System.Windows.Media.Brush)FindResource(
            _accountLinkService.IsConnected ? "MintBrush" : "MutedCreamBrush");
        AccountStatusButton.ToolTip = _accountLinkService.StatusMessage;
    }

    private void Preferences_Changed(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            InitializePreferenceControls();
            RefreshStatus();
        }));
    }

    private void CharacterPackStore_Changed(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(RefreshStatus));
    }

    private void InitializePreferenceControls()
    {
        _initializingPreferences = true;
        // The stored duration is truncated to whole minutes and matched against each item's Tag,
        // so 90 minutes selects the item tagged "90"; if no item matches, the current selection
        // stays as it is.
        var currentMinutes = (int)_preferences.AlwaysOnDuration.TotalMinutes;

        foreach (var item in SessionDurationComboBox.Items)
        {
            if (item is ComboBoxItem comboItem
                && int.TryParse(comboItem.Tag?.ToString(), out var minutes)
                && minutes == currentMinutes)
            {
                SessionDurationComboBox.SelectedItem = comboItem;
                break;
            }
        }

        KeepDisplayAwakeCheckBox.IsChecked = _preferences.KeepDisplayAwake;
        _initializingPreferences = false;
    }

    /// <summary>
    /// Under an hour gives truncated minutes, so 45.5 minutes becomes "45 minutes"; otherwise whole
    /// hours are truncated, so 90 minutes gives "1 hour" and 150 minutes gives "2 hours".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalMinutes < 60)
        {
            return $"{(int)duration.TotalMinutes} minutes";
        }

        var hours = (int)duration.TotalHours;
        return hours == 1 ? "1 hour" : $"{hours} hours";
    }

    private static string DisplayName(PrivitroMode mode)
    {
        // Enum values not listed here fall back to their ToString name.
        return mode switch
        {
            PrivitroMode.Sleepy => "Sleepy",
            PrivitroMode.Awake => "Awake",
            PrivitroMode.AlwaysOn => "Always On",
            _ => mode.ToString()
        };
    }
}
