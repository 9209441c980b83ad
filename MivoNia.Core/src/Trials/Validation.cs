using System.Text.Json;
using System.Text.Json.Serialization;

namespace MivoNia.Core.Trials;

/// <summary>
/// Верхняя и нижняя границы нормативной огибающей в одном нормализованном моменте.
/// </summary>
public sealed class EnvelopePoint
{
    public double TimeS { get; set; }
    public double Upper { get; set; }
    public double Lower { get; set; }

    public EnvelopePoint Clone() => (EnvelopePoint)MemberwiseClone();
}

/// <summary>
/// Нормативная огибающая — изолированный контур ГОСТ Р 52907‑2021 (таблицы 8.x, 13, рисунок 9.1)
/// со своим опорным значением.
/// </summary>
public sealed class NormEnvelope
{
    private const double Epsilon = 1e-12;

    /// <summary>Описание контура: номер таблицы ГОСТ, тип работы и опорное значение.</summary>
    public string Reference { get; set; } = string.Empty;

    /// <summary>Что показывает контур: напряжение или частоту.</summary>
    public EnvelopeQuantity Quantity { get; set; } = EnvelopeQuantity.Voltage;

    /// <summary>Ненормальная работа (границы носят условный характер и строку
    /// «ненормальная работа» выводят отдельным признаком).</summary>
    public bool Abnormal { get; set; }

    /// <summary>Логарифмическая ось времени (запуск двигателя, рисунок 9.1).</summary>
    public bool LogTime { get; set; }

    public List<EnvelopePoint> Points { get; set; } = new();

    /// <summary>Единица измерения для вывода.</summary>
    [JsonIgnore]
    public string Unit => Quantity == EnvelopeQuantity.Frequency ? "Гц" : "В";

    /// <summary>Последняя точка огибающей (последняя заданная граница).</summary>
    [JsonIgnore]
    public EnvelopePoint? Tail => Points.Count > 0 ? Points[^1] : null;

    /// <summary>Последняя заданная граница огибающей: после неё границ нет.</summary>
    [JsonIgnore]
    public double EndS => Points.Count > 0 ? Points[^1].TimeS : 0;

    /// <summary>
    /// Границы огибающей в момент <paramref name="timeS"/>. Требования ГОСТ заданы точками,
    /// поэтому между ними границы линейны; та же интерполяция на логарифмической оси.
    /// </summary>
    public (double Upper, double Lower) At(double timeS)
    {
        // With no points the bounds are infinite, so no sample can cross them; Problems reports
        // the empty envelope separately.
        if (Points.Count == 0)
            return (double.PositiveInfinity, double.NegativeInfinity);
        // Before the first point, and at it, the first point's bounds hold.
        if (timeS <= Points[0].TimeS)
            return (Points[0].Upper, Points[0].Lower);

        // The search runs from the end so the last point at or before timeS wins; with two points
        // at the same time, the later one sets the bounds from that moment on.
        for (var i = Points.Count - 1; i >= 0; i--)
        {
            var left = Points[i];
            if (timeS < left.TimeS)
                continue;
            // Past the last point the tail's bounds are held.
            if (i == Points.Count - 1)
                return (left.Upper, left.Lower);

            var right = Points[i + 1];
            var span = right.TimeS - left.TimeS;
            // A zero-length span is a vertical step in the limit, and the right-hand bounds apply.
            if (span <= Epsilon)
                return (right.Upper, right.Lower);
            // On a log axis a left time of zero has no logarithm, so that segment is interpolated
            // linearly. Example: left 1 s, right 100 s, time 10 s gives alpha 0.5.
            var alpha = LogTime && left.TimeS > 0
                ? Math.Log(timeS / left.TimeS) / Math.Log(right.TimeS / left.TimeS)
                : (timeS - left.TimeS) / span;
            // Clamping keeps rounding from pushing the result outside the two points' bounds.
            alpha = Math.Clamp(alpha, 0, 1);
            return (left.Upper + ((right.Upper - left.Upper) * alpha),
                    left.Lower + ((right.Lower - left.Lower) * alpha));
        }
        return (Points[0].Upper, Points[0].Lower);
    }

