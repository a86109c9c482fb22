/*
 * Offers list helpers that treat a null sequence as empty and always return a new list.
 */
namespace Shared.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// The items joined with ", "; empty for a null sequence.
    /// </summary>
    public static string ToArrayString<T>(this IEnumerable<T> items)
    {
        return items == null ? "" : string.Join(", ", items);
    }

    /// <summary>
    /// The result is a new list, never the input. For example, ["a"] with "b" gives ["a","b"], and
    /// with "a" it stays ["a"].
    /// </summary>
    public static IReadOnlyList<string> AddIfNotPresent(this IReadOnlyList<string> items, string item)
    {
        var list = (items ?? []).ToList();
        if (!list.Contains(item))
        {
            list.Add(item);
        }

        return list;
    }

    public static IReadOnlyList<string> RemoveIfPresent(this IReadOnlyList<string> items, string item)
    {
        // Every occurrence is removed, so ["a","b","a"] without "a" gives ["b"].
        return (items ?? []).Where(existing => existing != item).ToList();
    }
}
