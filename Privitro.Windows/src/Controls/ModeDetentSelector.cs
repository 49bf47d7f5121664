using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Privitro.Core;

namespace Privitro.Windows.Controls;

/// <summary>
/// A user's choice only raises ModeRequested; the selection moves when the window sets
/// SelectedMode, so a refused request leaves it where it was.
/// </summary>
public sealed class ModeDetentSelector : UniformGrid
{
    private readonly Dictionary<PrivitroMode, RadioButton> _choices = new();
    private PrivitroMode _selectedMode;

    public ModeDetentSelector()
    {
        // One row, so the three choices sit side by side.
        Rows = 1;
        foreach (var (mode, label) in new[] { (PrivitroMode.Sleepy, "Sleepy"), (PrivitroMode.Awake, "Awake"), (PrivitroMode.AlwaysOn, "Always On") })
        {
            var choice = new RadioButton { Content = label, Margin = new System.Windows.Thickness(0, 0, 12, 0) };
            choice.Click += (_, _) =>
            {
                ModeRequested?.Invoke(this, mode);
                // Redraws the checks from _selectedMode, which clears the radio button's own check
                // unless a handler has set SelectedMode meanwhile.
                ShowSelection();
            };
            _choices.Add(mode, choice);
            Children.Add(choice);
        }

        ShowSelection();
    }

    public event EventHandler<PrivitroMode>? ModeRequested;

    public PrivitroMode SelectedMode
    {
        get => _selectedMode;
        set
        {
            _selectedMode = value;
            ShowSelection();
        }
    }

    private void ShowSelection()
    {
        foreach (var (mode, choice) in _choices)
        {
            // Exactly one choice is checked, the one matching _selectedMode.
            choice.IsChecked = mode == _selectedMode;
        }
    }
}
