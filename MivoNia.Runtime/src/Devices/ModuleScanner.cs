/*
 * Finds Modbus TCP modules that answer on IPv4 addresses. DefaultRanges turns the machine's own
 * active interface addresses into /24 network strings and adds the standard network.
 * TryParseRanges expands typed text of single addresses, dash ranges and networks no wider than
 * /24 into a de-duplicated list, kept in order and capped at MaxAddresses. ScanAsync probes the
 * given endpoints in parallel against the module profiles and returns the ones that answered, in
 * input order. Addresses are converted between IPAddress and a big-endian uint so ranges can be
 * walked with plain arithmetic.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using MivoNia.Core.Model;
using MivoNia.Modbus;

namespace MivoNia.Runtime.Devices
{
    /// <summary>
    /// Поиск модулей в сети: опросить заданные адреса Modbus и узнать, какие из них отвечают
    /// и каким профилям модулей соответствуют. По умолчанию — свои сети ноутбука плюс
    /// стандартная сеть поста 10.0.6.0/24; можно задать любой диапазон.
    /// </summary>
    public static class ModuleScanner
    {
        /// <summary>Стандартный порт Modbus TCP.</summary>
        public const int DefaultPort = 502;

        /// <summary>Идентификатор подчинённого по умолчанию.</summary>
        public const byte DefaultUnitId = 1;

        /// <summary>Стандартная сеть поста; опрашивается всегда.</summary>
        public const string StandardNetwork = "10.0.6.0/24";

        /// <summary>Число одновременных опросов.</summary>
        public const int Parallelism = 64;

        /// <summary>Предел числа адресов в одном поиске.</summary>
        public const int MaxAddresses = 4096;

        /// <summary>Сети для поиска по умолчанию: сеть /24 каждого своего адреса ноутбука
        /// и стандартная сеть поста, если её среди них нет.</summary>
        /// <param name="hasStandard">Есть ли среди своих сетей стандартная 10.0.6.0/24.</param>
        public static IReadOnlyList<string> DefaultRanges(out bool hasStandard)
        {
            // A list rather than a set keeps the networks in interface order, with the standard
            // network last when it is added.
            var ranges = new List<string>();
            foreach (var own in OwnAddresses())
            {
                var bytes = own.GetAddressBytes();
                var range = $"{bytes[0]}.{bytes[1]}.{bytes[2]}.0/24";
                if (!ranges.Contains(range))
                    ranges.Add(range);
            }
            // This is an exact text comparison; it matches because both strings share the same
            // dotted form ending in .0/24.
            hasStandard = ranges.Contains(StandardNetwork);
            if (!hasStandard)
                ranges.Add(StandardNetwork);
            return ranges;
        }

        /// <summary>Адреса IPv4 работающих интерфейсов ноутбука. Интерфейсы loopback и туннели
        /// пропускаются, адреса loopback и APIPA (169.254.*) тоже.</summary>
        public static IReadOnlyList<IPAddress> OwnAddresses()
        {
            var own = new List<IPAddress>();
            try
            {
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only interfaces that are up are used, and loopback and tunnel adapters are
                    // skipped before their addresses are read.
                    if (adapter.OperationalStatus != OperationalStatus.Up
                        || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback
                            or NetworkInterfaceType.Tunnel)
                        continue;
                    foreach (var unicast in adapter.GetIPProperties().UnicastAddresses)
                    {
                        var address = unicast.Address;
                        var octets = address.GetAddressBytes();
                        // IPv6 addresses are excluded by family, then loopback and 169.254.x.x
                        // addresses; an address seen on several adapters is kept once.
                        var addressInvalid = address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
                            || IPAddress.IsLoopback(address)
                            || (octets[0] == 169 && octets[1] == 254);
                        if (!addressInvalid && !own.Contains(address))
                            own.Add(address);
                    }
                }
            }
            catch (NetworkInformationException)
            {
                // Интерфейсы не перечислились — остаётся только стандартная сеть поста.
            }
            // After an enumeration failure the list may be empty or hold only the addresses read
            // before it.
            return own;
        }

        /// <summary>Разобрать список адресов, диапазонов и сетей вида 10.0.6.0/24, 10.0.6.10-12.</summary>
        public static bool TryParseRanges(string text, out List<IPAddress> addresses, out string? error)
        {
            addresses = new List<IPAddress>();
            error = null;
            var unique = new HashSet<IPAddress>();

            foreach (var part in text.Split([',', ';', ' ', '\t', '\r', '\n'],
                StringSplitOptions.RemoveEmptyEntries))
            {
                // The first bad part stops the parse, and its error text from TryParseRange is
                // passed out as is.
                if (!TryParseRange(part, out var range, out error))
                    return false;
                foreach (var address in range)
                {
                    // An address repeated across parts is kept once, at its first position.
                    if (unique.Add(address)) addresses.Add(address);
                    // The cap is checked after each address, so exactly MaxAddresses addresses are
                    // accepted and one more fails. Sixteen /24 networks give 16 × 254 = 4064.
                    if (addresses.Count > MaxAddresses)
                    {
                        error = $"Слишком много адресов — не больше {MaxAddresses} (например, до 16 сетей /24).";
                        return false;
                    }
                }
            }
            // Empty text, or text holding only separators, yields no addresses and fails with a
            // hint.
            if (addresses.Count == 0)
                error = $"Задайте сеть или адреса: например, {StandardNetwork}.";
            return error is null;
        }

        private static bool TryParseRange(string part, out List<IPAddress> range, out string? error)
        {
            range = new List<IPAddress>();
            error = null;

            // A slash at position 0 falls through to the dash and single-address forms, which
            // reject it.
            var slash = part.IndexOf('/');
            if (slash > 0)
            {
                // NumberStyles.None accepts only plain digits in the prefix, with no sign or
                // spaces.
                if (!TryAddress(part[..slash], out var network)
                    || !int.TryParse(part[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture,
                        out var prefix) || prefix is < 0 or > 32)
                {
                    error = $"«{part}» — не сеть: например, 10.0.6.0/24.";
                    return false;
                }
                if (prefix < 24)
                {
                    error = $"«{part}»: сеть шире /24 не опрашивается — задайте нужные сети /24.";
                    return false;
                }
                var ip = ToNumber(network) & Mask(prefix);
                var size = 1u << (32 - prefix);
                // Сетевой и широковещательный адреса пропускаются; в сетях /31 и /32 берутся все.
                var (first, last) = size <= 2 ? (ip, ip + size - 1) : (ip + 1, ip + size - 2);
                // For /24 this yields .1 through .254, which is 254 addresses; /31 yields both
                // addresses and /32 the single one. The long counter cannot wrap when last is the
                // highest address.
                for (long i = first; i <= last; i++) range.Add(FromNumber((uint)i));
                return true;
            }

            // 10.0.6.10-12 и 10.0.6.10-10.0.6.12.
            var dash = part.IndexOf('-');
            if (dash > 0)
            {
                if (!TryAddress(part[..dash], out var first))
                {
                    error = $"«{part}» — не диапазон: например, 192.168.1.10-20.";
                    return false;
                }
                var rest = part[(dash + 1)..];
                IPAddress last;
                if (byte.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out var lastOctet))
                {
                    var octets = first.GetAddressBytes();
                    octets[3] = lastOctet;
                    last = new IPAddress(octets);
                }
                else if (!TryAddress(rest, out last))
                {
                    error = $"«{part}» — не диапазон: например, 192.168.1.10-20.";
                    return false;
                }
                var start = ToNumber(first);
                var end = ToNumber(last);
                if (end < start || end - start >= MaxAddresses)
                {
                    error = $"«{part}»: конец диапазона раньше начала или адресов больше {MaxAddresses}.";
                    return false;
                }
                for (long i = start; i <= end; i++) range.Add(FromNumber((uint)i));
                return true;
            }

            if (!TryAddress(part, out var only))
            {
                error = $"«{part}» — не адрес IPv4.";
                return false;
            }
            // A single address is taken as written, even a network or broadcast address.
            range.Add(only);
            return true;
        }

        /// <summary>Только полная запись из четырёх октетов: .NET принимает также «10.6» и
        /// подобные сокращения.</summary>
        private static bool TryAddress(string text, out IPAddress address)
        {
            // Trimming changes no dots, so the dot count on the raw text matches the parsed text.
            // IPv6 text fails the family test.
            return IPAddress.TryParse(text.Trim(), out address!)
                && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && text.Count(static c => c == '.') == 3;
        }

        /// <summary>Сетевая маска для префикса; /0 задаётся отдельно, так как сдвиг на 32
        /// разряда маску не обнуляет.</summary>
        private static uint Mask(int prefix) => prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);

        private static uint ToNumber(IPAddress address)
        {
            var b = address.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        private static IPAddress FromNumber(uint number)
        {
            // Inverse of ToNumber; each cast to byte keeps the low eight bits of the shifted
            // value.
            Span<byte> b = [(byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number];
            return new IPAddress(b);
        }

        /// <summary>Тайм-ауты поиска.</summary>
        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Both limits are passed to every probe that ScanAsync starts.
        /// </summary>
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(1);

        /// <summary>Опросить адреса. В результате — только ответившие, в порядке адресов
        /// вне зависимости от того, кто ответил раньше.</summary>
        public static async Task<IReadOnlyList<ScanHit>> ScanAsync(IReadOnlyList<ScanEndpoint> endpoints,
            IReadOnlyList<ModuleProfile> profiles, IProgress<int>? progress = null,
            CancellationToken token = default, ModbusConnector? connector = null)
        {
            // Hits carry their input index because workers finish in any order and the bag keeps
            // no order of its own.
            var hits = new ConcurrentBag<(int Index, ScanHit Hit)>();
            // Count of finished probes, answered or not, shared by all workers and raised
            // atomically.
            var done = 0;

            try
            {
                // At most Parallelism probes run at once, and the caller's token both stops new
                // items and is handed to each probe.
                await Parallel.ForEachAsync(endpoints.Select((endpoint, index) => (endpoint, index)),
                    new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = token },
                    async (item, cancel) =>
                    {
                        var probe = await ModuleProbe.ReadAsync(item.endpoint.Host, item.endpoint.Port,
                                item.endpoint.UnitId, profiles, cancel, connector,
                                connectTimeout: ConnectTimeout, requestTimeout: RequestTimeout)
                            .ConfigureAwait(false);
                        if (probe.Answered)
                            hits.Add((item.index, new ScanHit(item.endpoint, probe)));
                        // Each finished probe reports the running count. Reports can come from
                        // several threads, so a smaller count may arrive after a larger one.
                        progress?.Report(Interlocked.Increment(ref done));
                    }).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Отмена — штатное завершение.
            }

            // After cancellation by the caller's token, the hits gathered so far are still
            // returned in input order. A cancellation not caused by that token propagates.
            return hits.OrderBy(hit => hit.Index).Select(hit => hit.Hit).ToList();
        }
    }
}
