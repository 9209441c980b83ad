using System.ComponentModel;
using MivoNia.Core;

namespace MivoNia.Presentation;

/// <summary>
/// Число на экране, которое не прыгает при обновлении: знаков после запятой — заданное число,
/// по шкале, а без неё по самому значению с запасом на обратном пути через границу разряда;
/// под текст держится место самого длинного из показанных. <see cref="Reset"/> — при смене единиц.
/// </summary>
public sealed class StableNumber : INotifyPropertyChanged
{
    /// <summary>Знаки, выбранные по значению без шкалы; держатся до сброса.</summary>
    private int? chosen;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Показываемый текст; без значения — прочерк.</summary>
    public string Text { get; private set; } = TextFormat.Missing;

    /// <summary>Самый длинный текст с последнего сброса: ширина поля не меняется.</summary>
    public string Reserve { get; private set; } = string.Empty;

    /// <param name="value">Значение; null или не число — прочерк.</param>
    /// <param name="scale">Шкала (номинал, норма): по ней выбираются знаки и место под текст.</param>
    /// <param name="decimals">Знаки после запятой, если заданы.</param>
    /// <param name="signed">Показывать плюс у положительного.</param>
    public void Show(double? value, double? scale = null, int? decimals = null, bool signed = false)
    {
        int? places = decimals
            ?? (scale is { } range && double.IsFinite(range) ? DecimalsFor(Math.Abs(range)) : null);
        if (places is null && value is { } current && double.IsFinite(current))
        {
            int wanted = DecimalsFor(Math.Abs(current));
            // Fewer places are taken at once; more only when the value has fallen clearly (10 %)
            // below the boundary, so a value hovering at 10 does not flap between 9,99 and 10,0.
            if (chosen is { } kept && wanted > kept && DecimalsFor(Math.Abs(current) * 1.1) <= kept)
                wanted = kept;
            places = chosen = wanted;
        }
        places ??= chosen;

        string text = value is { } number && double.IsFinite(number) && places is { } shown
            ? Format(number, shown, signed)
            : TextFormat.Missing;
        string reserve = Reserve;
        if (text.Length > reserve.Length) reserve = text;
        if (scale is { } bound && double.IsFinite(bound) && places is { } scalePlaces
            && Format(Math.Abs(bound), scalePlaces, signed) is var scaleText && scaleText.Length > reserve.Length)
            reserve = scaleText;
        Set(text, reserve);
    }

    /// <summary>Забывает выбранные знаки и место: следующий показ выбирает их заново.</summary>
    public void Reset()
    {
        chosen = null;
        Set(TextFormat.Missing, string.Empty);
    }

    /// <summary>Три значащие цифры: до 10 — два знака, до 100 — один, дальше — целые.</summary>
    public static int DecimalsFor(double magnitude) =>
        !double.IsFinite(magnitude) || magnitude < 10 ? 2 : magnitude < 100 ? 1 : 0;

    private static string Format(double value, int places, bool signed) =>
        signed ? TextFormat.Signed(value, places) : TextFormat.Fixed(value, places);

    private void Set(string text, string reserve)
    {
        if (text != Text)
        {
            Text = text;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
        }
        if (reserve != Reserve)
        {
            Reserve = reserve;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Reserve)));
        }
    }
}
