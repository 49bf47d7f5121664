using System.IO;
using System.Text.Json;

namespace Privitro.Windows.Services;

/// <summary>
/// Each change is saved at once and then raises Changed, which may come from any thread.
/// </summary>
public sealed class UserPreferencesService
{
    /// <summary>
    /// Default naming keeps PascalCase keys; enums are written as numbers and TimeSpan as text such
    /// as "01:00:00".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Privitro",
        "preferences.json");
    private readonly object _gate = new();
    private readonly Preferences _values;

    public UserPreferencesService()
    {
        try
        {
            // A missing file, or one holding null, gives defaults. A corrupt one is logged,
            // defaults are used, and the next change overwrites it.
            _values = File.Exists(_path)
                ? JsonSerializer.Deserialize<Preferences>(File.ReadAllText(_path), JsonOptions) ?? new Preferences()
                : new Preferences();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("preferences read", ex);
            _values = new Preferences();
        }
    }

    public event EventHandler? Changed;

    public TimeSpan AlwaysOnDuration
    {
        get => _values.AlwaysOnDuration;
        set => Update(values => values.AlwaysOnDuration = value);
    }

    public bool KeepDisplayAwake
    {
        get => _values.KeepDisplayAwake;
        set => Update(values => values.KeepDisplayAwake = value);
    }

    public CharacterPreset Character => _values.Character;

    /// <summary>
    /// Null while a built-in character is chosen.
    /// </summary>
    public string? ActiveCharacterPackId => _values.ActiveCharacterPackId;

    public bool HasCompletedOnboarding => _values.HasCompletedOnboarding;

    public void SelectBuiltInCharacter(CharacterPreset preset)
    {
        Update(values =>
        {
            values.Character = preset;
            values.ActiveCharacterPackId = null;
        });
    }

    public void SelectCustomCharacter(string packId)
    {
        // Character keeps its last built-in value while a pack is active.
        Update(values => values.ActiveCharacterPackId = packId);
    }

    public void CompleteOnboarding()
    {
        Update(values => values.HasCompletedOnboarding = true);
    }

    private void Update(Action<Preferences> change)
    {
        // The lock keeps each change and its write together, so writes from two threads cannot
        // interleave.
        lock (_gate)
        {
            change(_values);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_values, JsonOptions));
            }
            catch (Exception ex)
            {
                // The change still holds for this run; only its persistence is lost.
                StartupDiagnostics.WriteException("preferences save", ex);
            }
        }

        // Raised after the lock is released, on the thread that made the change.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private sealed class Preferences
    {
        /// <summary>
        /// A session lasts one hour unless changed.
        /// </summary>
        public TimeSpan AlwaysOnDuration { get; set; } = TimeSpan.FromHours(1);

        public bool KeepDisplayAwake { get; set; }

        public CharacterPreset Character { get; set; } = CharacterPreset.Original;

        public string? ActiveCharacterPackId { get; set; }

        public bool HasCompletedOnboarding { get; set; }
    }
}
