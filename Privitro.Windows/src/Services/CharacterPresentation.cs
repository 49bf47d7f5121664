namespace Privitro.Windows.Services;

/// <summary>
/// Version and Author are null for a built-in character, and so is PreviewPath, which marks an
/// installed pack.
/// </summary>
public sealed record CharacterPresentation(
    string Id,
    string DisplayName,
    string Detail,
    CharacterPreset BuiltInPreset,
    string? PreviewPath,
    string? Version,
    string? Author)
{
    public bool IsCustom => PreviewPath is not null;
}
