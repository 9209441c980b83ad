/*
 * Builds per-address views of a device type layout's register map, expanding each register over
 * its inclusive address span and each reservation over its range. Map lists every occupant per
 * address with no judgement, while FindConflicts and ConflictAddresses build the same occupancy
 * table and apply the pairwise IsConflict rules. FindConflicts reports named clashing pairs, and
 * ConflictAddresses only reports which addresses clash.
 */
using MivoNia.Core.Model;

namespace MivoNia.Core.Configuration;

public static class RegisterOccupancy
{
    /// <summary>
    /// Returns every occupant of every address, clashing or not. Registers are appended before
    /// reservations in each address's list.
    /// </summary>
    public static Dictionary<int, List<(string Title, string Path, bool IsCommand, bool IsReservation)>> Map(
        DeviceTypeLayout layout)
    {
        var map = new Dictionary<int, List<(string Title, string Path, bool IsCommand, bool IsReservation)>>();
        foreach (var register in layout.Registers)
        {
            // The span is inclusive, so a register with Address 10 and End 11 occupies both 10 and
            // 11. If End is below Address, the register adds nothing.
            for (var address = register.Address; address <= register.End; address++)
            {
                // Only the Command role sets IsCommand. Read and write roles both map to false.
                Occupants(map, address).Add((register.Title, register.OwnerPath, register.Role == RegisterRole.Command, IsReservation: false));
            }
        }
        foreach (var reservation in layout.Reservations)
        {
            for (var address = reservation.Range.Start; address <= reservation.Range.End; address++)
            {
                Occupants(map, address).Add((reservation.Title, reservation.OwnerPath, IsCommand: false, IsReservation: true));
            }
        }
        return map;
    }

    /// <summary>
    /// Two registers clash only on an overlapping address. Command registers are exclusive: no read
    /// or write register may share an address with one. Two reservations on one address always clash;
    /// a reservation and a register clash unless the register belongs to the reservation's owner.
    /// The carved-out exceptions are two command registers at the same address and two byte
    /// registers of different byte types in the same address, which pack without colliding.
    /// Each clashing pair of titles is reported once, at its lowest address.
    /// </summary>
    public static IReadOnlyList<Conflict> FindConflicts(DeviceTypeLayout layout)
    {
        var occupants = new Dictionary<int, List<Occupant>>();
        // Get-or-create for the address's occupant list, the same pattern as Occupants but typed
        // for Occupant records.
        void Put(int address, Occupant occupant)
        {
            if (!occupants.TryGetValue(address, out var at))
            {
                occupants[address] = at = [];
            }
            at.Add(occupant);
        }
        foreach (var register in layout.Registers)
        {
            for (var address = register.Address; address <= register.End; address++)
            {
                Put(address, new Occupant(register.Title, register.OwnerPath, register.Role, false, register.Type));
            }
        }
        foreach (var reservation in layout.Reservations)
        {
            for (var address = reservation.Range.Start; address <= reservation.Range.End; address++)
            {
                // Reservations carry no role and no register type, so the byte-packing exception
                // in IsConflict never applies to them.
                Put(address, new Occupant(reservation.Title, reservation.OwnerPath, null, true));
            }
        }

        // Keyed by titles alone, so one pair of titles is reported once even if it clashes at
        // several addresses.
        var seen = new HashSet<(string, string)>();
        var conflicts = new List<Conflict>();
        // Visiting addresses in ascending order makes the first, and only recorded, clash of a
        // pair the one at its lowest address.
        foreach (var (address, owners) in occupants.OrderBy(pair => pair.Key))
        {
            if (owners.Count < 2)
            {
                continue;
            }
            for (var i = 0; i < owners.Count; i++)
            {
                for (var j = i + 1; j < owners.Count; j++)
                {
                    var first = owners[i];
                    var second = owners[j];
                    if (!IsConflict(first, second))
                    {
                        continue;
                    }
                    // Orders the key so the pair is the same either way round. For titles "Speed"
                    // and "Mode" the key is always ("Mode", "Speed").
                    var pair = string.CompareOrdinal(first.Title, second.Title) <= 0
                        ? (first.Title, second.Title)
                        : (second.Title, first.Title);
                    if (seen.Add(pair))
                    {
                        // The reported titles keep occupant-list order, not the sorted order used
                        // for the key.
                        conflicts.Add(new Conflict(address, first.Title, second.Title, first.Path, second.Path));
                    }
                }
            }
        }
        return conflicts;
    }

