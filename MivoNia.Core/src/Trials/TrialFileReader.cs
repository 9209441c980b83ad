/*
 * Reads a trial file back into TrialFileContent. Read checks the 8-byte prefix, then walks the
 * sections in order: each is bounded, CRC-checked, inflated if flagged and passed to Apply, which
 * decodes it by kind. The bytes of each accepted section feed a SHA-256 that mirrors the writer's,
 * so the closing checksum section can be compared with it. Reading stops at the first broken
 * section, leaving ValidLength at the last good one for recovery to resume from.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MivoNia.Core.Archive;

namespace MivoNia.Core.Trials;

public static class TrialFileReader
{
    /// <summary>
    /// Читает файл испытания (.lqtest или ещё пишущийся .writing) раздел за разделом до конца или
    /// до первого повреждения. Неизвестный формат или версия — <see cref="InvalidDataException"/>.
    /// </summary>
    /// <remarks>
    /// A damaged or cut-off section ends the reading: what came before stays in the content,
    /// <see cref="TrialFileContent.Problem"/> says what went wrong and
    /// <see cref="TrialFileContent.ValidLength"/> is the end of the last intact section, where
    /// recovery resumes writing. The file is complete when its checksum section matches the
    /// SHA-256 of everything before it.
    /// </remarks>
    public static TrialFileContent Read(string path)
    {
        var content = new TrialFileContent();
        // The writer keeps its file open for writing, so a running trial is read with ReadWrite
        // sharing.
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        byte[] prefix = new byte[TrialFileFormat.PrefixLength];
        // A file shorter than the prefix or with other magic bytes is rejected by exception rather
        // than reported through Problem.
        if (!ReadExactly(stream, prefix) || !prefix.AsSpan(0, 4).SequenceEqual(TrialFileFormat.Magic))
        {
            throw new InvalidDataException("Файл не является файлом испытания.");
        }

        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(prefix.AsSpan(4));
        // Version 0 and versions above TrialFileFormat.Version are refused; the accepted value is
        // passed on to sample decoding.
        if (version is 0 or > TrialFileFormat.Version)
        {
            throw new InvalidDataException($"Версия файла испытания {version} не поддерживается.");
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(prefix);
        // As in the writer, the hash starts with the prefix; ValidLength starts at 8, so a file
        // holding only the prefix reads as empty with no problem.
        content.ValidLength = prefix.Length;
        byte[] header = new byte[TrialFileFormat.SectionHeaderLength];
        for (int number = 1; ; number++)
        {
            if (!ReadExactly(stream, header))
            {
                // Nothing at all after the last section is a plain end; a few bytes are a header
                // cut off by a crash.
                if (stream.Position > content.ValidLength)
                {
                    // ReadExactly has already consumed any partial header bytes, so the position
                    // tells a clean end from a cut one: 3 stray bytes after the last section leave
                    // Position at ValidLength + 3.
                    content.Problem = $"Файл оборван на заголовке раздела {number}.";
                }

                break;
            }

            var kind = (TrialSectionKind)BinaryPrimitives.ReadUInt16LittleEndian(header);
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
            int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
            // Checked before the payload buffer is allocated, so a garbled length cannot request
            // more than 256 MiB.
            if (length < 0 || length > TrialFileFormat.MaxSectionBytes)
            {
                content.Problem = $"Раздел {number}: неверная длина {length}.";
                break;
            }

            byte[] payload = new byte[length];
            byte[] crc = new byte[4];
            if (!ReadExactly(stream, payload) || !ReadExactly(stream, crc))
            {
                content.Problem = $"Файл оборван на разделе {number}.";
                break;
            }

            if (BinaryPrimitives.ReadUInt32LittleEndian(crc) != Crc32.Compute(payload))
            {
                content.Problem = $"Раздел {number}: CRC не совпадает — данные повреждены.";
                break;
            }

            if (kind == TrialSectionKind.Checksum)
            {
                // The checksum section is not hashed itself and closes the file.
                byte[] total = hash.GetHashAndReset();
                content.Checksum = Convert.ToHexString(payload);
                // Complete only when the stored hash equals the hash of the prefix and all
                // sections before it; ValidLength then includes the checksum section.
                content.Complete = payload.AsSpan().SequenceEqual(total);
                if (!content.Complete)
                {
                    content.Problem = "Контрольная сумма файла не совпадает: файл изменён после завершения.";
                }

                content.ValidLength = stream.Position;
                break;
            }

            try
            {
                // Decoding errors end reading like a bad CRC: ValidLength stays before this
                // section, so recovery truncates it. ArgumentOutOfRangeException is caught because
                // BinaryPrimitives throws it for spans too short to read.
                byte[] data = (flags & TrialFileFormat.Compressed) != 0 ? Inflate(payload) : payload;
                Apply(content, kind, data, version);
            }
            catch (Exception exception) when (exception is InvalidDataException or JsonException
                                                  or ArgumentOutOfRangeException)
            {
                content.Problem = $"Раздел {number} не прочитан: {exception.Message}";
                break;
            }

            // Hashing header, payload and CRC in turn gives the same digest as the writer hashing
            // the section as one buffer.
            hash.AppendData(header);
            hash.AppendData(payload);
            hash.AppendData(crc);
            content.ValidLength = stream.Position;
        }

        return content;
    }

    private static void Apply(TrialFileContent content, TrialSectionKind kind, byte[] data, ushort version)
    {
        // Kinds without a case are skipped but still hashed and counted as valid. A later
        // Description or Completion section replaces an earlier one; for the list kinds, a null
        // result is not added.
        switch (kind)
        {
            case TrialSectionKind.Description:
                content.Description = JsonSerializer.Deserialize<TrialDescription>(data, TrialJson.Options);
                break;
            case TrialSectionKind.Seconds:
                content.Seconds.AddRange(TrialSampleCodec.Decode(data, version));
                break;
            case TrialSectionKind.FastWindow:
            {
                int headerLength = BinaryPrimitives.ReadInt32LittleEndian(data);
                // Rejects a header length that would run past the payload; for a 396-byte payload
                // it may be at most 392.
                if (headerLength < 0 || headerLength > data.Length - 4)
                {
                    throw new InvalidDataException("неверная длина заголовка окна.");
                }

                var window = JsonSerializer.Deserialize<TrialFastWindow>(
                    data.AsSpan(4, headerLength), TrialJson.Options) ?? new TrialFastWindow();
                // Samples are ignored by JSON, so they are restored from the binary part after the
                // header.
                window.Samples = TrialSampleCodec.Decode(data.AsSpan(4 + headerLength), version)
                    .ToList();
                content.FastWindows.Add(window);
                break;
            }
            case TrialSectionKind.TableRow:
                if (JsonSerializer.Deserialize<TrialTableRow>(data, TrialJson.Options) is { } row)
                {
                    content.Table.Add(row);
                }

                break;
            case TrialSectionKind.Event:
                if (JsonSerializer.Deserialize<TrialEvent>(data, TrialJson.Options) is { } trialEvent)
                {
                    content.Events.Add(trialEvent);
                }

                break;
            case TrialSectionKind.StepResult:
                if (JsonSerializer.Deserialize<TrialStepResult>(data, TrialJson.Options) is { } result)
                {
                    content.StepResults.Add(result);
                }

                break;
            case TrialSectionKind.Completion:
                content.Completion = JsonSerializer.Deserialize<TrialCompletion>(data, TrialJson.Options);
                break;
        }
    }

    private static byte[] Inflate(byte[] data)
    {
        using var input = new MemoryStream(data);
        using var deflate = new DeflateStream(input, CompressionMode.Decompress);
        using MemoryStream output = new();
        // Inflates in 80 KiB chunks and checks the running size before each write, so output never
        // exceeds MaxInflatedBytes; malformed deflate data surfaces as InvalidDataException.
        byte[] buffer = new byte[80 * 1024];
        int read;
        while ((read = deflate.Read(buffer)) > 0)
        {
            if (output.Length + read > TrialFileFormat.MaxInflatedBytes)
            {
                throw new InvalidDataException(
                    $"раздел после распаковки больше {TrialFileFormat.MaxInflatedBytes / (1024 * 1024)} МБ.");
            }

            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    private static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
        // Loops because Stream.Read may return fewer bytes than asked; returns false at end of
        // stream before the buffer is full, with the bytes read so far consumed either way.
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer[read..]);
            if (n == 0)
            {
                return false;
            }

            read += n;
        }

        return true;
    }
}
