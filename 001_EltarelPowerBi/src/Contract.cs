#nullable enable

using Eltarel.PowerBi.Model;

namespace Eltarel.PowerBi;

/// <summary>One source column, named and typed by the server (a NUMERIC/true-zero candidate), the cell the <c>model</c> action's per-table punch list is made of.</summary>
public sealed record SourceColumn(string Name, string SqlType);

/// <summary>A hand-declared column; anything left unsaid is filled at import (display folder from the table, title, data category and sort order from the name, format from the types, summarization and hidden from the name).</summary>
public sealed record ColumnInput(
    string Name,
    string? Source = null,
    string? Type = null,
    string? Format = null,
    bool Hidden = false);

/// <summary>A visual field reference: a column (aggregated by default) or a measure, by name, everything else seeded from the model at append.</summary>
public sealed record FieldInput(string Reference, string? Aggregation = null);

/// <summary>The merged defaults that feed the computed-column defaulting: the month-period locale for the Month label, and the week convention for the week/actual-day difference.</summary>
public sealed record PowerBiDefaults
{
    public string Theme { get; init; } = "eltarel-light";
    /// <summary>
    /// Each record gets its own LocaleSpec instance from this initializer unless one is supplied.
    /// </summary>
    public LocaleSpec Locale { get; init; } = new();
    public string? Server { get; init; }
    public string? Database { get; init; }
    /// <summary>
    /// Calendar range defaults to five years back and one year ahead of the reference year, so an
    /// unset range spans seven years in all, counting the reference year itself.
    /// </summary>
    public int CalendarYearsBack { get; init; } = 5;
    public int CalendarYearsAhead { get; init; } = 1;
    /// <summary>
    /// Week start defaults to Saturday rather than Sunday or Monday, so callers expecting an ISO
    /// Monday start must set this to false explicitly.
    /// </summary>
    public bool WeekStartsOnSaturday { get; init; } = true;
}
