/*
 * Defines the fixed set of visual types the report builder accepts and the field slots each one
 * has, and resolves caller-supplied names into those entries. Each type and slot carries two
 * spellings: a friendly one, and the one written into the visual's stored JSON. Both lookups try
 * the friendly spelling across the whole list before trying the stored one. A name that matches
 * nothing raises a PowerBiException whose message lists the accepted friendly names in catalog
 * order.
 */
namespace Eltarel.PowerBi.Report;

/// <summary>
/// A slot on a visual into which the author puts fields. <see cref="Name"/> is the builder's friendly spelling and
/// <see cref="Native"/> is the name Power BI stores in the visual's JSON.
/// </summary>
public sealed record VisualRole(string Name, string Native, bool Aggregates, string Description)
{
}

/// <summary>
/// One visual type the authoring surface offers.
/// </summary>
public sealed record VisualType(
    string Name,
    string Native,
    string Description,
    IReadOnlyList<VisualRole> Roles,
    bool Cartesian = false,
    bool Horizontal = false,
    bool IsCustom = false)
{
}

/// <summary>
/// Both lookups are linear scans with case-insensitive ordinal comparison, and the friendly-name
/// pass covers every entry before the native-name pass starts.
/// </summary>
public static class VisualCatalog
{
    /// <summary>
    /// Equal to the friendly Name of the last entry in All, so callers can pass it to Find or
    /// compare against it without repeating the literal.
    /// </summary>
    public const string JalaliDatePicker = "jalaliDatePicker";

    /// <summary>
    /// Shared by every cartesian chart entry and by the pie and donut entries; the treemap declares
    /// its own category slot because its stored name is Group.
    /// </summary>
    private static readonly VisualRole Category = new(
        "category",
        "Category",
        false,
        "The column values are grouped by, for example a month or a branch.");

    /// <summary>
    /// Stored as Y, so FindRole on any chart using this slot resolves both values and Y to it;
    /// Aggregates is true, marking that fields placed here are summarised.
    /// </summary>
    private static readonly VisualRole Values = new(
        "values",
        "Y",
        true,
        "One or more measures, or numeric columns to summarise.");

    /// <summary>
    /// Left off the pie and donut entries, so asking either of those for series ends in the
    /// unknown-role exception.
    /// </summary>
    private static readonly VisualRole Series = new(
        "series",
        "Series",
        false,
        "Optional column that splits each value into coloured series.");

