/*
 * Builds a TMDL semantic model as a map from relative file path to file text: a database file, a
 * model file, one file per table, and a relationships file when the project has any. Write fills
 * the map, and WriteTable and WriteColumn emit each table's measures, columns and partition.
 * AppendExpression lays out expressions on one line or as an indented block, and Quote
 * single-quotes names that are not plain identifiers. A table that is not calculated needs the
 * project's data source, otherwise a PowerBiException stops the whole write.
 */
using System.Text;
using System.Text.RegularExpressions;
using Eltarel.PowerBi.Model;

namespace Eltarel.PowerBi.Semantic;

public static partial class TmdlWriter
{
    /// <summary>
    /// Keys are compared ordinally, so paths differing only in case stay distinct entries.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Write(PowerBiProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        var files = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["database.tmdl"] = "database\n\tcompatibilityLevel: 1550\n",
            ["model.tmdl"] = WriteModel(project)
        };
        foreach (var table in project.Tables)
        {
            // Two table names that differ only in characters FileName turns into underscores map
            // to the same file name, so the later table gets a numbered one instead.
            var path = "tables/" + FileName(table.Name) + ".tmdl";
            // For example, tables "A.B" and "A_B" both map to "tables/A_B.tmdl", so the second
            // becomes "tables/A_B (2).tmdl"; a third would take "(3)".
            for (var number = 2; files.ContainsKey(path); number++)
            {
                path = $"tables/{FileName(table.Name)} ({number}).tmdl";
            }

            files[path] = WriteTable(project, table);
        }

        // The relationships file is added only when at least one relationship exists.
        if (project.Relationships.Count > 0)
        {
            files["relationships.tmdl"] = WriteRelationships(project);
        }

        return files;
    }

    /// <summary>
    /// Only culture comes from the project; the other model properties are fixed. Every project
    /// table is referenced at the end, in list order.
    /// </summary>
    private static string WriteModel(PowerBiProject project)
    {
        var b = new StringBuilder();
        b.Append("model Model\n");
        b.Append($"\tculture: {project.Locale.Culture}\n");
        b.Append("\tdefaultPowerBIDataSourceVersion: powerBI_V3\n");
        b.Append("\tsourceQueryCulture: en-US\n");
        b.Append("\tdataAccessOptions\n\t\tlegacyRedirects\n\t\treturnErrorValuesAsNull\n\n");
        b.Append("annotation __PBI_TimeIntelligenceEnabled = 0\n\n");
        // Only backslashes and double quotes inside a name are backslash-escaped here, because the
        // query order is a JSON-style array of strings rather than a TMDL name.
        var order = string.Join(",", ModelText.QueryTables(project).Select(table => "\"" + table.Name.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal) + "\""));
        // For example, tables Sales and a"b give the annotation value ["Sales","a\"b"].
        b.Append($"annotation PBI_QueryOrder = [{order}]\n\n");
        foreach (var table in project.Tables)
        {
            b.Append($"ref table {Quote(table.Name)}\n");
        }

        return b.ToString();
    }

    /// <summary>
    /// Emits, in order: an optional description collapsed to one line, the table header and flags,
    /// each measure, each column, then a single partition.
    /// </summary>
    private static string WriteTable(PowerBiProject project, TableSpec table)
    {
        var b = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(table.Description))
        {
            b.Append($"/// {SingleLine(table.Description)}\n");
        }

        b.Append($"table {Quote(table.Name)}\n");
        if (table.Hidden)
        {
            b.Append("\tisHidden\n");
        }

        b.Append($"\tlineageTag: {ModelText.LineageTag("table", table.Name)}\n");
        if (table.IsDateTable)
        {
            b.Append("\tdataCategory: Time\n");
        }

        b.Append('\n');

        foreach (var measure in table.Measures)
        {
            if (!string.IsNullOrWhiteSpace(measure.Description))
            {
                b.Append($"\t/// {SingleLine(measure.Description)}\n");
            }

            AppendExpression(b, "measure " + Quote(measure.Name), measure.Expression, 1);
            if (!string.IsNullOrWhiteSpace(measure.FormatString))
            {
                b.Append($"\t\tformatString: {measure.FormatString}\n");
            }

            if (!string.IsNullOrWhiteSpace(measure.DisplayFolder))
            {
                b.Append($"\t\tdisplayFolder: {measure.DisplayFolder}\n");
            }

            b.Append($"\t\tlineageTag: {ModelText.LineageTag("measure", table.Name, measure.Name)}\n\n");
        }

        foreach (var column in table.Columns)
        {
            WriteColumn(b, table, column);
        }

        // Kind is compared exactly, so any other value, including "Calculated", takes the
        // data-source branch. A null table expression is written as an empty source.
        if (table.Kind == "calculated")
        {
            b.Append($"\tpartition {Quote(table.Name)} = calculated\n\t\tmode: import\n");
            AppendExpression(b, "source", table.Expression ?? string.Empty, 2);
        }
        else
        {
            // The data source is required only here, so a project with only calculated tables can
            // be written without one.
            var data = project.DataSource
                       ?? throw new PowerBiException("data_source_missing", $"Table '{table.Name}' loads from a database, but the report has no data source. Set one first.");
            // Any casing of "directQuery" selects DirectQuery; every other mode, including null,
            // falls back to import.
            var mode = string.Equals(data.Mode, "directQuery", StringComparison.OrdinalIgnoreCase)
                ? "directQuery"
                : "import";
            b.Append($"\tpartition {Quote(table.Name)} = m\n\t\tmode: {mode}\n");
            AppendExpression(b, "source", ModelText.BuildLoadQuery(data, table), 2);
        }

        b.Append('\n');
        return b.ToString();
    }

    private static void WriteColumn(StringBuilder builder, TableSpec table, ColumnSpec column)
    {
        // Any non-null expression marks the column as calculated, including an empty string.
        var calculated = column.Expression is not null;
        if (calculated)
        {
            AppendExpression(builder, "column " + Quote(column.Name), column.Expression!, 1);
        }
        else
        {
            builder.Append($"\tcolumn {Quote(column.Name)}\n");
        }

        builder.Append($"\t\tdataType: {ModelText.ModelDataType(column.DataType)}\n");
        if (column.Hidden)
        {
            builder.Append("\t\tisHidden\n");
        }

        if (column.IsKey)
        {
            builder.Append("\t\tisKey\n");
        }

        var format = ModelText.FormatString(column);
        if (format is not null)
        {
            builder.Append($"\t\tformatString: {format}\n");
        }

        if (!string.IsNullOrWhiteSpace(column.DisplayFolder))
        {
            builder.Append($"\t\tdisplayFolder: {column.DisplayFolder}\n");
        }

        builder.Append($"\t\tlineageTag: {ModelText.LineageTag("column", table.Name, column.Name)}\n");
        builder.Append($"\t\tsummarizeBy: {ModelText.SummarizeBy(column)}\n");
        // Only source-backed columns get sourceColumn: bracketed with isNameInferred in calculated
        // tables, bare name otherwise.
        if (!calculated)
        {
            if (table.Kind == "calculated")
            {
                builder.Append("\t\tisNameInferred\n");
                builder.Append($"\t\tsourceColumn: [{column.Name}]\n");
            }
            else
            {
                builder.Append($"\t\tsourceColumn: {column.Name}\n");
            }
        }

        if (!string.IsNullOrWhiteSpace(column.SortByColumn))
        {
            builder.Append($"\t\tsortByColumn: {Quote(column.SortByColumn)}\n");
        }

        builder.Append("\n\t\tannotation SummarizationSetBy = Automatic\n\n");
    }

    /// <summary>
    /// Each relationship's name is a lineage tag derived from its four endpoints. Cross-filtering
    /// is written only for "both" in any casing, and isActive only when the relationship is
    /// inactive.
    /// </summary>
    private static string WriteRelationships(PowerBiProject project)
    {
        var b = new StringBuilder();
        foreach (var relationship in project.Relationships)
        {
            var tag = ModelText.LineageTag("relationship", relationship.FromTable, relationship.FromColumn, relationship.ToTable, relationship.ToColumn);
            b.Append($"relationship {tag}\n");
            if (string.Equals(relationship.CrossFilter, "both", StringComparison.OrdinalIgnoreCase))
            {
                b.Append("\tcrossFilteringBehavior: bothDirections\n");
            }

            if (!relationship.Active)
            {
                b.Append("\tisActive: false\n");
            }

            b.Append($"\tfromColumn: {Quote(relationship.FromTable)}.{Quote(relationship.FromColumn)}\n");
            b.Append($"\ttoColumn: {Quote(relationship.ToTable)}.{Quote(relationship.ToColumn)}\n\n");
        }

        return b.ToString();
    }

    /// <summary>
    /// The expression is trimmed and split into lines. One line stays on the head line after " = ".
    /// Otherwise the body goes under the head, indented two tabs deeper than the head; at depth 1
    /// the body gets three tabs. Blank lines stay empty and trailing whitespace is cut.
    /// </summary>
    private static void AppendExpression(StringBuilder builder, string head, string expression, int depth)
    {
        var pad = new string('\t', depth);
        var lines = ModelText.Lines(expression.Trim());
        if (lines.Length == 1)
        {
            builder.Append($"{pad}{head} = {lines[0]}\n");
            return;
        }

        builder.Append($"{pad}{head} =\n");
        var inner = new string('\t', depth + 2);
        foreach (var line in lines)
        {
            builder.Append(line.Length == 0 ? "\n" : inner + line.TrimEnd() + "\n");
        }
    }

    /// <summary>TMDL names that aren't plain identifiers must be single-quoted.</summary>
    public static string Quote(string name) => PlainName().IsMatch(name)
        ? name
        : "'" + name.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>One file per table; characters not allowed in file names, and dots, become underscores.</summary>
    private static string FileName(string name)
    {
        var builder = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            // Which characters count as invalid comes from Path.GetInvalidFileNameChars and
            // differs by operating system; dots are always replaced, so "Q1.Sales" becomes
            // "Q1_Sales".
            builder.Append(Path.GetInvalidFileNameChars().Contains(ch) || ch == '.' ? '_' : ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Trims each line, drops the empty ones and joins the rest with single spaces, so "Net\n
    /// sales\n\n" becomes "Net sales".
    /// </summary>
    private static string SingleLine(string text) => string.Join(' ',
        ModelText.Lines(text).Select(line => line.Trim()).Where(line => line.Length > 0));

    /// <summary>
    /// A name must start with a letter or underscore and contain only letters, digits and
    /// underscores to stay bare; for example, Net Sales becomes 'Net Sales' and it's becomes
    /// 'it''s'.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex PlainName();
}
