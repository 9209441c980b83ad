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
}
