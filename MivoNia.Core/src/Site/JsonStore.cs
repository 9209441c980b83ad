using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using MivoNia.Core.Configuration;

namespace MivoNia.Core.Site;

/// <summary>
/// Файлы настроек JSON программы на параметрах <see cref="ConfigJson"/>: чтение с исправлением
/// пустых значений, атомарная запись и копия повреждённого файла.
/// </summary>
/// <remarks>
/// Чтение: файла нет — null; нарушен JSON или неизвестное поле — <see cref="InvalidDataException"/>
/// с понятным текстом; файл занят или недоступен — <see cref="IOException"/> или
/// <see cref="UnauthorizedAccessException"/>.
/// </remarks>
public static class JsonStore
{
    private const string TempSuffix = ".tmp";

    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];

    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>Читает файл; null — файла нет.</summary>
    public static T? Read<T>(string path) where T : class => Read<T>(path, out _, out _);

    /// <summary>
    /// Читает файл. <paramref name="defaulted"/> — пути пустых значений (null), на месте которых
    /// оставлены значения по умолчанию; <paramref name="warning"/> — заметка о восстановлении файла.
    /// </summary>
    public static T? Read<T>(string path, out IReadOnlyList<string> defaulted, out string? warning) where T : class
    {
        defaulted = [];
        warning = null;
        byte[] bytes;
        if (File.Exists(path))
        {
            bytes = File.ReadAllBytes(path);
        }
        else if (File.Exists(path + TempSuffix))
        {
            // Write replaces the file with its finished temp copy, so a temp copy without the file
            // means the very first write stopped before the rename. A complete copy is read in its
            // place; the next Write puts the file where it belongs.
            try
            {
                var recovered = Read<T>(path + TempSuffix, out defaulted, out _);
                warning = $"Файл «{Path.GetFileName(path)}» восстановлен из незавершённой записи.";
                return recovered;
            }
            catch (InvalidDataException)
            {
                warning = $"Незавершённая запись файла «{Path.GetFileName(path)}» отброшена: она оборвана.";
                return null;
            }
        }
        else
        {
            return null;
        }

        if (bytes.AsSpan().StartsWith(Utf8Bom)) bytes = bytes[Utf8Bom.Length..];
        try
        {
            var node = JsonNode.Parse(bytes, documentOptions: DocumentOptions);
            var found = new List<string>();
            // The shared options get the default resolver here if no serializer call has locked
            // them yet; GetTypeInfo needs one.
            ConfigJson.ReadOptions.MakeReadOnly(populateMissingResolver: true);
            Prune(node, ConfigJson.ReadOptions.GetTypeInfo(typeof(T)), string.Empty, found);
            defaulted = found;
            // Without a replaced null the file text is deserialized itself, so error messages keep
            // their line numbers.
            return found.Count == 0
                ? JsonSerializer.Deserialize<T>(bytes, ConfigJson.ReadOptions)
                : node.Deserialize<T>(ConfigJson.ReadOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(ConfigJson.Describe(exception), exception);
        }
    }

    /// <summary>
    /// Записывает файл атомарно: содержимое пишется во временный файл рядом и заменяет прежний
    /// файл целиком, так что обрыв записи не оставляет половины файла.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is not null) Directory.CreateDirectory(directory);
        var temp = path + TempSuffix;
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value, ConfigJson.WriteOptions);
            // The bytes reach the disk before the rename, so the rename never exposes an empty
            // file after a power loss.
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Копирует файл рядом под именем с отметкой времени («groups.json.20260518-101500.bak») и
    /// возвращает путь копии.
    /// </summary>
    public static string Backup(string path)
    {
        var stem = path + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var copy = stem + ".bak";
        // A second copy within the same second gets a number: ….bak, then …-2.bak.
        for (var number = 2; File.Exists(copy); number++) copy = $"{stem}-{number}.bak";
        File.Copy(path, copy);
        return copy;
    }

    /// <summary>
    /// Removes JSON nulls that the target type cannot hold (a member not annotated as nullable, an
    /// item of a list or dictionary), so the member keeps its default value; their paths go to
    /// <paramref name="found"/>.
    /// </summary>
    private static void Prune(JsonNode? node, JsonTypeInfo info, string path, List<string> found)
    {
        var options = info.Options;
        switch (node)
        {
            case JsonObject item when info.Kind == JsonTypeInfoKind.Object:
                foreach (var property in info.Properties)
                {
                    if (!item.TryGetPropertyValue(property.Name, out var value)) continue;
                    var memberPath = path.Length == 0 ? property.Name : path + "." + property.Name;
                    if (value is not null)
                        Prune(value, options.GetTypeInfo(property.PropertyType), memberPath, found);
                    else if (property.Set is not null && !property.IsSetNullable)
                    {
                        item.Remove(property.Name);
                        found.Add(memberPath);
                    }
                }
                break;
            case JsonObject map when info.Kind == JsonTypeInfoKind.Dictionary:
                foreach (var (key, value) in map.ToArray())
                {
                    var itemPath = path + "." + key;
                    if (value is not null)
                        Prune(value, options.GetTypeInfo(info.ElementType!), itemPath, found);
                    else if (!CanBeNull(info.ElementType!))
                    {
                        map.Remove(key);
                        found.Add(itemPath);
                    }
                }
                break;
            case JsonArray list when info.Kind == JsonTypeInfoKind.Enumerable:
                // Walked from the end, so removing an item leaves the indexes still to visit.
                for (var index = list.Count - 1; index >= 0; index--)
                {
                    var itemPath = $"{path}[{index}]";
                    if (list[index] is { } value)
                        Prune(value, options.GetTypeInfo(info.ElementType!), itemPath, found);
                    else if (!CanBeNull(info.ElementType!))
                    {
                        list.RemoveAt(index);
                        found.Add(itemPath);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Item annotations of generic arguments are not visible at run time, so only Nullable value
    /// types count as items that may be null.
    /// </summary>
    private static bool CanBeNull(Type type) => Nullable.GetUnderlyingType(type) is not null;
}
