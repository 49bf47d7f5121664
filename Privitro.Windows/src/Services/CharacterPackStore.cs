/*
 * Keeps the list of character packs installed in a folder under local app data and decides which
 * character is active by combining that list with the user preferences. Installing a pack,
 * activating one or selecting a built-in preset updates the preferences and then raises Changed,
 * so listeners can re-read ActiveCharacter or call ApplyTo to push it onto a mascot view. The
 * installed list is re-read from disk at construction and after each install. It is swapped in as
 * a whole under a lock, so readers always get a complete list.
 */
using System.IO;
using Privitro.Core;
using Privitro.Windows.Controls;

namespace Privitro.Windows.Services;

public sealed class CharacterPackStore
{
    private const long MaximumPackBytes = CharacterPackArchiveInstaller.MaximumArchiveBytes;
    private const string RemoteDefaultId = CharacterPackArchiveInstaller.DefaultPackId;

    private readonly UserPreferencesService _preferences;
    private readonly string _packsDirectory;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced as a whole by Refresh and never changed in place, so a reference taken under the
    /// lock stays consistent while the caller enumerates it.
    /// </summary>
    private IReadOnlyList<InstalledCharacterPack> _installedCharacters = [];

    public CharacterPackStore(UserPreferencesService preferences)
    {
        _preferences = preferences;
        _packsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Privitro",
            "CharacterPacks");
        Refresh();
    }

    public event EventHandler? Changed;

    public IReadOnlyList<InstalledCharacterPack> InstalledCharacters
    {
        get
        {
            lock (_gate)
            {
                return _installedCharacters;
            }
        }
    }

    public CharacterPresentation ActiveCharacter
    {
        get
        {
            // A saved custom pack id wins only if that pack is still installed. A stale id, for
            // example for a pack whose folder is gone, falls back to the built-in preset stored in
            // preferences.
            string? customId = _preferences.ActiveCharacterPackId;
            if (customId is not null)
            {
                InstalledCharacterPack? installed = InstalledCharacters.FirstOrDefault(pack => pack.PackId == customId);
                if (installed is not null)
                {
                    return FromInstalled(installed);
                }
            }

            return FromBuiltIn(_preferences.Character);
        }
    }

    /// <summary>
    /// Existence and size are checked before the whole file is read into memory, so an oversized
    /// archive is never loaded. The result is only inspected, and nothing is installed.
    /// </summary>
    public CharacterPackDescriptor InspectLocalArchive(string archivePath)
    {
        var file = new FileInfo(archivePath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("The selected character ZIP no longer exists.");
        }

        if (file.Length > MaximumPackBytes)
        {
            throw new InvalidDataException("The character ZIP must be no larger than 5 MB.");
        }

        return CharacterPackArchiveInstaller.Inspect(File.ReadAllBytes(archivePath));
    }

    /// <summary>
    /// The checks are repeated because the file can change between inspecting and importing. The
    /// bytes are read once, so the archive that is inspected is the same archive that is installed.
    /// </summary>
    public InstalledCharacterPack ImportAndActivate(string archivePath)
    {
        var file = new FileInfo(archivePath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("The selected character ZIP no longer exists.");
        }

        if (file.Length > MaximumPackBytes)
        {
            throw new InvalidDataException("The character ZIP must be no larger than 5 MB.");
        }

        byte[] archive = File.ReadAllBytes(archivePath);
        CharacterPackDescriptor descriptor = CharacterPackArchiveInstaller.Inspect(archive);
        return Install(archive, descriptor, activate: true);
    }

    public InstalledCharacterPack Install(byte[] archive, CharacterPackDescriptor descriptor, bool activate)
    {
        InstalledCharacterPack installed = CharacterPackArchiveInstaller.Install(archive, descriptor, _packsDirectory);
        // Reloads the list before activating, so ActiveCharacter, Activate and HasInstalled can
        // see the new pack.
        Refresh();
        if (activate)
        {
            _preferences.SelectCustomCharacter(installed.PackId);
        }

        // Raised even when activate is false, because the installed list itself has changed.
        Changed?.Invoke(this, EventArgs.Empty);
        return installed;
    }

    /// <summary>
    /// Id, version and hash must all match, and the hash is compared case-insensitively. A new
    /// version or a different archive under the same id therefore counts as not installed.
    /// </summary>
    public bool HasInstalled(CharacterPackDescriptor descriptor) =>
        InstalledCharacters.Any(pack => pack.PackId == descriptor.PackId &&
                                        pack.Version == descriptor.Version &&
                                        string.Equals(pack.Sha256, descriptor.Sha256, StringComparison.OrdinalIgnoreCase));

    public void Activate(string packId)
    {
        // The remote default id maps to the built-in Original preset rather than to an installed
        // pack.
        if (packId == RemoteDefaultId)
        {
            _preferences.SelectBuiltInCharacter(CharacterPreset.Original);
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (!InstalledCharacters.Any(pack => pack.PackId == packId))
        {
            throw new InvalidOperationException("This character has not finished downloading to this PC.");
        }

        _preferences.SelectCustomCharacter(packId);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SelectBuiltIn(CharacterPreset preset)
    {
        _preferences.SelectBuiltInCharacter(preset);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Applies a remotely chosen character.</summary>
    /// <remarks>The remote default only switches back to the original character when a custom pack is active.</remarks>
    public void ApplyRemoteSelection(string packId)
    {
        if (packId == RemoteDefaultId)
        {
            if (_preferences.ActiveCharacterPackId is not null)
            {
                Activate(packId);
            }
            return;
        }

        // Any other id goes through Activate, so it throws if that pack is not installed yet.
        Activate(packId);
    }

    public void ApplyTo(MascotView mascot)
    {
        CharacterPresentation active = ActiveCharacter;
        // For a custom pack, the preset is Original and the preview path is set. For a built-in
        // preset, the preview path is null.
        mascot.Character = active.BuiltInPreset;
        mascot.CustomPreviewPath = active.PreviewPath;
        mascot.CharacterDisplayName = active.DisplayName;
    }

    private void Refresh()
    {
        IReadOnlyList<InstalledCharacterPack> installed = CharacterPackArchiveInstaller.LoadInstalled(_packsDirectory);
        lock (_gate)
        {
            _installedCharacters = installed;
        }
    }

    /// <summary>
    /// The id is "builtin:" followed by the lowercased enum name, so CharacterPreset.Original gives
    /// "builtin:original". The preview path, version and author are null.
    /// </summary>
    private static CharacterPresentation FromBuiltIn(CharacterPreset preset) =>
        new(
            "builtin:" + preset.ToString().ToLowerInvariant(),
            CharacterPresetDetails.DisplayName(preset),
            CharacterPresetDetails.Detail(preset),
            preset,
            null,
            null,
            null);

    private static CharacterPresentation FromInstalled(InstalledCharacterPack pack) =>
        new(
            pack.PackId,
            pack.DisplayName,
            "By " + pack.Author + " · synced character pack",
            CharacterPreset.Original,
            pack.PreviewPath,
            pack.Version,
            pack.Author);
}
