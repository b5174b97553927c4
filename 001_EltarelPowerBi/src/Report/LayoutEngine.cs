using Eltarel.PowerBi.Model;

namespace Eltarel.PowerBi.Report;

/// <summary>
/// A place on the page's 12×12 grid. Column 0 is the reading edge: the left side of a left-to-right page, the right
/// side of a right-to-left one.
/// </summary>
public sealed record GridSlot(int Column, int Row, int ColumnSpan, int RowSpan);

/// <summary>
/// Lays visuals out on a 12×12 grid over the page, so that a layout can be described in cells instead of pixels and
/// mirrored when the reading direction changes.
/// </summary>
public static class LayoutEngine
{
    public const int Columns = 12;
    public const int Rows = 12;

    /// <summary>
    /// Each visual is inset by this many pixels inside its cells, so neighbours keep a gutter of twice as much between
    /// them and never touch.
    /// </summary>
    private const double Inset = 6;

    /// <summary>
    /// The slot is clamped to the grid, so a span past the last column or row ends at the page edge. In right-to-left
    /// the columns count from the right: column 0 with span 3 covers the rightmost quarter of the page.
    /// </summary>
    public static (double X, double Y, double Width, double Height) ToPixels(PageSpec page, GridSlot slot, bool rightToLeft)
    {
        ArgumentNullException.ThrowIfNull(page);
        ArgumentNullException.ThrowIfNull(slot);
        var column = Math.Clamp(slot.Column, 0, Columns - 1);
        var row = Math.Clamp(slot.Row, 0, Rows - 1);
        var columnSpan = Math.Clamp(slot.ColumnSpan, 1, Columns - column);
        var rowSpan = Math.Clamp(slot.RowSpan, 1, Rows - row);
        var cellWidth = (double)page.Width / Columns;
        var cellHeight = (double)page.Height / Rows;
        var left = rightToLeft ? Columns - column - columnSpan : column;
        return (
            Math.Round(left * cellWidth + Inset, 2),
            Math.Round(row * cellHeight + Inset, 2),
            Math.Round(columnSpan * cellWidth - 2 * Inset, 2),
            Math.Round(rowSpan * cellHeight - 2 * Inset, 2));
    }

    /// <summary>
    /// The natural size of a visual in grid cells. The date picker's size depends on its mode: a single date is
    /// picked from a large calendar, a range or a typed date needs only a strip.
    /// </summary>
    public static (int Columns, int Rows) DefaultSize(VisualSpec visual)
    {
        ArgumentNullException.ThrowIfNull(visual);
        return visual.Type switch
        {
            "card" => (3, 2),
            "multiRowCard" => (4, 3),
            "kpi" => (3, 3),
            "pieChart" or "donutChart" => (4, 4),
            "table" or "matrix" => (6, 5),
            "slicer" => (3, 2),
            "textbox" => (12, 1),
            VisualCatalog.JalaliDatePicker => visual.Options.TryGetValue("mode", out var mode) && string.Equals(mode, "single", StringComparison.OrdinalIgnoreCase)
                ? (4, 6)
                : (4, 1),
            // Line, area, column, bar, combo charts and treemaps.
            _ => (6, 4),
        };
    }

    /// <summary>
    /// The first slot, row by row and from the reading edge, in which a visual of this size overlaps no visual on the
    /// page; null when there is none.
    /// </summary>
    public static GridSlot? FindFreeSlot(PageSpec page, int columns, int rows, bool rightToLeft)
    {
        ArgumentNullException.ThrowIfNull(page);
        columns = Math.Clamp(columns, 1, Columns);
        rows = Math.Clamp(rows, 1, Rows);
        for (var row = 0; row + rows <= Rows; row++)
        {
            for (var column = 0; column + columns <= Columns; column++)
            {
                var slot = new GridSlot(column, row, columns, rows);
                var (x, y, width, height) = ToPixels(page, slot, rightToLeft);
                if (!page.Visuals.Any(visual => Overlaps(visual, x, y, width, height)))
                {
                    return slot;
                }
            }
        }

        return null;
    }

    /// <summary>Whether the visual and the rectangle share any area; rectangles that only touch do not overlap.</summary>
    public static bool Overlaps(VisualSpec visual, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(visual);
        return visual.X < x + width && x < visual.X + visual.Width
            && visual.Y < y + height && y < visual.Y + visual.Height;
    }
}
