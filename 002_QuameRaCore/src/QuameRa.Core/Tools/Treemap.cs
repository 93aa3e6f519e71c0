namespace QuameRa.Core.Tools;

/// <summary>A finished rectangle for the caller to draw.</summary>
public readonly record struct TreemapTile(int Index, double X, double Y, double Width, double Height);

/// <summary>
/// Squarified treemap layout (Bruls, Huijbrechts and van Wijk): near-squares instead of long slivers, so
/// every size stays readable. Input is any positive sizes; output rectangles cover the whole board.
/// </summary>
public static class Treemap
{
    /// <summary>Tiles inside the given board, biggest first.</summary>
    public static List<TreemapTile> Layout(IReadOnlyList<double> sizes,
        double x, double y, double width, double height)
    {
        var output = new List<TreemapTile>();
        // Sizes of zero or less get no tile. Index still points at the caller's original position.
        var order = Enumerable.Range(0, sizes.Count).Where(i => sizes[i] > 0)
            .OrderByDescending(i => sizes[i]).ToList();
        var total = order.Sum(i => sizes[i]);
        if (order.Count == 0 || width <= 0 || height <= 0 || total <= 0) return output;

        // Everything below works in pixels, not bytes, so row ratios never depend on units.
        var scale = width * height / total;
        var areas = order.Select(i => sizes[i] * scale).ToList();

        var start = 0;
        while (start < order.Count)
        {
            // Each row runs along the shorter side of the space that is left.
            var side = Math.Min(width, height);
            var end = start + 1;
            var row = areas[start];
            var worst = Worst(areas, start, end, row, side);

            for (; end < order.Count; end++)
            {
                var next = row + areas[end];
                var nextWorst = Worst(areas, start, end + 1, next, side);
                // Items are added while the worst ratio improves. The first one that makes it
                // worse starts the next row.
                if (nextWorst > worst) break;
                worst = nextWorst;
                row = next;
            }

            // Continuing the example: side 50, and adding 2000 pushes the worst ratio from 1.2 to
            // 5. The row is 3000 alone, 60 thick, and a 40×50 board is left for the last tile.
            var thickness = row / side;
            var along = 0.0;
            var horizontal = width >= height;
            for (var i = start; i < end; i++)
            {
                var length = areas[i] / thickness;
                output.Add(horizontal
                    ? new TreemapTile(order[i], x, y + along, thickness, length)
                    : new TreemapTile(order[i], x + along, y, length, thickness));
                along += length;
            }

            // The board shrinks by the row just laid, so the tiles cover the whole board without
            // overlapping.
            if (horizontal) { x += thickness; width -= thickness; }
            else { y += thickness; height -= thickness; }
            start = end;
        }
        return output;
    }

    /// <summary>Worst aspect ratio of a row if its area total were <paramref name="sum"/> and it ran
    /// along <paramref name="side"/>. The larger this is, the heavier the sliver.</summary>
    private static double Worst(List<double> areas, int start, int end, double sum, double side)
    {
        double max = 0, min = double.MaxValue;
        for (var i = start; i < end; i++)
        {
            max = Math.Max(max, areas[i]);
            min = Math.Min(min, areas[i]);
        }
        var s2 = side * side;
        var sum2 = sum * sum;
        // The largest item sets how long and thin the row gets; the smallest sets how flat it
        // gets. Whichever is further from square counts.
        return Math.Max(s2 * max / sum2, sum2 / (s2 * min));
    }
}
