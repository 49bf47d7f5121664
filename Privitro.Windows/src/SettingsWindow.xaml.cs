/*
 * Settings window with five pages (General, Appearance, Power, Account, Diagnostics) that reads
 * from and writes to the services passed into its constructor. The constructor subscribes to
 * change events from the account link service, preferences, character pack store and mode
 * controller, and OnClosed removes those same five handlers. Each event handler queues a Refresh
 * method on the window's dispatcher, and those methods redraw controls from current service state.
 * The flags _initializingStartup, _initializingPreferences and _refreshingCharacterLibrary are
 * raised while code sets a control, so that control's change handler does not write the value back
 * to a service or start a selection.
 */
using Privitro.Windows.Services;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Privitro.Windows;

public partial class SettingsWindow : Window
{
    private readonly WindowsPowerStatusReader _powerStatusReader;
    private readonly WindowsLidPolicyReader _lidPolicyReader;
    private readonly StartupRegistrationService _startupRegistration;
    private readonly AccountLinkService _accountLinkService;
    private readonly ModeSessionController _modeController;
    private readonly UserPreferencesService _preferences;
    private readonly CharacterPackStore _characterPackStore;
    /// <summary>
    /// Set while the startup checkbox is assigned from the registration service, so
    /// StartupCheckBox_Changed does not call SetEnabled for a value it just read.
    /// </summary>
    private bool _initializingStartup;
    /// <summary>
    /// Set by RefreshPreferences while it fills the power controls, so their handlers do not store
    /// values back into preferences.
    /// </summary>
    private bool _initializingPreferences;
    /// <summary>
    /// Set while the library list is rebuilt, so the programmatic SelectedItem change does not
    /// trigger a character selection.
    /// </summary>
    private bool _refreshingCharacterLibrary;

    /// <summary>
    /// The constructor wires up events before the first refresh, so any change raised after that
    /// point is queued and redrawn. It then fills static text and shows the current state.
    /// </summary>
    public SettingsWindow(
        WindowsPowerStatusReader powerStatusReader,
        WindowsLidPolicyReader lidPolicyReader,
        StartupRegistrationService startupRegistration,
        AccountLinkService accountLinkService,
        ModeSessionController modeController,
        UserPreferencesService preferences,
        CharacterPackStore characterPackStore)
    {
        InitializeComponent();
        _powerStatusReader = powerStatusReader;
        _lidPolicyReader = lidPolicyReader;
        _startupRegistration = startupRegistration;
        _accountLinkService = accountLinkService;
        _modeController = modeController;
        _preferences = preferences;
        _characterPackStore = characterPackStore;
        // Each subscription here must be paired with a removal in OnClosed, because a publisher's
        // event list keeps this window reachable after it closes.
        _accountLinkService.StateChanged += AccountLinkService_StateChanged;
        _accountLinkService.CharacterLibraryStateChanged += AccountLinkService_CharacterLibraryStateChanged;
        _preferences.Changed += Preferences_Changed;
        _characterPackStore.Changed += CharacterPackStore_Changed;
        _modeController.ModeChanged += ModeController_ModeChanged;

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var displayVersion = version is null ? "Windows beta" : $"Version {version.Major}.{version.Minor}.{version.Build} beta";
        SidebarVersionText.Text = displayVersion;
        BuildVersionText.Text = $"Privitro {displayVersion}";
        WindowsVersionText.Text = $"Windows {Environment.OSVersion.Version} · {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}";
        LogPathText.Text = StartupDiagnostics.LogPath;
        MotionPreferenceText.Text = SystemParameters.ClientAreaAnimation
            ? "Subtle transitions are enabled because Windows animation effects are on."
            : "Transitions are reduced because Windows animation effects are off.";
        // The Appearance page shows the same motion text as General.
        AppearanceMotionPreferenceText.Text = MotionPreferenceText.Text;
        // The preview is fixed to Awake so character previews look the same whatever mode is
        // active.
        CharacterPreview.Mode = Privitro.Core.PrivitroMode.Awake;

        // The guard is raised around the assignment because setting IsChecked raises the Checked
        // or Unchecked event, which would otherwise call SetEnabled.
        _initializingStartup = true;
        StartupCheckBox.IsChecked = _startupRegistration.IsEnabled();
        _initializingStartup = false;
        // RefreshPreferences also ends by calling RefreshCharacterSelection, so this fills the
        // Appearance page as well.
        RefreshPreferences();
        RefreshPowerStatus();
        RefreshAccountState();
    }

