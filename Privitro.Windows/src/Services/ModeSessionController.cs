using System.Runtime.InteropServices;
using Privitro.Core;

namespace Privitro.Windows.Services;

/// <summary>
/// Owns the current mode. Events are raised on the thread that created the controller (the UI
/// thread), and SetThreadExecutionState is called there too, because it holds per thread.
/// </summary>
public sealed class ModeSessionController
{
    /// <summary>
    /// SetThreadExecutionState flags; ES_CONTINUOUS sent alone clears any earlier requirement.
    /// </summary>
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

    private readonly LidPolicyOverrideCoordinator _lidPolicyCoordinator;
    private readonly WindowsPowerStatusReader _powerStatusReader;
    private readonly UserPreferencesService _preferences;
    private readonly SynchronizationContext _context;
    private readonly Timer _timer;
    private DateTimeOffset _alwaysOnStartedAt;

    public ModeSessionController(
        LidPolicyOverrideCoordinator lidPolicyCoordinator,
        WindowsPowerStatusReader powerStatusReader,
        UserPreferencesService preferences)
    {
        _lidPolicyCoordinator = lidPolicyCoordinator;
        _powerStatusReader = powerStatusReader;
        _preferences = preferences;
        // When there is no current context, the plain SynchronizationContext posts to the thread
        // pool instead of one fixed thread.
        _context = SynchronizationContext.Current ?? new SynchronizationContext();
        // Changed may arrive on any thread; posting moves the execution-state update onto the
        // context, and it picks up a changed KeepDisplayAwake.
        _preferences.Changed += (_, _) => _context.Post(_ => ApplyExecutionState(), null);
        // First tick one second after construction, then every second; each tick is posted to the
        // context as well.
        _timer = new Timer(_ => _context.Post(_ => Tick(), null), null, TickInterval, TickInterval);
    }

    public event EventHandler<ModeChangedEventArgs>? ModeChanged;

    public event EventHandler? StatusUpdated;

    public PrivitroMode CurrentMode { get; private set; } = PrivitroMode.Sleepy;

    /// <summary>
    /// Reads the current duration, so changing it moves a running session's end: started at T with
    /// 1 h ends at T+1 h, and switching to 2 h gives T+2 h.
    /// </summary>
    public DateTimeOffset? EndsAt => CurrentMode == PrivitroMode.AlwaysOn
        ? _alwaysOnStartedAt + _preferences.AlwaysOnDuration
        : null;

    public PowerPolicyOperationResult SetMode(PrivitroMode mode)
    {
        // Asking for the current mode touches neither the lid policy nor the execution state.
        if (mode == CurrentMode)
        {
            return PowerPolicyOperationResult.Completed($"{DisplayName(mode)} is already on.");
        }

        if (mode == PrivitroMode.AlwaysOn)
        {
            // Only Always On is checked against the safety policy; Sleepy and Awake are always
            // entered.
            var refused = RefuseStart();
            return refused ?? Enter(mode, $"{DisplayName(mode)} is on.");
        }

        return Enter(mode, mode == PrivitroMode.Sleepy
            ? "Windows can sleep normally again."
            : $"{DisplayName(mode)} is on.");
    }

    /// <summary>
    /// The lid override is applied only after the safety check passes; if it fails, the mode stays
    /// as it was.
    /// </summary>
    public PowerPolicyOperationResult SetAlwaysOnWithTemporaryLidOverride(bool continueOnBattery)
    {
        var refused = RefuseStart();
        if (refused is not null)
        {
            return refused;
        }

        var applied = _lidPolicyCoordinator.ApplyTemporaryOverride(continueOnBattery);
        if (!applied.Success)
        {
            return applied;
        }

        Enter(PrivitroMode.AlwaysOn, applied.Message);
        return applied;
    }

    private PowerPolicyOperationResult? RefuseStart()
    {
        var decision = SafetyPolicy.CanStart(_powerStatusReader.Read());
        // Error code 0 marks a refusal that did not come from Windows.
        return decision.ShouldStop ? PowerPolicyOperationResult.Failed(0, decision.Message) : null;
    }

    /// <summary>
    /// Leaving Always On puts the lid policy back. A failed restoration still leaves the mode, and
    /// its record stays for a retry on the next start.
    /// </summary>
    private PowerPolicyOperationResult Enter(PrivitroMode mode, string message, bool isSafetyStop = false)
    {
        var result = PowerPolicyOperationResult.Completed(message);
        // The lid policy is put back before the mode changes away from Always On.
        if (CurrentMode == PrivitroMode.AlwaysOn)
        {
            var restored = _lidPolicyCoordinator.Restore();
            if (!restored.Success)
            {
                result = PowerPolicyOperationResult.Failed(restored.ErrorCode, message + " " + restored.Message);
            }
        }

        if (mode == PrivitroMode.AlwaysOn)
        {
            // Entering Always On restarts the session clock that EndsAt and the safety checks use.
            _alwaysOnStartedAt = DateTimeOffset.UtcNow;
        }

        CurrentMode = mode;
        ApplyExecutionState();
        ModeChanged?.Invoke(this, new ModeChangedEventArgs(result.Message, isSafetyStop));
        return result;
    }

    private void Tick()
    {
        // Only Always On sessions are checked; Awake runs without a limit.
        if (CurrentMode == PrivitroMode.AlwaysOn)
        {
            var decision = SafetyPolicy.EvaluateSession(
                _alwaysOnStartedAt,
                DateTimeOffset.UtcNow,
                _powerStatusReader.Read(),
                _preferences.AlwaysOnDuration);
            if (decision.ShouldStop)
            {
                Enter(PrivitroMode.Sleepy, decision.Message, isSafetyStop: true);
            }
        }

        // Raised on every tick in any mode, so a countdown can refresh.
        StatusUpdated?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyExecutionState()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // In Sleepy, ES_CONTINUOUS alone releases the earlier keep-awake request.
        var state = EsContinuous;
        if (CurrentMode != PrivitroMode.Sleepy)
        {
            state |= EsSystemRequired | (_preferences.KeepDisplayAwake ? EsDisplayRequired : 0);
        }

        SetThreadExecutionState(state);
    }

    private static string DisplayName(PrivitroMode mode)
    {
        // Gives "Always On"; the other modes use their enum names.
        return mode == PrivitroMode.AlwaysOn ? "Always On" : mode.ToString();
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
