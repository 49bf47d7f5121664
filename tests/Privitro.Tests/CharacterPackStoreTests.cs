/*
 * Every test resets the Privitro folder and writes a fresh valid fox pack into a temp ZIP, then
 * drives a store built over new UserPreferencesService instances.
 */
using Privitro.Core;
using Privitro.Windows.Services;
using Xunit;

namespace Privitro.Tests;

/// <summary>
/// The store with the real installer and preferences, as the program joins them.
/// </summary>
public sealed class CharacterPackStoreTests
{
    private readonly string _zipPath = Path.Combine(Directory.CreateTempSubdirectory("zips-").FullName, "fox.zip");

    public CharacterPackStoreTests()
    {
        TestSupport.ResetPrivitroFolder();
        File.WriteAllBytes(_zipPath, TestSupport.Pack());
    }

    [Fact]
    public void ImportedPackIsActiveAndStillThereForANewStore()
    {
        var store = new CharacterPackStore(new UserPreferencesService());

        store.ImportAndActivate(_zipPath);

        Assert.Equal("com.example.fox", Assert.Single(store.InstalledCharacters).PackId);
        var active = store.ActiveCharacter;
        Assert.True(active.IsCustom);
        Assert.Equal("com.example.fox", active.Id);
        Assert.True(File.Exists(active.PreviewPath));
        // A brand-new store and preferences still report fox as active, so the choice is
        // persisted, not held in memory.
        Assert.Equal("com.example.fox", new CharacterPackStore(new UserPreferencesService()).ActiveCharacter.Id);
    }

    [Fact]
    public void DefaultIdChoosesTheOriginalAndARemoteDefaultKeepsAChosenBuiltIn()
    {
        var store = new CharacterPackStore(new UserPreferencesService());
        store.ImportAndActivate(_zipPath);

        // Activating the default id picks the Original built-in; afterwards a remote selection of
        // that id leaves the locally chosen Ember in place rather than resetting to Original.
        store.Activate(CharacterPackArchiveInstaller.DefaultPackId);
        Assert.False(store.ActiveCharacter.IsCustom);
        Assert.Equal(CharacterPreset.Original, store.ActiveCharacter.BuiltInPreset);

        store.SelectBuiltIn(CharacterPreset.Ember);
        store.ApplyRemoteSelection(CharacterPackArchiveInstaller.DefaultPackId);
        Assert.Equal("builtin:ember", store.ActiveCharacter.Id);
    }

    [Fact]
    public void PackThatIsNotInstalledCannotBeActivated()
    {
        var store = new CharacterPackStore(new UserPreferencesService());

        // Activating an id with no installed pack throws rather than falling back.
        Assert.Throws<InvalidOperationException>(() => store.Activate("com.example.missing"));
    }

    [Fact]
    public void ZipOverFiveMegabytesIsRefusedBeforeItIsRead()
    {
        var store = new CharacterPackStore(new UserPreferencesService());
        // Held open exclusively, so any attempt to read it would fail with an IOException instead.
        using (var oversized = new FileStream(_zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // One byte over the limit is the smallest size that must fail, and the message names 5
            // MB.
            oversized.SetLength(CharacterPackArchiveInstaller.MaximumArchiveBytes + 1);

            var error = Assert.Throws<InvalidDataException>(() => store.ImportAndActivate(_zipPath));
            Assert.Contains("5 MB", error.Message);
        }

        // The refused import leaves nothing installed.
        Assert.Empty(store.InstalledCharacters);
    }
}
