using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Privitro.Core;
using Privitro.Windows.Services;
using Forms = System.Windows.Forms;

namespace Privitro.Windows;

public partial class App : Application
{
    private const string DefaultAccountUrl = "https://account.sample-app.example/";

    private Forms.NotifyIcon? _trayIcon;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        var preferences = new UserPreferencesService();
        var platform = new WindowsPowerSchemeLidPolicyPlatform();
        var lidPolicyCoordinator = new LidPolicyOverrideCoordinator(platform, new LidPolicyRecoveryFileStore());
        // Recovery runs before anything else reads or changes the lid policy, so a lid change left
        // by a session that ended abruptly is put back first.
        var recovery = lidPolicyCoordinator.RecoverAfterInterruptedSession();
        var powerStatusReader = new WindowsPowerStatusReader();
        var characterPackStore = new CharacterPackStore(preferences);
        // PRIVITRO_ACCOUNT_URL, when set, replaces the default server address; UseShellExecute
        // opens the approval page in the default browser.
        var accountLinkService = new AccountLinkService(
            new Uri(Environment.GetEnvironmentVariable("PRIVITRO_ACCOUNT_URL") ?? DefaultAccountUrl),
            characterPackStore,
            uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }));
        var modeController = new ModeSessionController(lidPolicyCoordinator, powerStatusReader, preferences);
        var mainWindow = new MainWindow(
            modeController,
            powerStatusReader,
            new WindowsLidPolicyReader(platform),
            new StartupRegistrationService(),
            accountLinkService,
            preferences,
            characterPackStore);
        // A failed recovery is only reported; startup goes on.
        if (!recovery.Success)
        {
            mainWindow.ShowMessage(recovery.Message, true);
        }

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Privitro", null, (_, _) => mainWindow.ShowFromTray());
        menu.Items.Add("Sleepy", null, (_, _) => mainWindow.RequestMode(PrivitroMode.Sleepy));
        menu.Items.Add("Awake", null, (_, _) => mainWindow.RequestMode(PrivitroMode.Awake));
        menu.Items.Add("Always On", null, (_, _) => mainWindow.RequestMode(PrivitroMode.AlwaysOn));
        menu.Items.Add("Quit", null, (_, _) =>
        {
            // Sleepy puts back any temporary lid change before the program goes away.
            modeController.SetMode(PrivitroMode.Sleepy);
            mainWindow.AllowClose();
            mainWindow.Close();
            // Disposing the tray icon removes it from the notification area right away instead of
            // leaving a stale icon after Shutdown.
            _trayIcon?.Dispose();
            Shutdown();
        });
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Privitro",
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => mainWindow.ShowFromTray();

        // The onboarding window gets ShowFromTray to call when it finishes, so the main window
        // appears only after onboarding.
        if (preferences.HasCompletedOnboarding)
        {
            mainWindow.ShowFromTray();
        }
        else
        {
            new OnboardingWindow(preferences, characterPackStore, accountLinkService, mainWindow.ShowFromTray).Show();
        }

        if (accountLinkService.IsLinked)
        {
            // Not awaited, so startup does not wait on the network; the sync catches its own
            // errors and reports them through CharacterLibraryStateChanged.
            _ = accountLinkService.SyncCharactersNowAsync();
        }
    }

    private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Only logs; Handled stays false, so WPF still ends the process after this.
        StartupDiagnostics.WriteException("unhandled UI exception", e.Exception);
    }
}
