using System;
using System.Collections.Generic;

namespace MivoNia.Cloud.Client;

/// Состояние модема — `modem` в теле запроса now.
public sealed record ModemNowState(
    int? SignalDbm = null,
    string? Operator = null,
    int? Sim = null,
    ModemPlace? Place = null,
    long? UnsentBytes = null,
    double? FreeMb = null,
    string? AgentVersion = null,
    long? TrafficBytes = null);

/// Координата модема; Rough=true — координата приближённая.
public sealed record ModemPlace(double Latitude, double Longitude, double? AccuracyM, bool Rough = false);

/// Тело запроса now: время, модуль, хеш плана, связь, значения каналов и состояние модема.
public sealed record ModemNowRequest(
    DateTime TimeUtc,
    string Clock,
    ModemModule Module,
    string? PlanHash,
    bool Linked,
    string? LinkError,
    IReadOnlyList<double?> Channels,
    IReadOnlyDictionary<string, string>? Fields,
    IReadOnlyList<string>? Stale,
    ModemNowState Modem);

/// Строка журнала модема с порядковым номером.
public sealed record ModemJournalLine(
    long Sequence,
    DateTime TimeUtc,
    string Clock,
    int? Boot,
    string Kind,
    string Text,
    IReadOnlyDictionary<string, string>? Fields = null);

/// Тело ответа /journal: сколько строк принято и последний номер.
public sealed record ModemJournalResponse(int Accepted, long Last);
