/*
 * Holds the report specification as mutable classes read and written with System.Text.Json: a
 * project carries its locale, optional data source, tables, relationships and pages, and each
 * table carries its columns and measures. Every collection starts empty and most settings have
 * defaults, so a partly filled JSON document still yields usable objects. Lookups search by name
 * with ordinal case-insensitive comparison and return the first match or null. Choices such as
 * calendar, scale, kind and mode are plain strings; nothing in these classes checks their values.
 */
using System.Text.Json.Serialization;

namespace Eltarel.PowerBi.Model;

/// <summary>
///     The project is the spec, not the output.
/// </summary>
public sealed class PowerBiProject
{
    /// <summary>
    /// PowerBiProject's properties have no JsonPropertyName attributes, so their JSON names follow
    /// the serializer options in use.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public string Name { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string? Description { get; set; }

    public LocaleSpec Locale { get; set; } = new();

    public DataSourceSpec? DataSource { get; set; }

    public string Theme { get; set; } = "eltarel-light";

    public List<TableSpec> Tables { get; set; } = [];

    public List<RelationshipSpec> Relationships { get; set; } = [];

    public List<PageSpec> Pages { get; set; } = [];

    /// <summary>
    /// Left unset, both timestamps keep default(DateTimeOffset), which is DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; }

    public DateTimeOffset ModifiedAtUtc { get; set; }

    /// <summary>
    /// Names that differ only in case count as the same; the earliest table in the list wins.
    /// </summary>
    public TableSpec? FindTable(string name) => Tables.FirstOrDefault(table => string.Equals(table.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every page's Name is checked before any DisplayName, so a page named "Sales" is found even
    /// if an earlier page has the display name "Sales".
    /// </summary>
    public PageSpec? FindPage(string nameOrTitle) =>
        Pages.FirstOrDefault(page => string.Equals(page.Name, nameOrTitle, StringComparison.OrdinalIgnoreCase))
        ?? Pages.FirstOrDefault(page => string.Equals(page.DisplayName, nameOrTitle, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// By default the locale is Persian (Iran), right-to-left, with the Jalali calendar.
/// </summary>
public sealed class LocaleSpec
{
    [JsonPropertyName("culture")] public string Culture { get; set; } = "fa-IR";

    [JsonPropertyName("rightToLeft")] public bool RightToLeft { get; set; } = true;

    /// <summary>jalali or gregorian.</summary>
    [JsonPropertyName("calendar")] public string Calendar { get; set; } = "jalali";

    [JsonPropertyName("font")] public string FontFamily { get; set; } = "IRANSansFaNum";

    [JsonPropertyName("currency")] public CurrencySpec Currency { get; set; } = new();
}

/// <summary>
/// By default amounts are stored as rial and displayed as toman with the unit shown and no scaling.
/// </summary>
public sealed class CurrencySpec
{
    /// <summary>What the original table stores.</summary>
    [JsonPropertyName("source")] public string Source { get; set; } = "rial";

    [JsonPropertyName("display")] public string Display { get; set; } = "toman";

    [JsonPropertyName("showUnit")] public bool ShowUnit { get; set; } = true;

    /// <summary>none, auto, thousand, million or billion</summary>
    [JsonPropertyName("scale")] public string Scale { get; set; } = "none";
}

/// <summary>
/// The project's DataSource is nullable, so a project may have none; Server and Database default to
/// empty strings.
/// </summary>
public sealed class DataSourceSpec
{
    [JsonPropertyName("server")] public string Server { get; set; } = string.Empty;

    [JsonPropertyName("database")] public string Database { get; set; } = string.Empty;

    /// <summary>import or directQuery.</summary>
    [JsonPropertyName("mode")] public string Mode { get; set; } = "import";
}

/// <summary>
/// A new table defaults to kind "sql" with no source, query or expression set.
/// </summary>
public sealed class TableSpec
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

    /// <summary>sql, csv or manual</summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "sql";

    [JsonPropertyName("sourceSchema")] public string? SourceSchema { get; set; }

    [JsonPropertyName("sourceTable")] public string? SourceTable { get; set; }

    /// <summary>
    ///     A T-SQL SELECT that overrides the table.
    /// </summary>
    [JsonPropertyName("query")] public string? SqlQuery { get; set; }

    [JsonPropertyName("columns")] public List<ColumnSpec> Columns { get; set; } = [];

    [JsonPropertyName("measures")] public List<MeasureSpec> Measures { get; set; } = [];

    [JsonPropertyName("expression")] public string? Expression { get; set; }

    [JsonPropertyName("isDateTable")] public bool IsDateTable { get; set; }

    [JsonPropertyName("hidden")] public bool Hidden { get; set; }

    [JsonPropertyName("description")] public string? Description { get; set; }

    public ColumnSpec? FindColumn(string name) => Columns.FirstOrDefault(column => string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase));

    public MeasureSpec? FindMeasure(string name) => Measures.FirstOrDefault(measure => string.Equals(measure.Name, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// IsNumeric compares with an ordinal, case-sensitive match against the constants, so "Int64"
/// returns false while "int64" returns true; All lists the seven types in declaration order.
/// </summary>
public static class ColumnTypes
{
    public const string String = "string";
    public const string Int64 = "int64";
    public const string Decimal = "decimal";
    public const string Double = "double";
    public const string Boolean = "boolean";
    public const string DateTime = "dateTime";
    public const string Date = "date";

    public static readonly IReadOnlyList<string> All = [String, Int64, Decimal, Double, Boolean, DateTime, Date];

    public static bool IsNumeric(string type) => type is Int64 or Decimal or Double;
}

public sealed class ColumnSpec
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A column whose JSON gives no data type defaults to "string".
    /// </summary>
    [JsonPropertyName("dataType")] public string DataType { get; set; } = ColumnTypes.String;

    [JsonPropertyName("sourceColumn")] public string? SourceColumn { get; set; }

    [JsonPropertyName("formatString")] public string? FormatString { get; set; }

    [JsonPropertyName("summarizeBy")] public string? SummarizeBy { get; set; }

    [JsonPropertyName("sortByColumn")] public string? SortByColumn { get; set; }

    [JsonPropertyName("hidden")] public bool Hidden { get; set; }

    [JsonPropertyName("isKey")] public bool IsKey { get; set; }

    [JsonPropertyName("expression")] public string? Expression { get; set; }

    [JsonPropertyName("displayFolder")] public string? DisplayFolder { get; set; }
}

public sealed class MeasureSpec
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A measure read without an expression keeps an empty string rather than null.
    /// </summary>
    [JsonPropertyName("expression")] public string Expression { get; set; } = string.Empty;

    [JsonPropertyName("formatString")] public string? FormatString { get; set; }

    [JsonPropertyName("displayFolder")] public string? DisplayFolder { get; set; }

    [JsonPropertyName("description")] public string? Description { get; set; }
}