    protected override void OnClosed(EventArgs e)
    {
        _accountLinkService.StateChanged -= AccountLinkService_StateChanged;
        _accountLinkService.CharacterLibraryStateChanged -= AccountLinkService_CharacterLibraryStateChanged;
        _preferences.Changed -= Preferences_Changed;
        _characterPackStore.Changed -= CharacterPackStore_Changed;
        _modeController.ModeChanged -= ModeController_ModeChanged;
        base.OnClosed(e);
    }

    private void NavigationList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores selection changes raised before the window has loaded, so the page visibility
        // set in markup stays in place until then.
        if (!IsLoaded)
        {
            return;
        }

        // Clamps SelectedIndex -1 (no selection) to 0, so General is shown. The switch below gives
        // titles for 1 to 4 and uses General for everything else.
        var index = Math.Max(0, NavigationList.SelectedIndex);
        GeneralPage.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        AppearancePage.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        PowerPage.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
        AccountPage.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticsPage.Visibility = index == 4 ? Visibility.Visible : Visibility.Collapsed;
        (PageTitle.Text, PageSubtitle.Text) = index switch
        {
            1 => ("Appearance", "Make Privitro feel like yours."),
            2 => ("Power & safety", "What Windows will do when the lid closes."),
            3 => ("Account", "Optional browser linking across your devices."),
            4 => ("Diagnostics", "Build details and local troubleshooting tools."),
            _ => ("General", "How Privitro behaves on this PC.")
        };

        // Appearance redraws the character state each time it is opened.
        if (index == 1)
        {
            RefreshCharacterSelection();
        }

