namespace MivoNia.Core.Trials;

/// <summary>What goes into the protocol's discharge description.</summary>
public static class DischargeModes
{
    /// <summary>How the mode reads in the discharge description: "постоянным
    /// током" / "постоянной мощностью".</summary>
    public static string Caption(DischargeMode mode) => mode == DischargeMode.ConstantPower
        ? "постоянной мощностью" : "постоянным током";
}
