/*
 * Each test instance gets its own empty temp packs directory. Tests feed archives built by
 * TestSupport.Pack, with one manifest value or entry altered, to Inspect, which returns a
 * descriptor or throws InvalidDataException, then to Install, which puts the pack under that
 * directory, and read the result back with LoadInstalled.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Privitro.Core;
using Xunit;

namespace Privitro.Tests;

public sealed class CharacterPackArchiveInstallerTests
{
    private readonly string _packsDirectory = Directory.CreateTempSubdirectory("packs-").FullName;

    [Fact]
    public void ValidPackIsInspectedInstalledAndListed()
    {
        var archive = TestSupport.Pack();

        var descriptor = CharacterPackArchiveInstaller.Inspect(archive);
        CharacterPackArchiveInstaller.Install(archive, descriptor, _packsDirectory);

        Assert.Equal(
            new CharacterPackDescriptor("com.example.fox", "1.0.0", "Fox", Convert.ToHexStringLower(SHA256.HashData(archive)), archive.Length),
            descriptor);
        var installed = Assert.Single(CharacterPackArchiveInstaller.LoadInstalled(_packsDirectory));
        // Author is not part of the descriptor; it comes back only through LoadInstalled.
        Assert.Equal(("com.example.fox", "1.0.0", "Test Author"), (installed.PackId, installed.Version, installed.Author));
        Assert.True(File.Exists(installed.PreviewPath));
    }

    [Theory]
    [InlineData("../escape.png")]
    [InlineData("notes.txt")]
    public void UnsafeOrExtraEntryIsRefused(string extraEntry)
    {
        var archive = TestSupport.Pack(entries: files => files[extraEntry] = TestSupport.Png);

        Assert.Throws<InvalidDataException>(() => CharacterPackArchiveInstaller.Inspect(archive));
    }

    [Fact]
    public void ManifestThatBreaksTheFormatIsRefused()
    {
        // An unknown top-level property fails as structure, while an alwaysOn frame rate of 30 and
        // a palette repeating one colour in different letter case fail as format.
        var extraProperty = TestSupport.Pack(manifest: manifest => manifest["homepage"] = "none");
        var wrongFrameRate = TestSupport.Pack(manifest: manifest => manifest["states"]!["alwaysOn"]!["fps"] = 30);
        var clashingPalette = TestSupport.Pack(manifest: manifest => manifest["palette"] = new JsonArray("#ABCDEF", "#abcdef"));

        Assert.Contains("structure", Assert.Throws<InvalidDataException>(() => CharacterPackArchiveInstaller.Inspect(extraProperty)).Message);
        Assert.Contains("format", Assert.Throws<InvalidDataException>(() => CharacterPackArchiveInstaller.Inspect(wrongFrameRate)).Message);
        Assert.Contains("format", Assert.Throws<InvalidDataException>(() => CharacterPackArchiveInstaller.Inspect(clashingPalette)).Message);
    }

    [Theory]
    [InlineData("""[{"ty":4,"ks":{"x":"loopOut()"}}]""")]
    [InlineData("""[{"ty":4,"nm":"https://example.com/a.png"}]""")]
    [InlineData("""[{"ty":2}]""")]
    public void AnimationWithForbiddenContentIsRefused(string layers)
    {
        var archive = TestSupport.Pack(entries: files => files["animations/awake.json"] = TestSupport.Animation(30, layers));

        var error = Assert.Throws<InvalidDataException>(() => CharacterPackArchiveInstaller.Inspect(archive));
        Assert.Equal("Awake animation failed the Privitro animation safety checks.", error.Message);
    }

    [Fact]
    public void NonPngPreviewIsRefused()
    {
        // Bytes that begin like a GIF, not a PNG, under the .png name.
        var archive = TestSupport.Pack(entries: files => files["previews/state-sheet.png"] = "GIF89a"u8.ToArray());

        var error = Assert.Throws<InvalidDataException>(() => CharacterPackArchiveInstaller.Inspect(archive));
        Assert.Contains("invalid PNG", error.Message);
    }

    [Fact]
    public void DescriptorThatDoesNotMatchTheBytesIsRefused()
    {
        var archive = TestSupport.Pack();
        var descriptor = CharacterPackArchiveInstaller.Inspect(archive);

        // A size one byte too large or a different hash fails Install, and LoadInstalled then
        // finds nothing, so the check runs before anything is left in place.
        Assert.Throws<InvalidDataException>(() => CharacterPackArchiveInstaller.Install(
            archive, descriptor with { ArchiveBytes = archive.Length + 1 }, _packsDirectory));
        Assert.Throws<InvalidDataException>(() => CharacterPackArchiveInstaller.Install(
            archive, descriptor with { Sha256 = new string('0', 64) }, _packsDirectory));
        Assert.Empty(CharacterPackArchiveInstaller.LoadInstalled(_packsDirectory));
    }

    [Fact]
    public void LoadInstalledChoosesTheHighestVersionAndSkipsDotFolders()
    {
        // 1.10.0 must beat 1.2.0; compared as plain strings 1.2.0 would win, so the choice has to
        // compare the numeric parts.
        foreach (var version in new[] { "1.10.0", "1.2.0" })
        {
            var archive = TestSupport.Pack(version: version);
            CharacterPackArchiveInstaller.Install(archive, CharacterPackArchiveInstaller.Inspect(archive), _packsDirectory);
        }

        var packFolder = Path.Combine(_packsDirectory, "com.example.fox");
        // A full copy of a version folder under a dot-prefixed name, which LoadInstalled must not
        // count as a version.
        CopyFolder(Path.Combine(packFolder, "1.10.0"), Path.Combine(packFolder, ".incoming-left-over"));

        var installed = Assert.Single(CharacterPackArchiveInstaller.LoadInstalled(_packsDirectory));
        Assert.Equal("1.10.0", installed.Version);
    }

    private static void CopyFolder(string source, string destination)
    {
        // Recreates each file's subfolders below the destination; empty folders are not copied.
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }
}
