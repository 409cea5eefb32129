using System.Collections.Generic;

internal static class CollectionExtensions
{
    /// <summary>
    /// True for a list with at least one item; false for null or empty.
    /// </summary>
    public static bool HasItems<T>(this ICollection<T> items)
    {
        return items != null && items.Count > 0;
    }
}
