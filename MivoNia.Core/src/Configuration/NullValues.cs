/*
 * Walks a configuration object graph by reflection and reports the config paths of reference
 * properties, dictionary values and list items that are null although their nullability annotation
 * marks them non-null. Find only reports. Repair reports the same paths and patches what it can:
 * it fills a null property from a freshly built instance of its owner, drops null dictionary
 * entries and removes null items from resizable lists. Each call uses a new Walker whose list
 * collects paths in visiting order, while nullability data is cached across calls.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MivoNia.Core.Configuration;

public static class NullValues
{
    /// <summary>
    /// A single shared context feeds the per-property cache and is only used under the lock below;
    /// the concurrent dictionary may run the factory more than once for a property, but only one
    /// result is kept.
    /// </summary>
    private static readonly NullabilityInfoContext Context = new();
    private static readonly ConcurrentDictionary<PropertyInfo, NullabilityInfo> Infos = new();

    public static IReadOnlyList<string> Find(object root) => new Walker(repair: false).Run(root);

    public static IReadOnlyList<string> Repair(object root) => new Walker(repair: true).Run(root);

    private static NullabilityInfo Info(PropertyInfo property) => Infos.GetOrAdd(property, item =>
    {
        lock (Context)
        {
            return Context.Create(item);
        }
    });

    private sealed class Walker(bool repair)
    {
        private readonly List<string> found = new();

        public IReadOnlyList<string> Run(object root)
        {
            ArgumentNullException.ThrowIfNull(root);
            // The root gets an empty path, so top-level properties appear under their own names.
            Visit(root, string.Empty);
            return found;
        }

        private void Visit(object value, string path)
        {
            var type = value.GetType();
            // Only classes from MivoNia namespaces are walked. Library types stay opaque.
            if (IsOwn(type) is false)
            {
                return;
            }

            object? replacement = null;
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Value types cannot be null, and indexers, getter-less, non-public-setter and
                // JsonIgnore properties are excluded from both checking and repair.
                if (property.PropertyType.IsValueType
                    || property.GetIndexParameters().Length > 0
                    || property.GetMethod is null
                    || property.SetMethod?.IsPublic != true
                    || property.IsDefined(typeof(JsonIgnoreAttribute)))
                {
                    continue;
                }

                var info = Info(property);
                // Paths use the JSON name, either the explicit attribute name or camelCase, so
                // they match the field as written in the file.
                var rawName = property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name
                    ?? JsonNamingPolicy.CamelCase.ConvertName(property.Name);
                var childPath = ConfigPath.Join(path, rawName);
                var item = property.GetValue(value);
                if (item != null)
                {
                    Inspect(item, info, childPath);
                    continue;
                }

                if (Required(info) is false)
                {
                    continue;
                }

                found.Add(childPath);
                if (repair)
                {
                    // A default instance of the owning type is built at most once per visited
                    // object, and only with a parameterless constructor; its value is copied in
                    // when non-null, otherwise the property stays null but remains reported.
                    replacement ??= type.GetConstructor(Type.EmptyTypes) is null
                        ? null
                        : Activator.CreateInstance(type);
                    if (replacement != null)
                    {
                        var replacementItem = property.GetValue(replacement);
                        if (replacementItem != null)
                        {
                            property.SetValue(value, replacementItem);
                        }
                    }
                }
            }
        }

        private void Inspect(object value, NullabilityInfo info, string path)
        {
            if (value is string)
            {
                return;
            }

            if (value is System.Collections.IDictionary values)
            {
                if (info.GenericTypeArguments is not { Length: 2 } arguments)
                {
                    return;
                }

                var itemInfo = arguments[1];
                // Keys are copied to an array first so entries can be removed during repair
                // without disturbing the enumeration.
                foreach (var key in values.Keys.Cast<object>().ToArray())
                {
                    var childPath = ConfigPath.Join(path, key);
                    var item = values[key];
                    if (item != null)
                    {
                        Inspect(item, itemInfo, childPath);
                    }
                    else if (Required(itemInfo))
                    {
                        found.Add(childPath);
                        if (repair)
                        {
                            values.Remove(key);
                        }
                    }
                }

                return;
            }

            if (value is System.Collections.IList list)
            {
                // Arrays give element nullability through ElementType, generic lists through their
                // single type argument; without either, items are not checked.
                var itemInfo = info.ElementType
                    ?? (info.GenericTypeArguments is { Length: 1 } arguments ? arguments[0] : null);
                if (itemInfo is null)
                {
                    return;
                }

                var missing = new List<int>();
                for (var index = 0; index < list.Count; index++)
                {
                    var item = list[index];
                    if (item != null)
                    {
                        Inspect(item, itemInfo, ConfigPath.Join(path, ConfigPath.Item(IdOf(item), index)));
                    }
                    else if (Required(itemInfo))
                    {
                        // A null item has no Id, so its path uses the index with a # prefix.
                        found.Add(ConfigPath.Join(path, "#" + index));
                        missing.Add(index);
                    }
                }

                if (repair && list.IsFixedSize is false)
                {
                    // Indices are removed last to first so earlier ones stay valid: missing [1, 3]
                    // removes 3, then 1. Fixed-size lists such as arrays keep their null items.
                    for (var index = missing.Count - 1; index >= 0; index--)
                    {
                        list.RemoveAt(missing[index]);
                    }
                }

                return;
            }

            Visit(value, path);
        }

        private static bool Required(NullabilityInfo info)
            => info.Type.IsValueType is false && info.ReadState == NullabilityState.NotNull;

        /// <summary>
        /// Returns the string Id of an own-type item for naming it in paths; other items, or a
        /// missing or non-string Id, give null.
        /// </summary>
        private static string? IdOf(object item)
        {
            if (IsOwn(item.GetType()) is false)
            {
                return null;
            }

            return item.GetType().GetProperty("Id")?.GetValue(item) as string;
        }

        private static bool IsOwn(Type type)
            => type.IsClass && type.Namespace?.StartsWith("MivoNia", StringComparison.Ordinal) == true;
    }
}