    /// <summary>Every visual type the builder offers, in the order a catalog lists them.</summary>
    public static IReadOnlyList<VisualType> All { get; } =
    [
        // Single values.
        new(
            "card", "card",
            "A single large number. Use for one KPI.",
            [new VisualRole("values", "Values", true, "The measure to show.")]),
        new(
            "multiRowCard", "multiRowCard",
            "Several numbers listed together in one tile.",
            [new VisualRole("values", "Values", true, "The measures to show.")]),
        new(
            "kpi", "kpi",
            "A number with a trend line behind it and an optional target.",
            [
                new VisualRole("values", "Indicator", true, "The measure to show."),
                new VisualRole("trend", "TrendLine", false, "The date column the trend runs along."),
                new VisualRole("goal", "Goal", true, "Optional target measure.")
            ]),

        // Trends.
        new(
            "lineChart", "lineChart",
            "A trend over time.",
            [Category, Values, Series],
            Cartesian: true),
        new(
            "areaChart", "areaChart",
            "A trend over time, filled.",
            [Category, Values, Series],
            Cartesian: true),

        // Comparison across a few categories.
        new(
            "columnChart", "clusteredColumnChart",
            "Vertical bars side by side. Use to compare a few categories.",
            [Category, Values, Series],
            Cartesian: true),
        new(
            "stackedColumnChart", "columnChart",
            "Vertical bars stacked by series.",
            [Category, Values, Series],
            Cartesian: true),
        new(
            "barChart", "clusteredBarChart",
            "Horizontal bars. Use for rankings and long category names.",
            [Category, Values, Series],
            Cartesian: true,
            Horizontal: true),
        new(
            "stackedBarChart", "barChart",
            "Horizontal bars stacked by series.",
            [Category, Values, Series],
            Cartesian: true,
            Horizontal: true),
        new(
            "comboChart", "lineClusteredColumnComboChart",
            "Columns with a line on a second axis, for example sales and margin.",
            [
                Category,
                Values,
                new VisualRole("lineValues", "Y2", true, "Measures drawn as lines on the second axis."),
                Series
            ],
            Cartesian: true),

        // Shares of a whole.
        new(
            "pieChart", "pieChart",
            "Shares of a whole. Keep to a handful of categories.",
            [Category, Values]),
        new(
            "donutChart", "donutChart",
            "Shares of a whole, with a hollow centre.",
            [Category, Values]),
        new(
            "treemap", "treemap",
            "Shares of a whole as nested rectangles; handles many categories.",
            [
                new VisualRole("category", "Group", false, "The column values are grouped by."),
                new VisualRole("values", "Values", true, "The measure that sizes each rectangle.")
            ]),

        // Tables.
        new(
            "table", "tableEx",
            "Rows and columns of detail.",
            [new VisualRole("values", "Values", false, "Columns and measures, in display order.")]),
        new(
            "matrix", "pivotTable",
            "A pivot table with row and column headers.",
            [
                new VisualRole("rows", "Rows", false, "Columns that form the row headers."),
                new VisualRole("columns", "Columns", false, "Columns that form the column headers."),
                new VisualRole("values", "Values", true, "Measures shown in the cells.")
            ]),

        // Filters and text.
        new(
            "slicer", "slicer",
            "A filter the reader operates. Options: style = list, dropdown, or between.",
            [new VisualRole("field", "Values", false, "The column to filter by.")]),
        new(
            "textbox", "textbox",
            "Free text, such as a page heading. Takes text instead of fields.",
            []),

        // Custom visual (not a built-in Power BI type), embedded in the report itself (see EmbeddedVisuals).
        new(
            "jalaliDatePicker",
            EmbeddedVisuals.JalaliDatePicker.VisualType,
            "Solar Hijri date filter (custom visual, embedded in the report). Options: mode = range (two dates), " +
                "single (one large calendar), or input (masked YYYY/MM/DD text box). Bind it to a date column.",
            [new VisualRole("date", "Date", false, "The date column to filter; a real date column, not Persian text.")],
            IsCustom: true)
    ];

    /// <summary>Identify <paramref name="name"/> from either the builder's friendly spelling or Power BI's own.</summary>
    public static VisualType Find(string name)
    {
        // Accept either spelling, so a caller can use the friendly name or copy the spelling the stored visual.json uses.
        var type = All.FirstOrDefault(type => string.Equals(type.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(type => string.Equals(type.Native, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new PowerBiException(
                "visual_type_unknown",
                $"Visual type '{name}' is not supported. Supported types: {string.Join(", ", All.Select(type => type.Name))}.");
        // Because the Name pass runs over the whole list first, columnChart returns the clustered
        // column entry even though stackedColumnChart stores columnChart as its native type;
        // barChart likewise returns the clustered bar entry. clusteredColumnChart matches no Name
        // and falls through to the Native pass, which returns that same clustered column entry.
        return type;
    }

    /// <summary>Identify a role on <paramref name="type"/>, accepting either the friendly spelling or Power BI's.</summary>
    public static VisualRole FindRole(VisualType type, string role)
    {
        // Only type is checked; a null role matches no slot, since string.Equals with one null
        // side is false, and so ends in the unknown-role exception.
        ArgumentNullException.ThrowIfNull(type);
        // Name is tried on every slot before Native, so on a combo chart values and Y both give
        // the values slot, and lineValues and Y2 both give the second-axis slot.
        var slot = type.Roles.FirstOrDefault(candidate => string.Equals(candidate.Name, role, StringComparison.OrdinalIgnoreCase))
            ?? type.Roles.FirstOrDefault(candidate => string.Equals(candidate.Native, role, StringComparison.OrdinalIgnoreCase));
        // An empty role list, as on textbox, gets its own message instead of listing no slots.
        return slot ?? throw new PowerBiException(
            "visual_role_unknown",
            type.Roles.Count == 0
                ? $"A {type.Name} takes no fields."
                : $"A {type.Name} has no '{role}' slot. Its slots are: {string.Join(", ", type.Roles.Select(candidate => candidate.Name))}.");
    }
}
