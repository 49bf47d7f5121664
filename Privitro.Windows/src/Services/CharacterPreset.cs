namespace Privitro.Windows.Services;

/// <summary>
/// Saved in preferences.json as a number, so reordering members changes saved choices.
/// </summary>
public enum CharacterPreset
{
    Original,
    Ember,
    Moss
}
