using System.Globalization;
using System.Text;
using Eltarel.PowerBi.Model;

namespace Eltarel.PowerBi.Semantic;

/// <summary>
/// The model's text that the TMDL files and the template's model schema share: types, tags, formats and the Power
/// Query that loads each table.
/// </summary>
public static class ModelText
{
    /// <summary>
    /// A SQL Server type name, with or without its size ("nvarchar(50)", "decimal(18, 2)"), as a column type; a type
    /// this list does not know is loaded as text.
    /// </summary>
    public static string FromSqlType(string sqlType)
    {
        var name = (sqlType ?? string.Empty).Trim().ToLowerInvariant();
        var size = name.IndexOf('(', StringComparison.Ordinal);
        if (size >= 0)
        {
            name = name[..size].TrimEnd();
        }

        return name switch
        {
            "bigint" or "int" or "smallint" or "tinyint" => ColumnTypes.Int64,
            "decimal" or "numeric" or "money" or "smallmoney" => ColumnTypes.Decimal,
            "float" or "real" => ColumnTypes.Double,
            "bit" => ColumnTypes.Boolean,
            "date" => ColumnTypes.Date,
            "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset" or "time" => ColumnTypes.DateTime,
            _ => ColumnTypes.String,
        };
    }

    /// <summary>The tables Power Query loads, in model order: every table but the calculated ones.</summary>
    public static IReadOnlyList<TableSpec> QueryTables(PowerBiProject project) =>
        [.. project.Tables.Where(table => table.Kind != TableKinds.Calculated)];

    /// <summary>The same parts always give the same tag, so a rebuilt model keeps its objects' identities.</summary>
    public static string LineageTag(params string[] parts) => Naming.StableGuid(parts).ToString();

    /// <summary>The model has no separate date type: a date is a date-time shown without its time.</summary>
    public static string ModelDataType(string type) => type == ColumnTypes.Date ? ColumnTypes.DateTime : type;

    /// <summary>The column's own format, else the usual one for its type, else none.</summary>
    public static string? FormatString(ColumnSpec column) => column.FormatString ?? column.DataType switch
    {
        ColumnTypes.Int64 => "#,0",
        ColumnTypes.Decimal => "#,0.00",
        ColumnTypes.Date => "Short Date",
        ColumnTypes.DateTime => "General Date",
        _ => null,
    };

    /// <summary>Numbers add up unless they are keys or the column says otherwise; everything else is not summarised.</summary>
    public static string SummarizeBy(ColumnSpec column) =>
        column.SummarizeBy ?? (ColumnTypes.IsNumeric(column.DataType) && !column.IsKey ? "sum" : "none");

    /// <summary>
    /// The Power Query (M) that loads a <c>sql</c> table or a <c>query</c> table from the report's database: it
    /// selects the loaded columns, renames those whose source name differs and sets their types. A <c>date</c> column
    /// is typed as a date, which drops any time of day. The SQL of a query table goes in as written, as an M text
    /// literal.
    /// </summary>
    public static string BuildLoadQuery(DataSourceSpec source, TableSpec table)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(table);
        var loaded = table.Columns.Where(column => column.Expression is null).ToArray();
        var b = new StringBuilder();
        b.Append("let\n");
        if (table.Kind == TableKinds.Query)
        {
            b.Append($"    Data = Sql.Database({Text(source.Server)}, {Text(source.Database)}, [Query={Text(table.SqlQuery ?? string.Empty)}]),\n");
        }
        else
        {
            b.Append($"    Source = Sql.Database({Text(source.Server)}, {Text(source.Database)}),\n");
            b.Append($"    Data = Source{{[Schema={Text(table.SourceSchema ?? "dbo")}, Item={Text(table.SourceTable ?? table.Name)}]}}[Data],\n");
        }

        b.Append($"    Selected = Table.SelectColumns(Data, {{{string.Join(", ", loaded.Select(column => Text(column.SourceColumn ?? column.Name)))}}}),\n");
        var renamed = loaded.Where(column => column.SourceColumn is not null && column.SourceColumn != column.Name).ToArray();
        b.Append($"    Renamed = Table.RenameColumns(Selected, {{{string.Join(", ", renamed.Select(column => $"{{{Text(column.SourceColumn!)}, {Text(column.Name)}}}"))}}}),\n");
        b.Append($"    Typed = Table.TransformColumnTypes(Renamed, {{{string.Join(", ", loaded.Select(column => $"{{{Text(column.Name)}, {MType(column.DataType)}}}"))}}})\n");
        b.Append("in\n    Typed");
        return b.ToString();
    }

    /// <summary>Splits on any line break: CR, LF, CRLF and the Unicode separators.</summary>
    public static string[] Lines(string text) => (text ?? string.Empty).ReplaceLineEndings("\n").Split('\n');

    private static string MType(string type) => type switch
    {
        ColumnTypes.Int64 => "Int64.Type",
        ColumnTypes.Decimal => "Currency.Type",
        ColumnTypes.Double => "type number",
        ColumnTypes.Boolean => "type logical",
        ColumnTypes.DateTime => "type datetime",
        ColumnTypes.Date => "type date",
        _ => "type text",
    };

    /// <summary>
    /// An M text literal: quotes are doubled and line breaks, tabs and a literal "#(" are escaped, so the value
    /// Power Query reads is exactly the text given and the literal stays on one line.
    /// </summary>
    private static string Text(string value)
    {
        var b = new StringBuilder("\"");
        for (var i = 0; i < value.Length; i++)
        {
            var character = value[i];
            b.Append(character switch
            {
                '"' => "\"\"",
                '\r' => "#(cr)",
                '\n' => "#(lf)",
                '\t' => "#(tab)",
                '#' when i + 1 < value.Length && value[i + 1] == '(' => "#(#)",
                _ => character.ToString(CultureInfo.InvariantCulture),
            });
        }

        return b.Append('"').ToString();
    }
}