        // Power status has no change event here, so it is read again each time the Power page
        // opens, along with the preferences.
        if (index == 2)
        {
            RefreshPowerStatus();
            RefreshPreferences();
        }
    }

    /// <summary>
    /// Writes the checkbox state to startup registration; on failure the checkbox is reset from
    /// IsEnabled.
    /// </summary>
    private void StartupCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializingStartup)
        {
            return;
        }

        try
        {
            _startupRegistration.SetEnabled(StartupCheckBox.IsChecked == true);
        }
        catch (Exception ex)
        {
            // The reset is guarded so it does not call SetEnabled again, and the checkbox then
            // shows the real registration rather than the value the user tried to set.
            _initializingStartup = true;
            StartupCheckBox.IsChecked = _startupRegistration.IsEnabled();
            _initializingStartup = false;
            ShowDiagnosticsMessage("Could not update startup: " + ex.Message, true);
        }
    }

    /// <summary>
    /// async void is needed for the event handler signature; SelectOriginalCharacterAsync catches
    /// its own exceptions, so none escape here.
    /// </summary>
    private async void OriginalCharacterButton_Click(object sender, RoutedEventArgs e)
    {
        await SelectOriginalCharacterAsync();
    }

    private void EmberCharacterButton_Click(object sender, RoutedEventArgs e)
    {
        SelectCharacter(CharacterPreset.Ember);
    }

    private void MossCharacterButton_Click(object sender, RoutedEventArgs e)
    {
        SelectCharacter(CharacterPreset.Moss);
    }

    /// <summary>
    /// Ember and Moss are selected only in the local store. Original goes through the account
    /// service instead, using the default pack id.
    /// </summary>
    private void SelectCharacter(CharacterPreset preset)
    {
        _characterPackStore.SelectBuiltIn(preset);
        RefreshCharacterSelection();
    }

    /// <summary>
    /// A failed sync is only written to the log. The view is redrawn either way and shows whatever
    /// character the store now reports as active.
    /// </summary>
    private async Task SelectOriginalCharacterAsync()
    {
        try
        {
            await _accountLinkService.SelectCharacterAsync(Privitro.Core.CharacterPackArchiveInstaller.DefaultPackId);
        }
        catch (Exception exception)
        {
            StartupDiagnostics.WriteException("character selection sync", exception);
        }

        RefreshCharacterSelection();
    }

    /// <summary>
    /// Asks for one ZIP file, then installs and activates it while the library controls are shown
    /// as busy.
    /// </summary>
    private async void ImportCharacterButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import an Privitro character",
            Filter = "Privitro character ZIP (*.zip)|*.zip",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Busy mode disables Import, Marketplace and Sync until the finally block clears it.
        SetCharacterLibraryBusy(true, "Checking and installing the character pack…", isError: false);
        string finalMessage = string.Empty;
        var finalError = false;
        try
        {
            var sourcePath = dialog.FileName;
            // ImportAndActivate runs on a thread-pool thread so the window stays responsive. The
            // await resumes on the UI thread, which lets the finally block update controls.
            var installed = await Task.Run(() => _characterPackStore.ImportAndActivate(sourcePath));
            finalMessage = $"{installed.DisplayName} is installed and selected on this PC.";
        }
        catch (Exception exception)
        {
            StartupDiagnostics.WriteException("local character import", exception);
            // An InvalidDataException message is shown to the user as it is. Any other failure
            // shows generic text, and its details go only to the log.
            finalMessage = exception is InvalidDataException
                ? exception.Message
                : "Windows could not import that character pack.";
            finalError = true;
        }
        finally
        {
            // RefreshCharacterSelection itself ends by applying the account service's status, so
            // the next call must come after it to show the import result. Success text is then
            // recoloured mint, because SetCharacterLibraryBusy uses the muted brush for
            // non-errors.
            RefreshCharacterSelection();
            SetCharacterLibraryBusy(false, finalMessage, finalError);
            if (!finalError)
            {
                CharacterLibraryStatus.Foreground = (System.Windows.Media.Brush)FindResource("MintBrush");
            }
        }
    }

    /// <summary>
    /// Asks the account service to sync packs now. Failures are logged without a message here; the
    /// service's own status event can report progress and errors.
    /// </summary>
    private async void SyncCharactersButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _accountLinkService.SyncCharactersNowAsync();
        }
        catch (Exception exception)
        {
            StartupDiagnostics.WriteException("manual character sync", exception);
        }

        RefreshCharacterSelection();
    }

    /// <summary>
    /// An InvalidOperationException from CreateMarketplaceUrlAsync is treated as "not linked" and
    /// shown in the library status. Other failures are only logged.
    /// </summary>
    private async void MarketplaceButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var uri = await _accountLinkService.CreateMarketplaceUrlAsync();
            OpenUri(uri.AbsoluteUri);
        }
        catch (InvalidOperationException)
        {
            CharacterLibraryStatus.Text = "Link your Privitro account first, then open the marketplace.";
            CharacterLibraryStatus.Foreground = (System.Windows.Media.Brush)FindResource("CoralBrush");
        }
        catch (Exception exception)
        {
            StartupDiagnostics.WriteException("open character marketplace", exception);
        }
    }

    /// <summary>
    /// Returns early in three cases: during a refresh, when the selection is not a library item
    /// (such as a cleared selection), or when the clicked pack is already active. Re-clicking the
    /// current pack therefore does not sync again.
    /// </summary>
    private async void CharacterLibraryList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_refreshingCharacterLibrary || CharacterLibraryList.SelectedItem is not CharacterLibraryItem selected || selected.IsSelected)
        {
            return;
        }

        try
        {
            await _accountLinkService.SelectCharacterAsync(selected.PackId);
        }
        catch (Exception exception)
        {
            StartupDiagnostics.WriteException("character selection sync", exception);
        }

        RefreshCharacterSelection();
    }

    /// <summary>
    /// Each ComboBoxItem's Tag holds a whole number of minutes as text; for example, Tag "30"
    /// stores a 30-minute Always On limit. Items whose Tag does not parse are ignored.
    /// </summary>
    private void PowerDurationComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_initializingPreferences
            || PowerDurationComboBox.SelectedItem is not System.Windows.Controls.ComboBoxItem item
            || !int.TryParse(item.Tag?.ToString(), out var minutes))
        {
            return;
        }

        _preferences.AlwaysOnDuration = TimeSpan.FromMinutes(minutes);
    }

    /// <summary>
    /// Stores the display setting unless RefreshPreferences is the one setting the checkbox.
    /// </summary>
    private void PowerKeepDisplayAwakeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializingPreferences)
        {
            return;
        }

        _preferences.KeepDisplayAwake = PowerKeepDisplayAwakeCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Disabling the button first blocks a second click while linking starts; RefreshAccountState
    /// sets it again from the service state afterwards.
    /// </summary>
    private async void LinkAccountButton_Click(object sender, RoutedEventArgs e)
    {
        LinkAccountButton.IsEnabled = false;
        await _accountLinkService.BeginLinkAsync();
        RefreshAccountState();
    }

    /// <summary>
    /// Same pattern as linking: the button stays disabled until RefreshAccountState reads the
    /// result.
    /// </summary>
    private async void UnlinkAccountButton_Click(object sender, RoutedEventArgs e)
    {
        UnlinkAccountButton.IsEnabled = false;
        await _accountLinkService.UnlinkAsync();
        RefreshAccountState();
    }

    private void OpenAccountButton_Click(object sender, RoutedEventArgs e)
    {
        OpenUri("https://account.sample-app.example");
    }

    /// <summary>
    /// Opens the Power Options control panel applet through control.exe.
    /// </summary>
    private void PowerOptionsButton_Click(object sender, RoutedEventArgs e)
    {
        StartProcess("control.exe", "powercfg.cpl");
    }

    /// <summary>
    /// GetDirectoryName returns null when the log path has no directory part, and that case is
    /// reported as an error.
    /// </summary>
    private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var directory = Path.GetDirectoryName(StartupDiagnostics.LogPath);
        if (directory is null)
        {
            ShowDiagnosticsMessage("The local log folder is unavailable.", true);
            return;
        }

        // The folder is created first so Explorer can open it even before any log has been
        // written.
        Directory.CreateDirectory(directory);
        StartProcess("explorer.exe", directory);
    }

    /// <summary>
    /// Builds a five-line plain-text summary (build, Windows version, power, lid policy, link
    /// state) and puts it on the clipboard; for example, on battery at 57% the power line reads
    /// "Power: Battery (57%)".
    /// </summary>
    private void CopySummaryButton_Click(object sender, RoutedEventArgs e)
    {
        var status = _powerStatusReader.Read();
        var policy = _lidPolicyReader.Read();
        var power = status.IsOnBattery
            ? $"Power: Battery ({status.BatteryPercent?.ToString() ?? "unknown"}%)"
            : $"Power: Plugged in ({status.BatteryPercent?.ToString() ?? "no battery"})";
        var summary = string.Join(Environment.NewLine,
            BuildVersionText.Text,
            WindowsVersionText.Text,
            power,
            "Lid policy: " + policy.Summary,
            "Account: " + (_accountLinkService.IsLinked ? "linked" : "not linked"));
        Clipboard.SetText(summary);
        ShowDiagnosticsMessage("System summary copied. It contains no account IDs or credentials.", false);
    }

    /// <summary>
    /// When the lid policy cannot be read, the message is shown in error colour. Otherwise
    /// SupportsAlwaysOnFor, given the current power source, chooses which ready message appears.
    /// </summary>
    private void ReadinessCheckButton_Click(object sender, RoutedEventArgs e)
    {
        var status = _powerStatusReader.Read();
        var policy = _lidPolicyReader.Read();
        if (!policy.WasReadSuccessfully)
        {
            ShowDiagnosticsMessage("Awake is ready. Windows did not expose the active lid policy, so test Always On on this PC before the demo.", true);
            return;
        }

        var supportsAlwaysOn = policy.SupportsAlwaysOnFor(status.IsOnBattery);
        ShowDiagnosticsMessage(supportsAlwaysOn
            ? "Demo ready. Awake and Always On can start with the current power settings."
            : "Demo ready. Awake can start now; Always On will show the one-time session permission panel.",
            false);
    }

    /// <summary>
    /// Service events only queue the redraw with BeginInvoke, so control updates happen on the
    /// dispatcher thread after the handler returns.
    /// </summary>
    private void AccountLinkService_StateChanged(object? sender, AccountLinkStateChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(RefreshAccountState);
    }

    /// <summary>
    /// The event's busy flag, message and error flag are applied first. The character refresh that
    /// follows then reapplies the service's stored status.
    /// </summary>
    private void AccountLinkService_CharacterLibraryStateChanged(object? sender, CharacterLibraryStateChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(() =>
        {
            SetCharacterLibraryBusy(e.IsSyncing, e.Message, e.IsError);
            RefreshCharacterSelection();
        });
    }

    private void CharacterPackStore_Changed(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(RefreshCharacterSelection);
    }

    /// <summary>
    /// Four cases come from the power source and whether a percentage is reported; for example, on
    /// battery at 42% the text is "Battery · 42% remaining".
    /// </summary>
    private void RefreshPowerStatus()
    {
        var status = _powerStatusReader.Read();
        PowerSourceText.Text = status.IsOnBattery
            ? status.BatteryPercent is int batteryPercent ? $"Battery · {batteryPercent}% remaining" : "Running on battery"
            : status.BatteryPercent is int pluggedPercent ? $"Plugged in · battery {pluggedPercent}%" : "Plugged in · no battery reported";
        PowerPolicyText.Text = "Active lid policy · " + _lidPolicyReader.Read().Summary;
    }

    private void Preferences_Changed(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(RefreshPreferences);
    }

    /// <summary>
    /// A mode change re-runs RefreshPreferences because whether the duration box is enabled depends
    /// on whether Always On is active.
    /// </summary>
    private void ModeController_ModeChanged(object? sender, ModeChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(RefreshPreferences);
    }

    /// <summary>
    /// Pushes preference values into the Power controls under the guard flag, so their handlers do
    /// not write the same values back.
    /// </summary>
    private void RefreshPreferences()
    {
        _initializingPreferences = true;
        // Truncates to whole minutes (90.5 becomes 90) and selects the first item whose Tag
        // matches. If none matches, the previous selection stays.
        var currentMinutes = (int)_preferences.AlwaysOnDuration.TotalMinutes;
        foreach (var item in PowerDurationComboBox.Items.OfType<System.Windows.Controls.ComboBoxItem>())
        {
            if (item.Tag is not null && int.TryParse(item.Tag.ToString(), out var minutes) && minutes == currentMinutes)
            {
                PowerDurationComboBox.SelectedItem = item;
                break;
            }
        }

        PowerKeepDisplayAwakeCheckBox.IsChecked = _preferences.KeepDisplayAwake;
        // The session limit is locked while Always On is active; it applies to the next Always On
        // session.
        PowerDurationComboBox.IsEnabled = _modeController.CurrentMode != Privitro.Core.PrivitroMode.AlwaysOn;
        PowerDurationHelpText.Text = _modeController.CurrentMode == Privitro.Core.PrivitroMode.AlwaysOn
            ? "Switch out of Always On before changing the active session limit."
            : "Choose the limit for the next Always On session.";
        _initializingPreferences = false;
        // Called after the guard is cleared, so every preference refresh also redraws the
        // character state.
        RefreshCharacterSelection();
    }

    /// <summary>
    /// Redraws the preview, the three built-in preset buttons and the installed-pack list from the
    /// store's active character.
    /// </summary>
    private void RefreshCharacterSelection()
    {
        var active = _characterPackStore.ActiveCharacter;
        _characterPackStore.ApplyTo(CharacterPreview);
        CharacterPreviewName.Text = active.DisplayName;
        CharacterPreviewDetail.Text = active.Detail;
        var selectedBrush = (System.Windows.Media.Brush)FindResource("MintBrush");
        var normalBrush = (System.Windows.Media.Brush)FindResource("LowContrastBorderBrush");
        // A custom pack maps to null, so no built-in button is marked Selected even if
        // BuiltInPreset holds a value.
        var builtInPreset = active.IsCustom ? (CharacterPreset?)null : active.BuiltInPreset;
        OriginalCharacterButton.BorderBrush = builtInPreset == CharacterPreset.Original ? selectedBrush : normalBrush;
        EmberCharacterButton.BorderBrush = builtInPreset == CharacterPreset.Ember ? selectedBrush : normalBrush;
        MossCharacterButton.BorderBrush = builtInPreset == CharacterPreset.Moss ? selectedBrush : normalBrush;
        OriginalCharacterStatus.Text = builtInPreset == CharacterPreset.Original ? "Selected" : "Choose";
        EmberCharacterStatus.Text = builtInPreset == CharacterPreset.Ember ? "Selected" : "Choose";
        MossCharacterStatus.Text = builtInPreset == CharacterPreset.Moss ? "Selected" : "Choose";
        OriginalCharacterStatus.Foreground = builtInPreset == CharacterPreset.Original ? selectedBrush : normalBrush;
        EmberCharacterStatus.Foreground = builtInPreset == CharacterPreset.Ember ? selectedBrush : normalBrush;
        MossCharacterStatus.Foreground = builtInPreset == CharacterPreset.Moss ? selectedBrush : normalBrush;

        // A row counts as selected when its pack id equals the active character's Id. That row's
        // status reads "Selected", and every other row reads "Choose".
        var libraryItems = _characterPackStore.InstalledCharacters
            .Select(pack => new CharacterLibraryItem(
                pack.PackId,
                pack.DisplayName,
                pack.PreviewPath,
                "Version " + pack.Version + " · " + pack.Author,
                active.Id == pack.PackId,
                active.Id == pack.PackId ? "Selected" : "Choose"))
            .ToArray();
        // The guard keeps the SelectedItem assignment below from reaching
        // CharacterLibraryList_SelectionChanged and starting a new selection.
        _refreshingCharacterLibrary = true;
        CharacterLibraryList.ItemsSource = libraryItems;
        CharacterLibraryList.SelectedItem = libraryItems.FirstOrDefault(item => item.IsSelected);
        _refreshingCharacterLibrary = false;
        // With no installed packs, the list is hidden and the empty-state panel is shown instead.
        CharacterLibraryList.Visibility = libraryItems.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        CharacterLibraryEmptyState.Visibility = libraryItems.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The busy state and status line always end up reflecting the account service, replacing
        // any message shown earlier.
        SetCharacterLibraryBusy(_accountLinkService.IsCharacterSyncing, _accountLinkService.CharacterStatusMessage, _accountLinkService.CharacterStatusIsError);
    }

    /// <summary>
    /// Maps the linked, connected and linking flags onto the Account page. The title covers four
    /// cases: linked and connected, linked only, waiting for browser approval, or not linked.
    /// </summary>
    private void RefreshAccountState()
    {
        var linked = _accountLinkService.IsLinked;
        var connected = _accountLinkService.IsConnected;
        var linking = _accountLinkService.IsLinking;
        AccountStatusTitle.Text = linked
            ? connected ? "Linked and connected" : "Account linked"
            : linking ? "Waiting for browser approval" : "Not linked";
        AccountStatusDetail.Text = _accountLinkService.StatusMessage;
        // Dot colour: mint when connected, coral while linking, muted otherwise. Connected takes
        // priority over linking.
        AccountStatusDot.Fill = (System.Windows.Media.Brush)FindResource(connected ? "MintBrush" : linking ? "CoralBrush" : "MutedCreamBrush");
        AccountProgress.Visibility = linking ? Visibility.Visible : Visibility.Collapsed;
        LinkAccountButton.Visibility = linked ? Visibility.Collapsed : Visibility.Visible;
        LinkAccountButton.IsEnabled = !linking;
        LinkAccountButton.Content = linking ? "Waiting for approval…" : "Link account";
        UnlinkAccountButton.Visibility = linked ? Visibility.Visible : Visibility.Collapsed;
        UnlinkAccountButton.IsEnabled = linked;
        // Here Marketplace and Sync also wait for linking to finish. SetCharacterLibraryBusy sets
        // the same two buttons without that check, so whichever method runs last decides their
        // state.
        MarketplaceButton.IsEnabled = linked && !linking && !_accountLinkService.IsCharacterSyncing;
        SyncCharactersButton.IsEnabled = linked && !linking && !_accountLinkService.IsCharacterSyncing;
    }

    /// <summary>
    /// Shows or hides the sync spinner, locks the library buttons while busy, and sets the status
    /// text in coral for errors or muted cream otherwise.
    /// </summary>
    private void SetCharacterLibraryBusy(bool isBusy, string message, bool isError)
    {
        CharacterSyncProgress.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        ImportCharacterButton.IsEnabled = !isBusy;
        MarketplaceButton.IsEnabled = !isBusy && _accountLinkService.IsLinked;
        SyncCharactersButton.IsEnabled = !isBusy && _accountLinkService.IsLinked;
        CharacterLibraryStatus.Text = message;
        CharacterLibraryStatus.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "CoralBrush" : "MutedCreamBrush");
    }

    /// <summary>
    /// Diagnostics feedback shares one text block, so each call replaces the previous message.
    /// </summary>
    private void ShowDiagnosticsMessage(string message, bool isError)
    {
        DiagnosticsMessage.Text = message;
        DiagnosticsMessage.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "CoralBrush" : "MintBrush");
        DiagnosticsMessage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// With shell execution, the URI opens in the default handler for its scheme, such as the
    /// default browser.
    /// </summary>
    private void OpenUri(string uri)
    {
        StartProcess(uri, null);
    }

    /// <summary>
    /// Failures are reported on the Diagnostics page's message even when the request came from
    /// another page.
    /// </summary>
    private void StartProcess(string fileName, string? arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments ?? string.Empty,
                UseShellExecute = true,
            });
        }
        catch (Exception exception)
        {
            ShowDiagnosticsMessage("Windows could not open that item: " + exception.Message, true);
        }
    }

    /// <summary>
    /// One row of the installed-character list. Metadata holds the version and author line, and
    /// Status is the "Selected" or "Choose" label.
    /// </summary>
    private sealed record CharacterLibraryItem(string PackId, string DisplayName, string PreviewPath, string Metadata, bool IsSelected, string Status);
}
