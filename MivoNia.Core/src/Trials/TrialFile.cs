/*
 * Writes, finalizes and recovers trial files. Create opens basePath plus .writing and writes an
 * 8-byte prefix and the description. The Append methods then add sections, each deflated and
 * framed by a header and a CRC-32, while a running SHA-256 takes every byte except the final
 * checksum section. Complete adds the completion and checksum and renames to a free .lqtest name.
 * After a crash, TrialFileRecovery reads a .writing file, reopens it at the last intact section
 * through Resume and completes it as interrupted.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MivoNia.Core.Archive;

namespace MivoNia.Core.Trials;

/// <summary>
/// Формат файла испытания (.lqtest): заголовок, разделы с CRC-32 и финальной контрольной суммой.
/// </summary>
public static class TrialFileFormat
{
    /// <summary>
    /// Written into the prefix; the reader rejects 0 and anything above it, and sample decoding
    /// uses it to choose between a 4- and an 8-byte sample header.
    /// </summary>
    public const ushort Version = 2;
    public const string FinalExtension = ".lqtest";
    public const string WritingExtension = ".writing";
    /// <summary>
    /// Limits the reader checks: the stored length of one section, and its size after inflating.
    /// </summary>
    public const int MaxSectionBytes = 256 * 1024 * 1024;
    public const int MaxInflatedBytes = 64 * 1024 * 1024;

    public const ushort Compressed = 0x0001;
    /// <summary>
    /// Prefix: 4 magic bytes, a UInt16 version and a UInt16 written as zero. Section header: UInt16
    /// kind, UInt16 flags, Int32 payload length; the payload and its 4-byte CRC-32 follow.
    /// </summary>
    public const int PrefixLength = 8;
    public const int SectionHeaderLength = 8;

    public static ReadOnlySpan<byte> Magic => "LQTS"u8;

    /// <summary>Короткий идентификатор контрольной суммы для видимого имени файла (16 знаков).</summary>
    public static string Short(string checksum) =>
        checksum.Length <= 16 ? checksum : checksum[..16];
}

/// <summary>
/// Записывает файл испытания в режиме только дозаписи. Контрольная сумма всего файла считается
/// последовательно по всем записанным байтам.
/// </summary>
public sealed class TrialFileWriter : IDisposable
{
    /// <summary>Попыток записи раздела; после неудачной попытки начатый раздел обрезается.</summary>
    public const int WriteAttempts = 3;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(200);

    private readonly FileStream stream;
    private readonly IncrementalHash hash;
    /// <summary>
    /// Set by Complete and Dispose; once true, Flush does nothing and WriteRaw and Complete throw
    /// ObjectDisposedException.
    /// </summary>
    private bool closed;

    private TrialFileWriter(string path, FileStream stream, IncrementalHash hash)
    {
        Path = path;
        this.stream = stream;
        this.hash = hash;
    }

    public string Path { get; }

    public static TrialFileWriter Create(string basePath, TrialDescription description)
    {
        string? dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(basePath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        string path = basePath + TrialFileFormat.WritingExtension;
        // CreateNew throws if a .writing file of this name already exists, so an unfinished trial
        // file is never overwritten. Buffer size 0 turns off FileStream buffering, and the sharing
        // lets a reader open the file while the trial runs.
        FileStream fs = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete, 0);
        var writer = new TrialFileWriter(path, fs, IncrementalHash.CreateHash(HashAlgorithmName.SHA256));
        try
        {
            Span<byte> prefix = stackalloc byte[TrialFileFormat.PrefixLength];
            TrialFileFormat.Magic.CopyTo(prefix);
            BinaryPrimitives.WriteUInt16LittleEndian(prefix[4..], TrialFileFormat.Version);
            BinaryPrimitives.WriteUInt16LittleEndian(prefix[6..], 0);
            // The prefix goes through Write, which hashes it, so the final checksum covers it as
            // well.
            writer.Write(prefix);

            writer.WriteJson(TrialSectionKind.Description, description);
            writer.Flush();
            return writer;
        }
        catch
        {
            writer.Dispose();
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }

            throw;
        }
    }

    /// <summary>Переоткрывает файл испытания в режиме дозаписи с заданной длины:
    /// контрольная сумма пересчитывается по уже записанным байтам, чтобы финализация
    /// после переоткрытия была такой же, будто переоткрытия не было.</summary>
    internal static TrialFileWriter Resume(string path, long validLength)
    {
        // In TrialFileRecovery validLength is the reader's ValidLength; re-hashing exactly those
        // bytes restores the SHA-256 state the original writer had at that point. The loop stops
        // early if the file is shorter.
        var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            byte[] buffer = new byte[64 * 1024];
            long remaining = validLength;
            while (remaining > 0)
            {
                int n = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (n == 0)
                {
                    break;
                }

                hash.AppendData(buffer, 0, n);
                remaining -= n;
            }
        }

        FileStream stream = new(path, FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Delete, 0);
        // Truncation drops any damaged tail: with a valid length of 1000 and a 1030-byte file, the
        // last 30 bytes go and the next section starts at offset 1000.
        stream.SetLength(validLength);
        stream.Position = validLength;
        return new TrialFileWriter(path, stream, hash);
    }

    public void AppendSeconds(IReadOnlyList<TrialSample> samples)
    {
        if (samples.Count == 0)
        {
            return;
        }

        WriteSection(TrialSectionKind.Seconds, TrialSampleCodec.Encode(samples));
    }

    public void AppendFastWindow(TrialFastWindow window)
    {
        byte[] header = JsonSerializer.SerializeToUtf8Bytes(window, TrialJson.Options);
        byte[] samples = TrialSampleCodec.Encode(window.Samples);
        // Payload layout: Int32 length of the JSON header, the header (Samples is excluded from
        // JSON), then the binary samples; a 120-byte header and 3 samples give 4 + 120 + (8 + 3 ×
        // 88) = 396 bytes before deflating.
        var payload = new byte[4 + header.Length + samples.Length];
        BinaryPrimitives.WriteInt32LittleEndian(payload, header.Length);
        header.CopyTo(payload, 4);
        samples.CopyTo(payload, 4 + header.Length);
        WriteSection(TrialSectionKind.FastWindow, payload);
    }

    public void AppendTableRow(TrialTableRow row) => WriteJson(TrialSectionKind.TableRow, row);

    public void AppendEvent(TrialEvent trialEvent) => WriteJson(TrialSectionKind.Event, trialEvent);

    public void AppendStepResult(TrialStepResult result) => WriteJson(TrialSectionKind.StepResult, result);

    public void Flush()
    {
        if (!closed)
        {
            stream.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Финализирует файл: дополняет разделы испытания итогом, записывает
    /// финальную контрольную сумму и переименовывает файл в .lqtest.
    /// </summary>
    public string Complete(TrialCompletion completion, out string checksum)
    {
        ObjectDisposedException.ThrowIf(closed, this);
        // Completion is hashed first, so the checksum covers it; GetHashAndReset then yields the
        // SHA-256 of every byte written so far.
        WriteJson(TrialSectionKind.Completion, completion);

        byte[] total = hash.GetHashAndReset();
        checksum = Convert.ToHexString(total);
        // Written raw with flags 0 and left out of the hash, so the reader can compare its payload
        // directly with the hash of everything before it.
        WriteRaw(TrialSectionKind.Checksum, 0, total, hashed: false);
        stream.Flush(flushToDisk: true);
        stream.Dispose();
        hash.Dispose();
        // closed is set after the stream and hash are released, so a later Dispose leaves them
        // alone even if File.Move throws.
        closed = true;

        string final = FinalPath(Path);
        File.Move(Path, final);
        return final;
    }

    internal static string FinalPath(string writingPath)
    {
        // Strips .writing in any letter case and adds .lqtest; if that name is taken, suffixes
        // from 2 upward are tried, so with t.lqtest present t.writing becomes t-2.lqtest.
        string basePath = writingPath.EndsWith(
            TrialFileFormat.WritingExtension, StringComparison.OrdinalIgnoreCase)
            ? writingPath[..^TrialFileFormat.WritingExtension.Length]
            : writingPath;
        string candidate = basePath + TrialFileFormat.FinalExtension;
        for (int suffix = 2; File.Exists(candidate); suffix++)
        {
            candidate = $"{basePath}-{suffix}{TrialFileFormat.FinalExtension}";
        }

        return candidate;
    }

    public void Dispose()
    {
        if (closed)
        {
            return;
        }

        // Setting closed first makes repeated calls return at once; an IOException from closing
        // the stream is swallowed.
        closed = true;
        try
        {
            stream.Dispose();
        }
        catch (IOException)
        {
        }

        hash.Dispose();
    }

    private void WriteJson<T>(TrialSectionKind kind, T value) =>
        WriteSection(kind, JsonSerializer.SerializeToUtf8Bytes(value, TrialJson.Options));

    private void WriteSection(TrialSectionKind kind, ReadOnlySpan<byte> payload)
    {
        // Сжатый раздел пишется одним блоком, чтобы обрыв записи ловился по его целостности.
        using MemoryStream compressed = new();
        // The inner using disposes the DeflateStream before ToArray, which writes its final block;
        // leaveOpen keeps the MemoryStream readable.
        using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            deflate.Write(payload);
        }

        WriteRaw(kind, TrialFileFormat.Compressed, compressed.ToArray(), hashed: true);
    }

    private void WriteRaw(TrialSectionKind kind, ushort flags, ReadOnlySpan<byte> data, bool hashed)
    {
        ObjectDisposedException.ThrowIf(closed, this);
        int header = TrialFileFormat.SectionHeaderLength;
        byte[] section = new byte[header + data.Length + 4];
        BinaryPrimitives.WriteUInt16LittleEndian(section, (ushort)kind);
        BinaryPrimitives.WriteUInt16LittleEndian(section.AsSpan(2), flags);
        BinaryPrimitives.WriteInt32LittleEndian(section.AsSpan(4), data.Length);
        data.CopyTo(section.AsSpan(header));
        BinaryPrimitives.WriteUInt32LittleEndian(section.AsSpan(header + data.Length), Crc32.Compute(data));

        WriteWithRetry(section);
        // The hash is fed only after the write succeeded, so bytes from a failed attempt never
        // enter the checksum.
        if (hashed)
        {
            hash.AppendData(section);
        }
    }

    /// <summary>
    /// Дозапись раздела в текущую позицию. При сбое записи начатый раздел обрезается
    /// до прежней длины и запись повторяется после паузы, всего до <see cref="WriteAttempts"/> раз.
    /// </summary>
    private void WriteWithRetry(byte[] section)
    {
        long position = stream.Position;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // Запись по смещению; позиция потока переносится за раздел только после успеха.
                RandomAccess.Write(stream.SafeFileHandle, section, position);
                stream.Position = position + section.Length;
                return;
            }
            catch (IOException) when (attempt < WriteAttempts)
            {
                try
                {
                    // On attempts 1 and 2 the file is cut back to where the section began and the
                    // loop retries after 200 ms; on the third failure the when filter is false and
                    // the IOException propagates. A failing SetLength is ignored because the next
                    // attempt writes at the same offset.
                    stream.SetLength(position);
                }
                catch (IOException)
                {
                }

                Thread.Sleep(RetryDelay);
            }
        }
    }

    private void Write(ReadOnlySpan<byte> data)
    {
        stream.Write(data);
        hash.AppendData(data);
    }
}

/// <summary>Восстановление испытаний, прерванных аварийным завершением программы.</summary>
public static class TrialFileRecovery
{
    public const string CrashReason = "программа завершилась аварийно";

    /// <summary>
    /// Дополняет файл .writing итогом «испытание прервано» и переименовывает в .lqtest.
    /// Если испытание уже завершено, файл только переименовывается.
    /// </summary>
    public static string Finish(string writingPath, string reason = CrashReason)
    {
        TrialFileContent content = TrialFileReader.Read(writingPath);
        // A file whose checksum section matches needs no more data and is only renamed, using the
        // same free-name search as Complete.
        if (content.Complete)
        {
            string already = TrialFileWriter.FinalPath(writingPath);
            File.Move(writingPath, already);
            return already;
        }

        // Duration is the time of the last per-second sample read, or 0 when none were read; steps
        // are the step results recovered from the file.
        var outcome = new TrialOutcome
        {
            Kind = TrialOutcomeKind.Interrupted,
            InterruptReason = reason,
            DurationS = content.Seconds.Count > 0 ? content.Seconds[^1].TimeS : 0,
            Steps = content.StepResults,
        };

        using TrialFileWriter writer = TrialFileWriter.Resume(writingPath, content.ValidLength);
        // The writer resumes at the reader's ValidLength, so any damaged tail is cut before this
        // interrupt event is appended.
        writer.AppendEvent(new TrialEvent
        {
            Time = DateTimeOffset.Now,
            TimeS = outcome.DurationS,
            Kind = "interrupt",
            Text = "Испытание прервано: " + reason + ".",
        });
        return writer.Complete(
            new TrialCompletion { Finished = DateTimeOffset.Now, Outcome = outcome },
            out _);
    }

    /// <summary>Доводит все .writing в папке испытаний до завершенных.</summary>
    public static IReadOnlyList<string> FinishAll(
        string root, IReadOnlySet<string>? skip = null)
    {
        var finished = new List<string>();
        if (!Directory.Exists(root))
        {
            return finished;
        }

        // Subfolders are searched too; each path is matched against skip by its full path, so skip
        // must hold full paths.
        foreach (string file in Directory.EnumerateFiles(
            root, "*" + TrialFileFormat.WritingExtension, SearchOption.AllDirectories))
        {
            // Файлы из списка исключений (испытания, которые еще пишутся) не трогаются.
            if (skip != null && skip.Contains(Path.GetFullPath(file)))
            {
                continue;
            }

            try
            {
                // Only files finished here enter the result; a file failing with one of the four
                // listed exception types stays unchanged, while any other exception stops the
                // whole run.
                finished.Add(Finish(file));
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException
                or InvalidDataException or InvalidOperationException)
            {
                // Файл, который не удалось прочитать или переименовать, остается как есть.
            }
        }

        return finished;
    }
}
