namespace MivoNia.Modbus;

/// <summary>Коды функций и кадр MBAP, общие для клиента и сервера.</summary>
internal static class ModbusFunctions
{
    public const byte ReadHoldingRegisters = 3;
    public const byte WriteMultipleRegisters = 16;
    public const byte ExceptionFlag = 0x80;

    /// <summary>Протокол Modbus ограничивает чтение 125 регистрами, запись — 123.</summary>
    public const int MaxReadCount = 125;
    public const int MaxWriteCount = 123;

    /// <summary>Заголовок MBAP: номер транзакции (2), протокол 0 (2), длина (2), Unit ID (1).</summary>
    public const int HeaderSize = 7;

    /// <summary>Длина в заголовке считает Unit ID и PDU; PDU не длиннее 253 байт.</summary>
    public const int MaxLength = 254;

    public static byte[] Frame(ushort transaction, byte unitId, ReadOnlySpan<byte> pdu)
    {
        var frame = new byte[HeaderSize + pdu.Length];
        WriteUInt16(frame, 0, transaction);
        WriteUInt16(frame, 4, (ushort)(pdu.Length + 1));
        frame[6] = unitId;
        pdu.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    /// <summary>Длина PDU из заголовка, или -1 для кадра не Modbus TCP.</summary>
    public static int PduLength(ReadOnlySpan<byte> header)
    {
        int length = ReadUInt16(header, 4);
        return ReadUInt16(header, 2) != 0 || length < 2 || length > MaxLength ? -1 : length - 1;
    }

    public static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset) =>
        (ushort)(data[offset] << 8 | data[offset + 1]);

    public static void WriteUInt16(Span<byte> data, int offset, int value)
    {
        data[offset] = (byte)(value >> 8);
        data[offset + 1] = (byte)value;
    }

    public static byte[] ExceptionReply(byte function, ModbusExceptionCode code) =>
        [(byte)(function | ExceptionFlag), (byte)code];
}
