using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using MivoNia.Core.Archive;

namespace MivoNia.Core.Trials;

public static class TrialFileReader
{
    /// <summary>
    /// Kinds not listed here, including Checksum, are ignored. The file version is passed on to the
    /// sample decoder.
    /// </summary>
    private static void Apply(TrialFileContent content, TrialSectionKind kind, byte[] data, ushort version)
    {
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
                // The JSON header must fit inside the payload after the 4-byte length; the samples
                // take whatever follows.
                if (headerLength < 0 || headerLength > data.Length - 4)
                {
                    throw new InvalidDataException("неверная длина заголовка окна.");
                }

                var window = JsonSerializer.Deserialize<TrialFastWindow>(
                    data.AsSpan(4, headerLength), TrialJson.Options) ?? new TrialFastWindow();
                window.Samples = TrialSampleCodec.Decode(data.AsSpan(4 + headerLength), version)
                    .ToList();
                content.FastWindows.Add(window);
                break;
            }
            case TrialSectionKind.TableRow:
                // Rows that deserialize to null are skipped, as are null events and step results
                // below.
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
        byte[] buffer = new byte[80 * 1024];
        int read;
        while ((read = deflate.Read(buffer)) > 0)
        {
            // Checked before writing, so output never exceeds MaxInflatedBytes, however small the
            // compressed section is.
            if (output.Length + read > TrialFileFormat.MaxInflatedBytes)
            {
                throw new InvalidDataException(
                    $"раздел после распаковки больше {TrialFileFormat.MaxInflatedBytes / (1024 * 1024)} МБ.");
            }

            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Returns false on end of stream before the buffer is full. Bytes already read stay consumed.
    /// </summary>
    private static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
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
