using System;
using System.Collections.Generic;
using System.Linq;

namespace EasyTrainingTalks;

// Pure layout maths, kept free of Unity so it stays unit-testable.
internal static class ListLayout
{
    // As many columns as the rows need, up to maxColumns; past that we name the
    // hidden remainder.
    public static List<int> Spread(int rows, int capacity, int maxColumns, out int hidden)
    {
        // A capacity below 1 would divide by zero. maxColumns must be at least 1, or Clamp throws.
        capacity = Math.Max(1, capacity);
        // With 25 rows, capacity 10 and at most 2 columns, the result is [10, 9] with 6 hidden,
        // one slot going to the marker.
        var columns = Math.Clamp((rows + capacity - 1) / capacity, 1, maxColumns);
        var per = Math.Min(capacity, (rows + columns - 1) / columns);
        var result = new List<int>();
        var remaining = rows;
        for (int c = 0; c < columns; c++)
        {
            var take = Math.Min(per, remaining);
            result.Add(take);
            remaining -= take;
        }
        hidden = rows - result.Sum();
        if (hidden > 0) { result[^1]--; hidden++; } // the 'more' marker takes one
        return result;
    }

    // Tallest row height first. Rows only shrink when no column count up to maxColumns
    // fits them at a taller height.
    public static (int Columns, int RowHeight) Table(int rows, float room, IReadOnlyList<int> heights, int maxColumns)
    {
        foreach (var height in heights.OrderByDescending(h => h))
            for (int c = 1; c <= maxColumns; c++)
                if (rows <= c * Math.Max(1, (int)(room / height))) return (c, height);
        // Reached only when even the smallest height overflows maxColumns columns. Empty heights
        // make Min throw.
        return (maxColumns, heights.Min());
    }
}
