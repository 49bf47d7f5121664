/*
 * Runs a five-page first-run wizard. Back and Next move a clamped step index, and ShowStep maps
 * that index to page visibility, button text and an indicator strip. The account page mirrors the
 * AccountLinkService flags, and it is refreshed on the UI thread whenever the service raises
 * StateChanged. The mode picker only updates preview controls and the mascot. Finishing the last
 * page records completion before closing, and closing the window unsubscribes from the service and
 * invokes the finish callback no more than once.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Privitro.Core;
using Privitro.Windows.Services;

namespace Privitro.Windows;

public partial class OnboardingWindow : Window
{
    /// <summary>
    /// lastStep is the zero-based index of the final page, so it must stay one less than
    /// totalSteps, which only feeds the step label.
    /// </summary>
    private const int lastStep = 4;
    private const int totalSteps = 5;

    private readonly UserPreferencesService _preferences;
    private readonly CharacterPackStore _characterPackStore;
    private readonly AccountLinkService _accountLinkService;
    private readonly Action _onFinished;
    private int _step;
    /// <summary>
    /// _completed is set only by finishing the last page, and _didNotify limits the callback to a
    /// single call.
    /// </summary>
    private bool _completed;
    private bool _didNotify;

    public OnboardingWindow(
        UserPreferencesService preferences,
        CharacterPackStore characterPackStore,
        AccountLinkService accountLinkService,
        Action onFinished)
    {
        InitializeComponent();
        _preferences = preferences;
        _characterPackStore = characterPackStore;
        _accountLinkService = accountLinkService;
        _onFinished = onFinished;
        // The matching unsubscribe in OnClosing stops the service from calling back into this
        // window after it closes.
        _accountLinkService.StateChanged += AccountLinkService_StateChanged;
        _characterPackStore.ApplyTo(PracticeMascot);
        _characterPackStore.ApplyTo(ReadyMascot);
        ReadyMascot.Mode = PrivitroMode.Awake;
        // The preview mode and account status are set before ShowStep(0), so the first page opens
        // with its content filled in.
        SelectPracticeMode(PrivitroMode.Sleepy);
        RefreshAccountState();
        ShowStep(0);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _accountLinkService.StateChanged -= AccountLinkService_StateChanged;
        base.OnClosing(e);
        NotifyFinishedOnce();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (_step > 0)
        {
            ShowStep(_step - 1);
        }
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_step < lastStep)
        {
            ShowStep(_step + 1);
            return;
        }

        // Preferences are saved and _completed is set before Close, so NotifyFinishedOnce sees a
        // finished run and skips the dismissal message.
        _preferences.CompleteOnboarding();
        _completed = true;
        Close();
    }

    private void PracticeModeSelector_ModeRequested(object sender, PrivitroMode mode)
    {
        SelectPracticeMode(mode);
    }

    private async void OnboardingLinkAccountButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled while the link attempt is awaited to block repeat clicks.
        // RefreshAccountState then re-enables it unless the service still reports linking.
        OnboardingLinkAccountButton.IsEnabled = false;
        await _accountLinkService.BeginLinkAsync();
        RefreshAccountState();
    }

    private void ShowStep(int step)
    {
        // Clamping keeps the index in 0..4, so exactly one page is visible. For example,
        // ShowStep(7) shows ReadyPage.
        _step = Math.Clamp(step, 0, lastStep);
        ModesPage.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
        SafetyPage.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        PermissionPage.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        AccountPage.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
        ReadyPage.Visibility = _step == 4 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = _step == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The step 3 label depends on the link state, so RefreshAccountState rewrites it while
        // that page is open.
        NextButton.Content = _step switch
        {
            3 => _accountLinkService.IsLinked ? "Continue" : "Skip for now",
            4 => "Start using Privitro",
            _ => "Continue"
        };
        StepLabel.Text = $"Step {_step + 1} of {totalSteps}";

        var indicators = new[] { Step0Indicator, Step1Indicator, Step2Indicator, Step3Indicator, Step4Indicator };
        for (var index = 0; index < indicators.Length; index += 1)
        {
            // The current step's dot is 26 wide and accented: purple on step 2, mint on step 3,
            // coral otherwise. Every other dot is 7 wide and grey.
            indicators[index].Width = index == _step ? 26 : 7;
            indicators[index].Background = index == _step
                ? (_step switch
                {
                    2 => (Brush)FindResource("PurpleBrush"),
                    3 => (Brush)FindResource("MintBrush"),
                    _ => (Brush)FindResource("CoralBrush")
                })
                : new SolidColorBrush(Color.FromRgb(0x4D, 0x45, 0x4F));
        }

        NextButton.Focus();
    }

    private void SelectPracticeMode(PrivitroMode mode)
    {
        PracticeModeSelector.SelectedMode = mode;
        PracticeMascot.Mode = mode;
        switch (mode)
        {
            case PrivitroMode.Sleepy:
                PracticeModeTitle.Text = "Sleepy";
                PracticeModeDetail.Text = "Windows follows its normal sleep settings.";
                break;
            case PrivitroMode.Awake:
                PracticeModeTitle.Text = "Awake";
                PracticeModeDetail.Text = "Idle system sleep is blocked while the lid stays open.";
                break;
            case PrivitroMode.AlwaysOn:
                PracticeModeTitle.Text = "Always On";
                PracticeModeDetail.Text = "Local work can continue after the lid closes, with permission and safety limits.";
                break;
            // Any other mode value shows its enum name with no detail text.
            default:
                PracticeModeTitle.Text = mode.ToString();
                PracticeModeDetail.Text = string.Empty;
                break;
        }
    }

    private void AccountLinkService_StateChanged(object? sender, AccountLinkStateChangedEventArgs e)
    {
        // BeginInvoke queues the refresh on the window's dispatcher thread, where its controls can
        // be changed, without blocking whoever raised the event.
        Dispatcher.BeginInvoke(new Action(RefreshAccountState));
    }

    private void RefreshAccountState()
    {
        var linked = _accountLinkService.IsLinked;
        var live = _accountLinkService.IsConnected;
        var linking = _accountLinkService.IsLinking;

        OnboardingAccountTitle.Text = linked
            ? (live ? "Account linked and live" : "Account linked")
            : (linking ? "Waiting for browser approval" : "No account linked");
        OnboardingAccountDetail.Text = _accountLinkService.StatusMessage;
        OnboardingAccountProgress.Visibility = linking ? Visibility.Visible : Visibility.Collapsed;
        OnboardingLinkAccountButton.Visibility = linked ? Visibility.Collapsed : Visibility.Visible;
        OnboardingLinkAccountButton.IsEnabled = !linking;
        OnboardingLinkAccountButton.Content = linking ? "Waiting for approval…" : "Sign in in your browser";
        // The dot is mint when live, coral while linking, and muted otherwise, so an account that
        // is linked but not live shows muted.
        AccountHeroDot.Fill = (Brush)FindResource(live ? "MintBrush" : (linking ? "CoralBrush" : "MutedCreamBrush"));
        if (_step == 3)
        {
            NextButton.Content = linked ? "Continue" : "Skip for now";
        }
    }

    private void NotifyFinishedOnce()
    {
        if (_didNotify)
        {
            return;
        }

        _didNotify = true;
        // Reaching this branch means the window closed without Next being pressed on the last
        // page.
        if (!_completed)
        {
            StartupDiagnostics.WriteMessage("Windows onboarding was dismissed before completion.");
        }

        _onFinished();
    }
}
