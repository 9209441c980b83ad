/*
 * Fixed-length nullable values indexed by the Quantity enum; the indexer assumes every Quantity
 * value lies in 0..Count-1.
 */
using MivoNia.Core.Codes;


namespace MivoNia.Core.Model;

/// <summary>Значения величин по одному источнику.</summary>
public sealed class PowerValues
{
	/// <summary>
	/// Must stay above Empty: static initializers run in text order, and Empty needs the real
	/// Count.
	/// </summary>
	public static readonly int Count = Enum.GetValues<Quantity>().Length;

	public static PowerValues Empty { get; } = new PowerValues(new double?[Count]);

	private readonly double?[] values;

	/// <summary>
	/// The array is kept, not copied, so later writes by the caller show through; ToArray returns a
	/// copy.
	/// </summary>
	public PowerValues(double?[] values)
	{
		if (values.Length != Count)
		{
			throw new ArgumentException("Неверное количество величин.", nameof(values));
		}
		this.values = values;
	}

	public double? this[Quantity quantity] => values[(int)quantity];

	public double? P => this[Quantity.P];

	public double? Q => this[Quantity.Q];

	public double? S => this[Quantity.S];

	public double? F => this[Quantity.F];

	public double? PF => this[Quantity.PF];

	public bool HasThd => MeterQuantities.Thd.Any(quantity => this[quantity] != null);

	/// <summary>Копия значений величин.</summary>
	public double?[] ToArray() => (double?[])values.Clone();
}
