using MivoNia.Core.Codes;


namespace MivoNia.Core.Model;

/// <summary>Показания одного прибора учёта.</summary>
public sealed class MeterReading
{
	/// <summary>
	/// With links and refresh left null, IsNew is true, IsStale is false, and IsUsable relies on
	/// phase order alone.
	/// </summary>
	internal MeterReading(
		PhaseOrder phaseOrder,
		ushort? phaseCode,
		string? wiring,
		ushort? wiringCode,
		PowerValues sec1,
		PowerValues? fast,
		DcLinkState? links = null,
		MeterRefresh? refresh = null
	)
	{
		PhaseOrder = phaseOrder;
		PhaseCode = phaseCode;
		Wiring = wiring;
		WiringCode = wiringCode;
		Sec1 = sec1;
		Fast = fast;
		Links = links;
		Refresh = refresh;
	}

	/// <summary>Сведения об обновлении кадра, если они есть.</summary>
	public MeterRefresh? Refresh { get; }

	/// <summary>
	/// Кадр новый; <c>true</c> и тогда, когда обновление не отслеживается.
	/// </summary>
	public bool IsNew => Refresh?.IsNew ?? true;

	/// <summary>
	/// Кадр прочитан, но не обновился.
	/// </summary>
	public bool IsStale => Refresh?.IsStale ?? false;

	/// <summary>
	/// Состояние межприборных связей. <c>null</c>, если прибор эти связи не читает.
	/// </summary>
	public DcLinkState? Links { get; }

	/// <summary>Порядок фаз.</summary>
	public PhaseOrder PhaseOrder { get; }

	/// <summary>Код порядка фаз.</summary>
	public ushort? PhaseCode { get; }

	/// <summary>Подключение. <c>null</c>, если кодом опознания оно не задано.</summary>
	public string? Wiring { get; }

	/// <summary>
	/// Raw code. When Wiring is null for a known code, WiringText shows it as an error.
	/// </summary>
	public ushort? WiringCode { get; }

	/// <summary>Основные величины.</summary>
	public PowerValues Sec1 { get; }

	/// <summary>Быстрые величины; <c>null</c>, если их нет.</summary>
	public PowerValues? Fast { get; }

	/// <summary>
	/// Показаниям можно верить: при межприборных связях — все связи в работе,
	/// без них — фазы подключены, код порядка фаз известен и кадр не устарел.
	/// </summary>
	public bool IsUsable
	{
		get
		{
			// When links are read, they alone decide. Phase order and staleness are then not
			// checked.
			if (Links != null)
			{
				return Links.AllOnline;
			}
			return PhaseOrder != PhaseOrder.Disconnected
				&& PhaseOrder != PhaseOrder.UnknownCode
				&& !IsStale;
		}
	}

	/// <summary>Величины для показа — быстрые, если они есть, иначе основные; <c>null</c>, если показаниям верить нельзя.</summary>
	public PowerValues? Usable => Links == null && !IsUsable ? null : Fast ?? Sec1;

	/// <summary>Подключение по коду опознания, ошибка для неизвестного кода или прочерк без кода.</summary>
	public string WiringText =>
		WiringCode != null
			? Wiring ?? $"Ошибка ({WiringCode})"
			: "—";
}
