using System.Buffers.Binary;

namespace MivoNia.Core.Trials;

/// <summary>Двоичное кодирование отсчетов: время и 20 каналов на отсчет.</summary>
public static class TrialSampleCodec
{
    public static byte[] Encode(IReadOnlyList<TrialSample> samples)
    {
        // Layout: count (i32), channel count 20, then 88 bytes per sample (a double time plus 20
        // floats). For 60 samples this is 8 + 5280 = 5288 bytes.
        var data = new byte[8 + samples.Count * (8 + 20 * 4)];
        BinaryPrimitives.WriteInt32LittleEndian(data, samples.Count);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), 20);
        int offset = 8;
        foreach (TrialSample sample in samples)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(data.AsSpan(offset), sample.TimeS);
            offset += 8;
            for (int i = 0; i < 20; i++)
            {
                // Channel values are narrowed to float precision.
                BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(offset), (float)sample.Value(i));
                offset += 4;
            }
        }

        return data;
    }

    /// <summary>
    /// The inverse of <see cref="Encode"/>. Version 2 files carry the channel count after the
    /// sample count; version 1 files hold the count alone and the first
    /// <see cref="TrialSample.LegacyValueCount"/> channels. Channels missing from the file read as
    /// NaN, and channels beyond <see cref="TrialSample.ValueCount"/> are dropped.
    /// </summary>
    public static List<TrialSample> Decode(ReadOnlySpan<byte> data, ushort version)
    {
        int headerLength = version >= 2 ? 8 : 4;
        if (data.Length < headerLength)
        {
            throw new InvalidDataException("раздел отсчётов короче заголовка.");
        }

        int count = BinaryPrimitives.ReadInt32LittleEndian(data);
        int channels = version >= 2
            ? BinaryPrimitives.ReadInt32LittleEndian(data[4..])
            : TrialSample.LegacyValueCount;
        // The size is computed in long, so a huge count cannot overflow into a passing check.
        if (count < 0 || channels < 0
            || headerLength + (long)count * (8 + 4L * channels) > data.Length)
        {
            throw new InvalidDataException("неверное число отсчётов или каналов.");
        }

        var samples = new List<TrialSample>(count);
        Span<double> values = stackalloc double[Math.Min(channels, TrialSample.ValueCount)];
        int offset = headerLength;
        for (int index = 0; index < count; index++)
        {
            double timeS = BinaryPrimitives.ReadDoubleLittleEndian(data[offset..]);
            offset += 8;
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = BinaryPrimitives.ReadSingleLittleEndian(data[(offset + 4 * i)..]);
            }

            offset += 4 * channels;
            samples.Add(TrialSample.FromValues(timeS, values));
        }

        return samples;
    }
}
