using System;
using System.Globalization;
using System.Linq;
using MivoNia.Core.Model;

namespace MivoNia.Core.Archive
{
    /// <summary>
    /// Обозначения потоков, под которыми архив ведёт накопление: поток прибора и поток группы.
    /// </summary>
    public static class ArchiveIds
    {
        public const string DevicePrefix = "device:";
        public const string GroupPrefix = "group:";

        /// <summary>
        /// Поток прибора: «device:1066348789». Ключом служит заводской № в приведённом виде
        /// (<see cref="ModuleIdentity.TryParseSerial"/>), чтобы разные записи одного номера
        /// давали один поток.
        /// </summary>
        /// <param name="serial">Заводской № прибора.</param>
        public static string Device(string serial)
        {
            return DevicePrefix + SerialKey(serial);
        }

        /// <summary>Поток прибора по его модели.</summary>
        public static string Device(DeviceModel device) => Device(device.Serial);

        /// <summary>Поток группы по её обозначению.</summary>
        public static string Group(string groupId)
        {
            // The group id is appended unchanged. Unlike device serials, it is not normalized.
            return GroupPrefix + groupId;
        }

        public static bool IsDevice(string streamId)
        {
            return streamId.StartsWith(DevicePrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsGroup(string streamId)
        {
            return streamId.StartsWith(GroupPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Заводской № прибора из обозначения потока; у группы — null.
        /// </summary>
        public static string? SerialOf(string streamId)
        {
            // The prefix is matched ignoring case, so "DEVICE:5" yields "5". The remainder is
            // returned as is, not normalized.
            return IsDevice(streamId) ? streamId[DevicePrefix.Length..] : null;
        }

        /// <summary>
        /// Приведённый к виду <see cref="Device"/> ключ заводского №: «01066348789» и
        /// «1066348789» — один прибор.
        /// </summary>
        public static string SerialKey(string serial)
        {
            // A parsed number is written back in invariant decimal form without leading zeros, so
            // "01066348789" becomes "1066348789". Text that does not parse is only trimmed and
            // keeps its case.
            return ModuleIdentity.TryParseSerial(serial, out uint number)
                ? number.ToString(CultureInfo.InvariantCulture)
                : serial.Trim();
        }
    }

    /// <summary>
    /// Доли архива: архив объекта и папки модулей, названные по заводскому №.
    /// </summary>
    public static class ArchiveAreas
    {
        public const string ModulesFolder = "Модули";
        public const string ObjectFolder = "Объект";

        /// <summary>Папка архива объекта.</summary>
        public static string ObjectRoot(string baseDirectory)
        {
            return System.IO.Path.Combine(baseDirectory, ObjectFolder);
        }

        /// <summary>
        /// Папка архива модуля. Существующая папка ищется по приведённому заводскому №, так что
        /// номер с ведущим нулём и без него попадает в одну папку.
        /// </summary>
        public static string ModuleRoot(string baseDirectory, string serial)
        {
            string modules = System.IO.Path.Combine(baseDirectory, ModulesFolder);
            string key = ArchiveIds.SerialKey(serial);
            foreach (string folder in ModuleFolders(baseDirectory))
            {
                // Existing folders are compared by the same normalized key, ignoring case, in the
                // sorted order from ModuleFolders. When both "01" and "1" exist, the first in that
                // order always wins.
                if (ArchiveIds.SerialKey(System.IO.Path.GetFileName(folder))
                    .Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return folder;
                }
            }

            // A new folder takes the serial as given, cleaned for the file system, not the
            // normalized key. Later calls still find it through the key comparison above. The
            // folder is not created here.
            return System.IO.Path.Combine(modules, FileNames.Clean(serial.Trim(), "модуль"));
        }

        /// <summary>Папка архива потока (прибор — «Модули/<заводской №>», группа — «Объект»).</summary>
        public static string StreamRoot(string baseDirectory, string streamId)
        {
            string? serial = ArchiveIds.SerialOf(streamId);
            // Any stream id without the device prefix, including one that is not a group, maps to
            // the object archive.
            return serial is null ? ObjectRoot(baseDirectory) : ModuleRoot(baseDirectory, serial);
        }

        /// <summary>Все доли архива: папка каждого модуля и архив объекта.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> All(string baseDirectory) =>
            [.. ModuleFolders(baseDirectory), ObjectRoot(baseDirectory)];

        /// <summary>Доли архива потока; без потока — все.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> For(string baseDirectory, string? streamId)
        {
            if (streamId is not null)
            {
                return new[] { StreamRoot(baseDirectory, streamId) };
            }

            return All(baseDirectory);
        }

        /// <summary>Папки модулей на диске. Отсутствующий или недоступный каталог — пуст.</summary>
        public static System.Collections.Generic.IReadOnlyList<string> ModuleFolders(string baseDirectory)
        {
            string modules = System.IO.Path.Combine(baseDirectory, ModulesFolder);
            try
            {
                if (!System.IO.Directory.Exists(modules))
                {
                    return Array.Empty<string>();
                }

                var folders = System.IO.Directory.GetDirectories(modules);
                Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
                return folders;
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                // DirectoryNotFoundException derives from IOException, so a folder removed after
                // the Exists check also yields an empty list. Other exception types propagate.
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Прочие папки в каталоге архива — кроме папок модулей и объекта. Отсутствующий или
        /// недоступный каталог — пуст.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> Foreign(string baseDirectory)
        {
            try
            {
                if (!System.IO.Directory.Exists(baseDirectory))
                {
                    return Array.Empty<string>();
                }

                return System.IO.Directory.GetDirectories(baseDirectory)
                    .Where(folder =>
                        !System.IO.Path.GetFileName(folder).Equals(ModulesFolder, StringComparison.OrdinalIgnoreCase)
                        && !System.IO.Path.GetFileName(folder).Equals(ObjectFolder, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                return Array.Empty<string>();
            }
        }
    }

    /// <summary>Имена файлов архива.</summary>
    public static class FileNames
    {
        private static readonly char[] Invalid = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        public static string Clean(string text, string fallback = "файл")
        {
            // Control characters and the listed characters become '_', then spaces and dots are
            // cut from both ends. For example, " a:b. " becomes "a_b". Input made only of dots or
            // spaces gives the fallback.
            string result = new string(text.Trim().Select(character =>
                character < ' ' || Invalid.Contains(character) ? '_' : character).ToArray()).Trim(' ', '.');
            return result.Length == 0 ? fallback : result;
        }
    }
}
