namespace MivoNia.Modbus;

/// <summary>
/// Регистры хранения имитируемого ПЛК. Имитатор пишет их своим потоком, пока клиенты читают, поэтому
/// каждый доступ идёт под замком.
/// </summary>
public sealed class RegisterBank
{
    private readonly ushort[] registers;
    private readonly object sync = new();

    public RegisterBank(int count)
    {
        registers = new ushort[count];
    }

    internal int Count => registers.Length;

    /// <summary>Unit ID, на который отвечает модуль; запросы к другому отклоняются.</summary>
    public byte UnitId { get; set; } = 1;

    /// <summary>
    /// Проверка записи клиентом (начало, число регистров): код исключения отклоняет запись целиком,
    /// null пропускает.
    /// </summary>
    public Func<int, int, ModbusExceptionCode?>? WriteFilter { get; set; }

    /// <summary>Клиент записал регистры (начало, записанные значения). Вызывается вне замка банка.</summary>
    public event Action<int, ushort[]>? Written;

    public ushort this[int address]
    {
        get { lock (sync) return registers[address]; }
        set { lock (sync) registers[address] = value; }
    }

    public ushort[] ReadRange(int start, int count)
    {
        lock (sync) return registers.AsSpan(start, count).ToArray();
    }

    /// <summary>
    /// Запись клиента: фильтр банка, запись, затем <see cref="Written"/>. Written идёт после снятия
    /// замка: обработчик имитатора берёт свой замок, а под ним имитатор пишет в банк.
    /// </summary>
    internal ModbusExceptionCode? Write(int start, ushort[] values)
    {
        if (WriteFilter?.Invoke(start, values.Length) is { } rejected)
            return rejected;
        lock (sync) values.CopyTo(registers, start);
        Written?.Invoke(start, values);
        return null;
    }
}
