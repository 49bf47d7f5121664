/*
 * Checks that each preference setter persists its value and raises Changed. The test makes four
 * changes, then reads them back through a second service instance loaded from disk.
 */
using Privitro.Windows.Services;
using Xunit;

namespace Privitro.Tests;

public sealed class UserPreferencesServiceTests
{
    public UserPreferencesServiceTests()
    {
        // Wiping the folder makes each test start from defaults.
        TestSupport.ResetPrivitroFolder();
    }

    [Fact]
    public void ChangesAreSavedAndRaiseChanged()
    {
        var preferences = new UserPreferencesService();
        var changes = 0;
        preferences.Changed += (_, _) => changes++;

        preferences.AlwaysOnDuration = TimeSpan.FromHours(2);
        preferences.KeepDisplayAwake = true;
        preferences.SelectBuiltInCharacter(CharacterPreset.Moss);
        preferences.CompleteOnboarding();

        var reloaded = new UserPreferencesService();
        // One Changed event per change, including selecting a character and completing onboarding.
        Assert.Equal(4, changes);
        Assert.Equal(TimeSpan.FromHours(2), reloaded.AlwaysOnDuration);
        Assert.True(reloaded.KeepDisplayAwake);
        Assert.Equal(CharacterPreset.Moss, reloaded.Character);
        Assert.True(reloaded.HasCompletedOnboarding);
    }
}
