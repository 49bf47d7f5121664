namespace Privitro.Windows.Services;

public static class CharacterPresetDetails
{
    /// <summary>
    /// Values outside the named members fall back to Original's text.
    /// </summary>
    public static string DisplayName(CharacterPreset preset) => preset switch
    {
        CharacterPreset.Ember => "Ember",
        CharacterPreset.Moss => "Moss",
        _ => "Original"
    };

    public static string Detail(CharacterPreset preset) => preset switch
    {
        CharacterPreset.Ember => "A warm built-in character.",
        CharacterPreset.Moss => "A calm built-in character.",
        _ => "The built-in Privitro character."
    };
}
