/*
 * Keeps a numeric setting as editable text with a caption, unit, hint and inclusive range. Set
 * writes a number into the text, and TryGet parses it back. When the text is not a number or falls
 * outside Min to Max, TryGet returns false with a message naming the caption.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Presentation;

namespace MivoNia.App.ViewModels.Settings;

public sealed partial class ArchiveNumberField : ObservableObject
{
    public ArchiveNumberField(string caption, string unit, string hint, double min, double max)
    {
        Caption = caption;
        Unit = unit;
        Hint = hint;
        Min = min;
        Max = max;
        Text = string.Empty;
    }

    public string Caption { get; }
    public string Unit { get; }
    public string Hint { get; }
    public double Min { get; }

    [ObservableProperty]
    public partial string Text { get; set; }

    public double Max { get; }

    /// <summary>
    /// Rounds to at most three decimals in the current culture, so 1.23456 shows as 1.235 (with
    /// that culture's separator) and 2.0 shows as 2.
    /// </summary>
    public void Set(double value) => Text = value.ToString("0.###", CultureInfo.CurrentCulture);

    public bool TryGet(out double value, out string? error)
    {
        error = null;
        if (!Fmt.TryParseNumber(Text, out value)) { error = $"«{Caption}»: введите число."; return false; }
        if (value < Min || value > Max)
        {
            error = $"«{Caption}»: допустимо {Min.ToString("0.###", CultureInfo.CurrentCulture)}…{Max.ToString("0.###", CultureInfo.CurrentCulture)}{(Unit.Length > 0 ? " " + Unit : string.Empty)}.";
            return false;
        }
        return true;
    }
}
