/*
 * Settings record for a trial run: a required directory, optional file paths and identity strings,
 * plus init-only timing, workplace and a demo flag.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using MivoNia.Core;
using MivoNia.Core.Trials;
using MivoNia.Modbus;
using Microsoft.Extensions.Logging;

namespace MivoNia.Runtime.Trials;

public sealed record TrialOptions(
    string Directory,
    string? ProgramsFile=null,
    string? DirectoryFile=null,
    string? SettingsFile=null,
    string? Application=null,
    string? Fingerprint=null)
{
    /// <summary>
    /// When not set, Timing is a freshly constructed default TrialTiming.
    /// </summary>
    public TrialTiming Timing { get; init; }=new();

    public string? Workplace { get; init; }

    public bool Demo { get; init; }
}
