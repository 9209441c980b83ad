/*
 * Describes one module as an immutable record that the modem agent reads from: ModemFiles takes
 * file names from Model, labels and field keys from Texts, header templates from Headers and
 * watched field ranges from Events. Format and Version fall back to the constants when not given.
 * Every other member except ProfileVersion is required, so an initializer or deserializer must
 * supply it. PlanIdentity groups what identifies a module.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MivoNia.Core.Archive;
using MivoNia.Core.Registers;

namespace MivoNia.Core.Modem;

/// <summary>
/// План модуля: регистры, блоки, поля, каналы, события, команды, тексты и шаблоны
/// заголовков.
/// </summary>
public sealed record ModulePlan
{
    public const string FormatName = "mivonia-module-plan";
    public const int CurrentVersion = 1;

    public string Format { get; init; } = FormatName;
    public int Version { get; init; } = CurrentVersion;

    public required string Ide { get; init; }

    /// <summary>Обозначение модуля: попадает в имена файлов.</summary>
    public required string Model { get; init; }

    public string ProfileVersion { get; init; }

    public required string Fingerprint { get; init; }

    public required PlanIdentity Identity { get; init; }
    public required int RegisterCount { get; init; }
    public required IReadOnlyList<PlanBlock> Blocks { get; init; }

    public required IReadOnlyList<PlanField> Fields { get; init; }

    public required IReadOnlyList<PlanChannel> Channels { get; init; }
    public required IReadOnlyList<PlanMeter> Meters { get; init; }
    public required IReadOnlyList<PlanParameter> Parameters { get; init; }
    /// <summary>
    /// Events.Fields lists the ranges that ModemFiles.Changed compares between two snapshots; an
    /// empty list reports no changes.
    /// </summary>
    public required PlanEvents Events { get; init; }
    public required PlanCommands Commands { get; init; }
    public required PlanTexts Texts { get; init; }
    public required PlanHeaders Headers { get; init; }
}

/// <summary>Опознание модуля: порядок байт, заводской номер, порты и часы.</summary>
public sealed record PlanIdentity(string ByteOrder, PlanRegister Serial, int SerialDigits,
    PlanPorts Ports, PlanClock Clock);
