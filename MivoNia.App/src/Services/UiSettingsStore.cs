using System.Text.Json;
using MivoNia.Core.Configuration;
using MivoNia.Core.Site;
using Serilog;

namespace MivoNia.App.Services;

/// <summary>
/// Настройки интерфейса в Settings/ui.json: читаются при запуске, пишутся целиком при каждом
/// <see cref="Save"/>. Файл не прочитан — берутся исходные настройки.
/// </summary>
public sealed class UiSettingsStore
{
    private readonly string path;

    public UiSettingsStore(AppPaths paths)
    {
        path = paths.UiFile;
        Settings = Load();
    }

    public AppSettings Settings { get; }

    public void Save()
    {
        try { JsonStore.Write(path, Settings); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Log.Warning(error, "Настройки интерфейса не записаны"); }
    }

    /// <summary>Независимая копия текущих настроек: её правка не меняет <see cref="Settings"/>.</summary>
    public AppSettings Transaction() =>
        JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(Settings, ConfigJson.WriteOptions), ConfigJson.ReadOptions)!;

    private AppSettings Load()
    {
        try { return JsonStore.Read<AppSettings>(path) ?? new AppSettings(); }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            Log.Warning(error, "Настройки интерфейса не прочитаны — взяты исходные");
            return new AppSettings();
        }
    }
}
