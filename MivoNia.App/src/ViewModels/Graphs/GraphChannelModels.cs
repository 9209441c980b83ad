using CommunityToolkit.Mvvm.ComponentModel;
using MivoNia.Core.Archive;
using MivoNia.Core.Configuration;
using MivoNia.Core.Model;

namespace MivoNia.App.ViewModels.Graphs;

/// <summary>
/// Вариант окна отображения графика: название и длительность.
/// </summary>
public sealed record GraphWindowOption(string Title, TimeSpan Span);

/// <summary>
/// Канал графика: ключ, группа, название и единица; для параметров — форматирование
/// значения и признак кода.
/// </summary>
public sealed record GraphChannelItem(string Key, string Part, string Title, string Unit, bool ShowPart, bool IsParameter = false)
{
    /// <summary>
    /// Set only by the Parameters factories, so it is null for other channels. For coded values the
    /// rounded number is appended, e.g. 3.6 gives "text (4)". The device-type variant clamps the
    /// rounded value to 0..65535 for the code lookup and uses plain formatting when no text is
    /// found.
    /// </summary>
    public Func<double, string>? ValueText
    {
        get;
        init;
    }

    /// <summary>
    /// In the device-type variant, coded channels also get an empty unit.
    /// </summary>
    public bool IsCode
    {
        get;
        init;
    }

    /// <summary>Каналы параметров архива — с их форматированием значения и кодом подписи.</summary>
    public static IEnumerable<GraphChannelItem> Parameters(IEnumerable<ArchiveParameterInfo> parameters) =>
        parameters.DistinctBy(parameter => parameter.Key).Select(parameter => new GraphChannelItem(
            parameter.Key, parameter.Group, parameter.Title, parameter.Unit, false, true)
        {
            ValueText = parameter.Codes is not null
                ? (value => $"{parameter.Format(value)} ({value:0})")
                : (value => parameter.Format(value)),
            IsCode = parameter.Codes is not null,
        });

    /// <summary>Каналы параметров типа устройства — с форматированием и кодом подписи.</summary>
    public static IEnumerable<GraphChannelItem> Parameters(DeviceTypeModel type) =>
        type.Parameters.Select(parameter => new GraphChannelItem(
            parameter.Key, DeviceTypeLayout.ParameterGroupCaption(parameter.Group?.Name), parameter.Name,
            parameter.IsCode ? string.Empty : parameter.Unit, false, true)
        {
            ValueText = parameter.IsCode
                ? (value => parameter.Codes?.TextOf((ushort)Math.Clamp(Math.Round(value), 0, ushort.MaxValue))
                    is string text ? $"{text} ({value:0})" : parameter.Format(value))
                : (value => parameter.Format(value)),
            IsCode = parameter.IsCode,
        });
}

/// <summary>Источник графика: устройство или группа с каналами.</summary>
public sealed record GraphSourceItem(string StreamId, string Title, bool IsGroup, IReadOnlyList<GraphChannelItem> Channels)
{
    public string Kind => this.IsGroup ? "Группа" : "Устройство";

    public string Label => this.IsGroup ? $"{this.Title} (группа)" : this.Title;
}

/// <summary>Пункт окна выбора каналов: канал и его переключатель.</summary>
public sealed partial class GraphPickItem(GraphChannelItem channel) : ObservableObject
{
    public GraphChannelItem Channel
    {
        get;
    } = channel;

    [ObservableProperty]
    private bool isOn;
}

/// <summary>
/// Группа пунктов окна выбора: подзаголовок и пункты; признак группы пофазных каналов.
/// </summary>
public sealed record GraphPickGroup(string Caption, bool IsPhases, IReadOnlyList<GraphPickItem> Items);

/// <summary>Раздел окна выбора каналов: заголовок и группы пунктов.</summary>
public sealed partial record GraphPickPart(string Title, IReadOnlyList<GraphPickGroup> Groups)
{
    public IEnumerable<GraphPickItem> Items => this.Groups.SelectMany(group => group.Items);

    /// <summary>Разбивает каналы на общую группу и группу «по фазам» по последней части ключа.</summary>
    public static GraphPickPart Create(string title, IEnumerable<GraphChannelItem> channels)
    {
        var items = channels.Select(channel => new GraphPickItem(channel)).ToList();
        // The suffix after the last ':' is used, e.g. "a:b:ua" gives "ua". A key without ':' is
        // matched whole, because LastIndexOf returns -1.
        var phases = items.Where(item => PhaseKeys.Contains(item.Channel.Key[(item.Channel.Key.LastIndexOf(':') + 1)..])).ToList();
        // Every item is a fresh instance, so Except drops exactly the phase items and keeps the
        // order of the rest.
        var rest = items.Except(phases).ToList();
        var groups = new List<GraphPickGroup>();
        // Empty groups are left out, so no channels gives a part with no groups. The general group
        // always comes before the phase group.
        if (rest.Count > 0)
        {
            groups.Add(new GraphPickGroup(string.Empty, false, rest));
        }

        if (phases.Count > 0)
        {
            groups.Add(new GraphPickGroup("по фазам", true, phases));
        }

        return new GraphPickPart(title, groups);
    }
}
