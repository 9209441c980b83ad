using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Trials;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>One editable trial option, such as its caption and power factor.</summary>
public sealed partial class ProgramOptionEditor : ObservableObject
{
    /// <summary>The power factor choices the card offers.</summary>
    public static readonly IReadOnlyList<TrialOption> PowerFactors =
    [
        new(string.Empty, "не меняет"),
        new("Rated", "номинальный cos φ (инд.)"),
    ];

    /// <summary>
    /// Holds a custom factor read from the stored option; it is written back only while the rated
    /// choice is not selected.
    /// </summary>
    private PowerFactorSpec? customFactor;

    /// <summary>Which option this card shows.</summary>
    public string Key { get; init; } = string.Empty;

    [ObservableProperty]
    private string caption = string.Empty;

    /// <summary>
    /// Starts on the first choice, so an editor not made by From writes back no power factor.
    /// </summary>
    [ObservableProperty]
    private TrialOption selectedPowerFactor = PowerFactors[0];

    /// <summary>Reads the stored option into the card's editable form.</summary>
    public static ProgramOptionEditor From(ProgramOption option)
    {
        var editor = new ProgramOptionEditor
        {
            Key = option.Key,
            Caption = option.Caption,
        };
        // Only the per-standard mode maps to the rated choice; a custom or missing factor shows as
        // the first choice.
        editor.SelectedPowerFactor = option.PowerFactor is not null
            && option.PowerFactor.Mode == PowerFactorMode.Rated
            ? PowerFactors[1]
            : PowerFactors[0];
        // A custom factor has no choice of its own in the list; it is kept and written back
        // unchanged unless the rated choice is picked.
        editor.customFactor = option.PowerFactor is { Mode: PowerFactorMode.Custom } custom
            ? custom.Clone()
            : null;
        return editor;
    }

    /// <summary>Writes what the card shows into the stored option, keeping <see cref="Key"/>.</summary>
    public ProgramOption ToOption() => new()
    {
        Key = Key,
        Caption = Caption.Trim(),
        PowerFactor = SelectedPowerFactor.Id == "Rated"
            ? new PowerFactorSpec { Mode = PowerFactorMode.Rated }
            : customFactor?.Clone(),
    };
}
