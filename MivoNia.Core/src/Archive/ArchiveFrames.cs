/*
 * Reads the archive's binary layout: a 12-byte prefix, a JSON header with its CRC-32, then chunks.
 * Each chunk is a 4-byte length, that many content bytes and a 4-byte CRC-32. ReadHeader checks
 * the prefix and header and reports through dataStart where the chunks begin. Scan walks the
 * chunks in memory, and WholeEnd walks the same layout in a stream. Both stop at the first chunk
 * that is cut short or fails its checks.
 */
namespace MivoNia.Core.Archive;

using MivoNia.Core.Model;
using System.Buffers.Binary;

/// <summary>Каркас файла архива: префикс, заголовок <see cref="MivoNia.Core.Model.ArchiveHeader" /> с контрольной суммой,
/// затем чанки, каждый из которых состоит из длины, записи и контрольной суммы.</summary>
public static class ArchiveFrames
{
    /// <summary>Длина префикса: сигнатура, версия и длина заголовка.</summary>
    public const int PrefixLength = 12;

    /// <summary>Читает и проверяет заголовок архива.</summary>
    /// <param name="bytes">Начало файла.</param>
    /// <param name="header">Прочитанный заголовок.</param>
    /// <param name="dataStart">Где заканчивается заголовок и начинаются чанки.</param>
    /// <param name="error">Описание ошибки.</param>
    /// <returns>Результат проверки.</returns>
    public static ArchiveHeaderStatus ReadHeader(ReadOnlySpan<byte> bytes, out ArchiveHeader header, out int dataStart, out string error)
    {
        header = null;
        dataStart = 0;
        error = null;

        if (bytes.Length < PrefixLength)
        {
            // With fewer than 12 bytes, a file whose first 4 bytes already differ from the
            // signature is rejected at once rather than waiting for more data.
            if (bytes.Length >= 4 && !bytes.Slice(0, 4).SequenceEqual(ArchiveFormat.Magic))
            {
                return Invalid("Это не файл архива MIVONIA.", out error);
            }

            return ArchiveHeaderStatus.NeedMore;
        }

        if (!bytes.Slice(0, 4).SequenceEqual(ArchiveFormat.Magic))
        {
            return Invalid("Это не файл архива MIVONIA.", out error);
        }

        // The version is read at offset 4 and the header length at offset 8; bytes 6 and 7 are not
        // examined.
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(4));
        if (version != 1)
        {
            return Invalid($"Неподдерживаемая версия оболочки архива: {version}.", out error);
        }

        int headerLength = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(8));
        if (headerLength <= 0 || headerLength > 16_777_216)
        {
            return Invalid("Повреждён заголовок архива.", out error);
        }

        // end covers the prefix, the header and its CRC: a 100-byte header gives 12 + 100 + 4 =
        // 116.
        int end = PrefixLength + headerLength + 4;
        if (bytes.Length < end)
        {
            // On this NeedMore, dataStart holds the total byte count needed, so the caller can
            // supply that much and call again.
            dataStart = end;
            return ArchiveHeaderStatus.NeedMore;
        }

        ReadOnlySpan<byte> content = bytes.Slice(PrefixLength, headerLength);
        uint crc = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(PrefixLength + headerLength));
        if (crc != Crc32.Compute(content))
        {
            return Invalid("Повреждён заголовок архива (не сходится контрольная сумма).", out error);
        }

        try
        {
            // Only JSON errors become Invalid; any other exception from deserialization reaches
            // the caller.
            header = ArchiveFormat.DeserializeHeader(content);
        }
        catch (System.Text.Json.JsonException exception)
        {
            return Invalid("Заголовок архива не читается: " + exception.Message, out error);
        }

        if (header == null || header.Format != "mivonia-archive")
        {
            return Invalid("Неизвестный формат архива.", out error);
        }

        dataStart = end;
        return ArchiveHeaderStatus.Ok;
    }

    /// <summary>Разбирает чанки тела по порядку до первого неполного или повреждённого.</summary>
    public static ArchiveChunk Scan(ReadOnlySpan<byte> bytes)
    {
        int position = 0;
        int records = 0;
        DateTimeOffset? first = null;
        DateTimeOffset? last = null;
        while (bytes.Length - position >= 4)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(position));
            // The content must hold one leading byte plus the 8-byte time read at offset 1, hence
            // the minimum of 9.
            if (length < 9 || length > 16_777_216)
            {
                return new ArchiveChunk(position, records, first, last, true);
            }

            // A short tail counts as an unfinished write: the scan stops without marking damage,
            // and Whole excludes it.
            if (bytes.Length - position < 8 + length)
            {
                break;
            }

            ReadOnlySpan<byte> content = bytes.Slice(position + 4, length);
            uint crc = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(position + 4 + length));
            if (crc != Crc32.Compute(content))
            {
                return new ArchiveChunk(position, records, first, last, true);
            }

            DateTimeOffset time = new(BinaryPrimitives.ReadInt64LittleEndian(content.Slice(1)), TimeSpan.Zero);
            first ??= time;
            last = time;
            records++;
            // Two chunks with length 20 each advance position by 28, giving Whole 56.
            position += 8 + length;
        }

        return new ArchiveChunk(position, records, first, last, false);
    }


    /// <summary>Где кончаются целиком записанные чанки открытого архива.</summary>
    /// <param name="stream">Файл архива.</param>
    /// <param name="start">Позиция первого чанка.</param>
    /// <param name="limit">Позиция, дальше которой не читать.</param>
    public static long WholeEnd(Stream stream, long start, long limit)
    {
        byte[] header = new byte[4];
        long position = start;
        byte[] record = [];
        // 17 is the smallest whole chunk: 8 bytes of framing plus 9 bytes of content.
        while (limit - position >= 17)
        {
            stream.Position = position;
            if (!ReadExactly(stream, header))
            {
                break;
            }

            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length < 9 || length > 16_777_216
                || limit - position < 8 + length)
            {
                break;
            }

            if (record.Length < length + 4)
            {
                // The buffer is reused and only grows, to at least 64 KiB, holding content plus
                // CRC.
                record = new byte[Math.Max(length + 4, 65_536)];
            }

            if (!ReadExactly(stream, record.AsSpan(0, length + 4))
                || BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(length)) != Crc32.Compute(record.AsSpan(0, length)))
            {
                break;
            }

            position += 8 + length;
        }

        // This is the end of the last chunk read fully with a matching CRC, or start if there is
        // none.
        return position;
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so reads repeat until the span is full; a
    /// zero read means end of stream.
    /// </summary>
    private static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer.Slice(total));
            if (read == 0)
            {
                return false;
            }

            total += read;
        }

        return true;
    }

    private static ArchiveHeaderStatus Invalid(string text, out string error)
    {
        error = text;
        return ArchiveHeaderStatus.Invalid;
    }
}
