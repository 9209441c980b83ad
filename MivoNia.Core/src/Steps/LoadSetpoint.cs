using MivoNia.Core.Model;

namespace MivoNia.Core.Steps;

/// <summary>How the required load is given.</summary>
public enum SetpointMode
{
    /// <summary>P and Q in kW and kvar.</summary>
    ActiveReactive,
    /// <summary>P in kW and cos φ.</summary>
    ActivePowerFactor,
    /// <summary>S in kVA and cos φ.</summary>
    ApparentPowerFactor,
}

/// <summary>
/// The unit-conscious, user-entered form of a load target. Calculation
/// still receives a <see cref="LoadTarget"/>.
/// </summary>
public sealed record LoadSetpoint(
    SetpointMode Mode,
    double First,
    double Second,
    LoadKind Character)
{
    /// <summary>A safe start for missing or invalid input.</summary>
    public static LoadSetpoint Active(double kw)
        => new(SetpointMode.ActiveReactive, kw, 0, LoadKind.Inductive);

    /// <summary>The entered power factor, or null for P + Q.</summary>
    public double? PowerFactor
        => SetpointModes.UsesPowerFactor(Mode) ? Second : null;

    /// <summary>The problem, if this is not a valid setpoint.</summary>
    public string? Problem()
    {
        // NaN and infinities fail IsFinite, so this one check rejects them along with negatives.
        if (!double.IsFinite(First) || First < 0)
            return Mode == SetpointMode.ApparentPowerFactor
                ? "S должна быть неотрицательным числом."
                : "P должна быть неотрицательным числом.";
        if (!double.IsFinite(Second) || Second < 0)
            return SetpointModes.UsesPowerFactor(Mode)
                ? "cos φ должен быть числом от 0 до 1."
                : "Q должна быть неотрицательным числом.";
        // Even P + Q with Q = 0 needs an inductive or capacitive character; an active kind is
        // rejected here.
        if (!LoadKinds.IsReactive(Character))
            return "Характер реактивной нагрузки — индуктивный или ёмкостный.";
        if (SetpointModes.UsesPowerFactor(Mode) && Second > 1)
            return "cos φ не может быть больше 1.";
        // P = 0 with cos φ 0 passes this check and converts to a zero target.
        if (Mode == SetpointMode.ActivePowerFactor && Second <= 0 && First > 0)
            return "При задании P + cos φ cos φ должен быть больше 0.";

        return null;
    }

    /// <summary>Convert the entered quantities into active W / reactive var of the load.</summary>
    public LoadTarget ToTarget()
    {
        // Despite the names, activeVar holds active power in W and apparentVa holds reactive power
        // in var.
        double activeVar, apparentVa;
        switch (Mode)
        {
            case SetpointMode.ActivePowerFactor:
                // 300 kW at cos φ 0.8 gives Q = 300000 · 0.6 / 0.8 = 225000 var.
                activeVar = First * 1000;
                // cos φ = P / S. At cos φ = 0, S is due entirely to Q, which cannot
                // be derived from P alone; the form rejects that before conversion.
                apparentVa = Second <= 0
                    ? 0
                    : activeVar * Math.Sqrt(Math.Max(0, 1 - Second * Second)) / Second;
                break;
            case SetpointMode.ApparentPowerFactor:
                // 500 kVA at cos φ 0.8 gives P = 400000 W and Q = 300000 var.
                activeVar = First * 1000 * Second;
                // Max(0, …) stops Sqrt returning NaN if cos φ is above 1; Problem rejects that,
                // but ToTarget does not call it.
                apparentVa = First * 1000 * Math.Sqrt(Math.Max(0, 1 - Second * Second));
                break;
            default:
                activeVar = First * 1000;
                apparentVa = Second * 1000;
                break;
        }

        // Both parts are rounded to whole W and var, and only the reactive part takes the
        // character's sign.
        return new LoadTarget(
            (long)Math.Round(activeVar),
            (long)Math.Round(apparentVa) * LoadKinds.Sign(Character));
    }

    /// <summary>A user-facing compact summary, e.g. "P 300 кВт, cos φ 0.8 L".</summary>
    public string Describe()
    {
        var culture = TextFormat.Culture;
        string Number(double value) => value.ToString("0.###", culture);
        var mark = LoadKinds.ToMark(Character);
        // With Q = 0 the character mark is left out, since it changes nothing.
        return Mode switch
        {
            SetpointMode.ActivePowerFactor
                => $"P {Number(First)} кВт, cos φ {Second.ToString("0.00#", culture)} {mark}",
            SetpointMode.ApparentPowerFactor
                => $"S {Number(First)} кВА, cos φ {Second.ToString("0.00#", culture)} {mark}",
            _ when Second == 0 => "P " + Number(First) + " кВт, Q 0 квар",
            _ => $"P {Number(First)} кВт, Q {Number(Second)} квар{mark}",
        };
    }
}