    /// <summary>
    /// Addresses at which at least two occupants clash, counting a register at each of its addresses
    /// and a reservation over each reserved address.
    /// </summary>
    public static IReadOnlySet<int> ConflictAddresses(DeviceTypeLayout layout)
    {
        var occupants = new Dictionary<int, List<Occupant>>();
        void Put(int address, Occupant occupant)
        {
            if (!occupants.TryGetValue(address, out var at))
            {
                occupants[address] = at = [];
            }
            at.Add(occupant);
        }
        foreach (var register in layout.Registers)
        {
            for (var address = register.Address; address <= register.End; address++)
            {
                Put(address, new Occupant(register.Title, register.OwnerPath, register.Role, false, register.Type));
            }
        }
        foreach (var reservation in layout.Reservations)
        {
            for (var address = reservation.Range.Start; address <= reservation.Range.End; address++)
            {
                Put(address, new Occupant(reservation.Title, reservation.OwnerPath, null, true));
            }
        }

        var conflicts = new HashSet<int>();
        // Dictionary order does not matter here because the result is a set.
        foreach (var (address, owners) in occupants)
        {
            var clash = false;
            // Stops at the first clashing pair, since one is enough to mark the address.
            for (var i = 0; i < owners.Count && !clash; i++)
            {
                for (var j = i + 1; j < owners.Count && !clash; j++)
                {
                    clash = IsConflict(owners[i], owners[j]);
                }
            }
            if (clash)
            {
                conflicts.Add(address);
            }
        }
        return conflicts;
    }

    /// <summary>
    /// The order of checks matters: reservation rules come first, then byte packing, then command
    /// exclusivity.
    /// </summary>
    private static bool IsConflict(Occupant first, Occupant second)
    {
        if (first.IsReservation && second.IsReservation)
        {
            return true;
        }
        // Exactly one side is a reservation here. It tolerates only registers inside its owner's
        // path.
        if (first.IsReservation)
        {
            return !BelongsTo(second.Path, first.Path);
        }
        if (second.IsReservation)
        {
            return !BelongsTo(first.Path, second.Path);
        }

        // Both sides are registers here, but Type may still be null, which skips the packing test.
        if (first.Type is { } firstType && second.Type is { } secondType)
        {
            // Two byte registers of different byte types pack into one address without clashing.
            // The same byte type twice falls through to the role checks.
            var inSameByte = Registers.RegisterTypes.IsByte(firstType) && Registers.RegisterTypes.IsByte(secondType) && firstType != secondType;
            if (inSameByte)
            {
                return false;
            }
        }
        // A command register tolerates only another command register.
        if (first.Role == RegisterRole.Command)
        {
            return second.Role != RegisterRole.Command;
        }
        // When first is not a command, any other register clashes, including a command register as
        // second.
        return true;
    }

    /// <summary>
    /// Matches the owner itself or any descendant path. With owner "pump", "pump" and "pump/motor"
    /// belong, but "pumpB" does not.
    /// </summary>
    private static bool BelongsTo(string path, string ownerPath) =>
        path.Equals(ownerPath, StringComparison.Ordinal) || path.StartsWith(ownerPath + "/", StringComparison.Ordinal);

    /// <summary>
    /// Tuple element names do not affect the type, so Map's named-tuple dictionary can be passed
    /// here.
    /// </summary>
    internal static List<(string, string, bool, bool)> Occupants(Dictionary<int, List<(string, string, bool, bool)>> map, int address)
    {
        if (!map.TryGetValue(address, out var occupants))
        {
            map[address] = occupants = [];
        }
        return occupants;
    }

    private sealed record Occupant(string Title, string Path, RegisterRole? Role, bool IsReservation, Registers.RegisterType? Type = null);

    public sealed record Conflict(int Address, string FirstTitle, string SecondTitle, string FirstPath, string SecondPath);
}