    /// <summary>
    /// Проблемы со значениями огибающей. Просматриваются все заданные точки.
    /// Пустая огибающая не проходит проверку: «пересечений нет» означало бы годный результат
    /// без единой границы.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var issues = new List<string>();
        if (Points.Count < 1)
            issues.Add("В огибающей нет точек.");
        // Equal times are allowed, because they form vertical steps. Each point is compared with
        // the largest earlier finite time, so one out-of-order point does not flag every point
        // after it.
        var previous = double.NegativeInfinity;
        for (var i = 0; i < Points.Count; i++)
        {
            var point = Points[i];
            var at = $"точка {i + 1}";
            if (!double.IsFinite(point.TimeS) || point.TimeS < 0)
                issues.Add($"Огибающая, {at}: время не может быть отрицательным.");
            else if (point.TimeS < previous - Epsilon)
                issues.Add($"Огибающая, {at}: время меньше, чем у предыдущей точки.");
            // A log axis needs times above zero.
            if (LogTime && point.TimeS <= 0)
                issues.Add($"Огибающая, {at}: на логарифмической шкале время больше нуля.");
            if (!double.IsFinite(point.Upper) || !double.IsFinite(point.Lower))
                issues.Add($"Огибающая, {at}: границы — числа.");
            else if (point.Lower > point.Upper)
                issues.Add($"Огибающая, {at}: нижняя граница больше верхней.");
            if (double.IsFinite(point.TimeS))
                previous = Math.Max(previous, point.TimeS);
        }
        return issues;
    }

    /// <summary>
    /// Копия огибающей с границами, умноженными на коэффициент относительного изменения
    /// опорного напряжения стенда на записи.
    /// </summary>
    public NormEnvelope Scaled(double factor)
    {
        // Clone copies the points, so scaling never changes this envelope.
        var copy = Clone();
        foreach (var point in copy.Points)
        {
            point.Upper *= factor;
            point.Lower *= factor;
        }
        return copy;
    }

    public NormEnvelope Clone()
    {
        var copy = (NormEnvelope)MemberwiseClone();
        // The points list is replaced with copies; otherwise the clone would share mutable points
        // with the original.
        copy.Points = Points.Select(point => point.Clone()).ToList();
        return copy;
    }

    /// <summary>Описание контура: номер таблицы ГОСТ, тип работы и опорное значение для вывода.</summary>
    public string Describe() =>
        (Quantity == EnvelopeQuantity.Frequency ? "Частота" : "Напряжение")
        + ", " + (Abnormal ? "ненормальная работа" : "нормальные переходы")
        + (string.IsNullOrWhiteSpace(Reference) ? string.Empty : $" ({Reference.Trim()})");
}

