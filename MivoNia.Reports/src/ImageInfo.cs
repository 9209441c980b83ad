namespace MivoNia.Reports;

/// <summary>
/// Размер картинки из заголовка, без полного разбора изображения.
/// </summary>
internal static class ImageInfo
{
    /// <summary>
    /// Ширина и высота PNG или JPEG. Для остальных форматов оба
    /// измерения равны нулю.
    /// </summary>
    public static (int Width, int Height) Size(byte[] data)
    {
        // PNG keeps width and height big-endian at bytes 16 and 20 of the IHDR chunk. The length
        // check keeps bytes 16 to 23 readable.
        if (data.Length > 24 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
        {
            return (BigEndian(data, 16), BigEndian(data, 20));
        }

        if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
        {
            int position = 2;
            // Keeps bytes position to position + 8 in range for the reads below.
            while (position + 9 < data.Length)
            {
                if (data[position] != 0xFF)
                {
                    position++;
                    continue;
                }

                byte marker = data[position + 1];
                int length = (data[position + 2] << 8) | data[position + 3];
                // Start-of-frame markers, except C4, C8 and CC, which are not frames. Height comes
                // before width in the segment, hence the swapped order.
                if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                {
                    return ((data[position + 7] << 8) | data[position + 8], (data[position + 5] << 8) | data[position + 6]);
                }

                // Skips the two marker bytes plus the segment length, which already counts its own
                // two length bytes.
                position += 2 + length;
            }
        }

        return (0, 0);
    }

    /// <summary>Распознаётся ли формат с известными размерами.</summary>
    public static bool IsSupported(byte[] data)
    {
        (int width, int height) = Size(data);
        return width > 0 && height > 0;
    }

    /// <summary>Файл PNG по первым байтам.</summary>
    public static bool IsPng(byte[] data)
    {
        // Checks only two signature bytes, fewer than Size does.
        return data.Length > 4 && data[0] == 0x89 && data[1] == 0x50;
    }

    private static int BigEndian(byte[] data, int offset)
    {
        // A value with the top bit set comes out negative, which callers treat as an unknown size.
        return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}
