using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Model;
using MivoNia.Core.Trials;
using MivoNia.Presentation;

namespace MivoNia.App.ViewModels.Trials;

/// <summary>
/// Выбор режима cos φ для одного набора ИО и перевод выбора в
/// <see cref="PowerFactorSpec"/> домена: режим «Custom» — своё значение
/// cos φ, ёмкостный характер — только в своих.
/// В черновике (<c>inheritable</c>) первым стоит «как в программе» — спека null.
/// </summary>
public sealed partial class PowerFactorEditor : ObservableObject
{
    /// <summary>Id первого режима в черновике — значения «как в программе».</summary>
    public const string Inherit = "inherit";

    public PowerFactorEditor(bool inheritable)
    {
        List<TrialOption> modes = [new TrialOption("Unity", "1 (только активная)"),
            new TrialOption("Rated", "номинальный (инд.)"), new TrialOption("Custom", "свой")];
        if (inheritable)
            modes.Insert(0, new TrialOption(Inherit, "как в программе"));
        Modes = modes;
        selectedMode = modes[0];
        Characters = new[]
        {
            new TrialOption(nameof(LoadKind.Inductive), "индуктивный (L)"),
            new TrialOption(nameof(LoadKind.Capacitive), "ёмкостный (C) — только в своих"),
        };
        selectedCharacter = Characters[0];
    }

    public IReadOnlyList<TrialOption> Modes { get; }

    public IReadOnlyList<TrialOption> Characters { get; }

    /// <summary>Своё значение cos φ — поле ввода нужно только этому режиму.</summary>
    public bool IsCustom => SelectedMode.Id == nameof(PowerFactorMode.Custom);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustom))]
    private TrialOption selectedMode;

    [ObservableProperty]
    private TrialOption selectedCharacter;

    [ObservableProperty]
    private string value = "0,8";

    /// <summary>Спека — <c>null</c> в черновике, когда cos φ «как в программе».</summary>
    public PowerFactorSpec? ToSpec(List<string> problems, string where)
    {
        if (SelectedMode.Id == Inherit)
            return null;
        // Mode ids double as PowerFactorMode names for Enum.Parse, which would throw on the
        // inherit id, so that id must be handled first.
        PowerFactorSpec spec = new() { Mode = Enum.Parse<PowerFactorMode>(SelectedMode.Id) };
        if (spec.Mode == PowerFactorMode.Custom)
        {
            // On bad input the spec is still returned without a value, and the problem is recorded
            // so the caller can reject the whole set.
            if (Fmt.TryParseNumber(Value, out double value) && value >= 0 && value <= 1)
                spec.Value = value;
            else
                problems.Add($"{where}: cos φ — введите число от 0 до 1.");
            // Only custom mode carries a character; Unity and Rated leave the spec's default.
            spec.Character = Enum.Parse<LoadKind>(SelectedCharacter.Id);
        }
        return spec;
    }

    /// <summary>Показать спеку в редакторе (<c>null</c> — первый режим списка).</summary>
    public void Load(PowerFactorSpec? spec)
    {
        // Null selects Modes[0]: inherit in a draft, Unity otherwise.
        SelectedMode = spec is null
            ? Modes[0]
            : Modes.First(option => option.Id == spec.Mode.ToString());
        // The 0.8 fallback matches the field's initial text, so a spec without a value shows the
        // same default.
        Value = TrialText.Number(spec?.Value ?? 0.8, 3);
        SelectedCharacter = Characters.First(option => option.Id == (spec?.Character ?? LoadKind.Inductive).ToString());
    }
}