/// <summary>
/// Пределы осей для разбора и отрисовки огибающей: целые декады на логарифмической шкале,
/// линейная шкала с округлённым вверх концом на переходном процессе.
/// </summary>
public sealed record EnvelopeScale(bool Log, double Start, double End, double Low, double High)
{
    public static EnvelopeScale For(
        NormEnvelope envelope, IEnumerable<(double TimeS, double Value)> samples)
    {
        var end = envelope.EndS;
        double start;
        double stop;
        if (envelope.LogTime)
        {
            // The axis starts at the decade at or below the first positive time, or at 0.01 if
            // there is none. The 1e-9 keeps an exact decade such as 0.1 from being floored to 0.01
            // by Log10 rounding.
            var first = envelope.Points.Select(point => point.TimeS).Where(time => time > 0)
                .DefaultIfEmpty(0.01).Min();
            start = Math.Pow(10, Math.Floor(Math.Log10(first) + 1e-9));
            // The axis stops one decade above the decade holding the end, so an end of 2.5 s gives
            // 10 s and an end of exactly 10 s gives 100 s. Max keeps Log10 off zero.
            stop = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(end, start)) + 1e-9) + 1);
        }
        else
        {
            start = 0;
            // This adds 40 % headroom and then rounds up. Example: an end of 0.5 s gives 0.7,
            // which rounds to 0.8.
            stop = end > 0 ? NiceCeiling(end * 1.4) : 1;
        }
        // Samples past the right edge and non-finite values do not widen the vertical range.
        var values = envelope.Points.SelectMany(point => new[] { point.Upper, point.Lower })
            .Concat(samples.Where(sample => sample.TimeS <= stop).Select(sample => sample.Value))
            .Where(double.IsFinite)
            .ToList();
        var low = values.Count > 0 ? values.Min() : 0;
        var high = values.Count > 0 ? values.Max() : 1;
        // The margin is the largest of 5 % of the range, 0.5 % of the top and 0.5 units. Example:
        // 200–240 V gives 2 V, so the axis runs from 198 to 242.
        var margin = Math.Max((high - low) * 0.05, Math.Max(Math.Abs(high) * 0.005, 0.5));
        return new EnvelopeScale(envelope.LogTime, start, stop, low - margin, high + margin);
    }

    /// <summary>
    /// Время графика: всё, что вне области визуализации — слева, справа или не число, —
    /// попадает на ближайший её край.
    /// </summary>
    public double Clamp(double time) =>
        Math.Clamp(double.IsFinite(time) ? time : Start, Start, End);

    /// <summary>
    /// Координата времени из <c>[0; 1]</c> на поле графика: линейная или логарифмическая
    /// шкала времени. Вход проходит через <see cref="Clamp"/>, поэтому результат всегда
    /// внутри поля.
    /// </summary>
    public double Position(double time)
    {
        var clipped = Clamp(time);
        return Log ? Math.Log10(clipped / Start) / Math.Log10(End / Start)
            : (clipped - Start) / (End - Start);
    }

    /// <summary>
    /// Подписи горизонтальной оси: декады на логарифмической шкале, шаг «1‑2‑2,5‑5·10^k» на линейной.
    /// </summary>
    public IEnumerable<(double Value, bool Major, string Label)> Ticks(int count)
    {
        if (Log)
        {
            // Decades are major ticks, and 2× and 5× are minor ticks. Example: 0.01–10 gives 0.01,
            // 0.02, 0.05, 0.1 … 10. The 1e-9 absorbs the error from repeated multiplication.
            for (var decade = Start; decade <= End * (1 + 1e-9); decade *= 10)
            {
                yield return (decade, true, TextFormat.Number(decade, Decimals(decade)));
                // The loop stops at the last decade so no minor ticks are drawn past End.
                if (decade * 10 > End * (1 + 1e-9))
                    break;
                yield return (decade * 2, false, string.Empty);
                yield return (decade * 5, false, string.Empty);
            }
            yield break;
        }
        var step = NiceStep(End - Start, Math.Max(1, count));
        for (var time = Start; time <= End + (step * 1e-9); time += step)
        {
            // A value within rounding of zero is snapped to zero so the label shows "0".
            var shown = Math.Abs(time) < step * 1e-9 ? 0 : time;
            yield return (shown, true, TextFormat.Number(shown, Decimals(step)));
        }
    }

    /// <summary>Число знаков после запятой подписи главного деления по его шагу.</summary>
    public static int Decimals(double step)
    {
        if (!double.IsFinite(step) || step <= 0)
            return 0;
        // This returns the fewest digits, up to 3, that make the step whole. Example: 2.5 gives 1
        // and 0.25 gives 2.
        for (var digits = 0; digits < 3; digits++)
        {
            var scaled = step * Math.Pow(10, digits);
            if (Math.Abs(scaled - Math.Round(scaled)) < 1e-6 * Math.Max(1, scaled))
                return digits;
        }
        return 3;
    }

    /// <summary>Шаг главных делений оси «1‑2‑2,5‑5·10^k», не меньше доли диапазона на одно деление.</summary>
    public static double NiceStep(double span, int count)
    {
        if (!(span > 0) || !double.IsFinite(span) || count < 1)
            return 1;
        // Example: a span of 7 with 5 ticks gives a raw step of 1.4, and the step chosen is 2.
        var raw = span / count;
        var pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        foreach (var factor in new[] { 1.0, 2.0, 2.5, 5.0 })
        {
            if (factor * pow >= raw * (1 - 1e-9))
                return factor * pow;
        }
        return 10 * pow;
    }

    /// <summary>Округление вверх до 1,0; 1,2; 1,4; 1,5; 2; 2,5; 3; 4; 5; 6;
    /// 8; 10 — границы огибающей не «уезжают» под рамку.</summary>
    private static double NiceCeiling(double value)
    {
        var pow = Math.Pow(10, Math.Floor(Math.Log10(value)));
        foreach (var factor in new[] { 1.0, 1.2, 1.4, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, 6.0, 8.0 })
        {
            if (factor * pow >= value * (1 - 1e-9))
                return factor * pow;
        }
        return 10 * pow;
    }
}
