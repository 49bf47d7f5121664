/*
 * Immutable value record holding a pack's identity, version, display name, hash string and archive
 * size in bytes.
 */
namespace Privitro.Core;

public sealed record CharacterPackDescriptor(
    string PackId,
    string Version,
    string DisplayName,
    string Sha256,
    long ArchiveBytes);
