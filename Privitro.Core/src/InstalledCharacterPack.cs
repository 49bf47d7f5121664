/*
 * Immutable record describing an installed pack and the folder it lives in.
 */
namespace Privitro.Core;

public sealed record InstalledCharacterPack(
    string PackId,
    string Version,
    string DisplayName,
    string Author,
    string Sha256,
    string RootPath)
{
    /// <summary>
    /// Rebuilt from RootPath on every read; the file's existence is never checked.
    /// </summary>
    public string PreviewPath => Path.Combine(RootPath, "previews", "selected-character.png");
}
