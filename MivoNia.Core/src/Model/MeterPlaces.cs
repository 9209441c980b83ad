namespace MivoNia.Core.Model;

public static class MeterPlaces
{
    /// <summary>
    /// Раскладка входов по измерителям по порядку: каждый измеритель получает вход со своим
    /// номером (при нехватке входов — последний вход), а последний измеритель при избытке
    /// входов получает все оставшиеся.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<int>> ByOrder(int inputs, int meters)
    {
        var result = new List<IReadOnlyList<int>>(meters);
        for (var index = 0; index < meters; index++)
        {
            // With no inputs, every meter gets an empty list.
            if (inputs == 0)
            {
                result.Add([]);
                continue;
            }

            // Three inputs on five meters give 0, 1, 2, 2, 2. Five inputs on three meters give 0,
            // 1 and then 2 to 4.
            var first = Math.Min(index, inputs - 1);
            // Only the last meter takes the surplus, and only when inputs outnumber meters.
            result.Add(index == meters - 1 && meters < inputs
                ? Enumerable.Range(first, inputs - first).ToArray()
                : [first]);
        }

        return result;
    }
}
