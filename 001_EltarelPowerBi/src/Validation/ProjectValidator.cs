using System.Text.RegularExpressions;

using Eltarel.PowerBi.Design;
using Eltarel.PowerBi.Model;
using Eltarel.PowerBi.Report;

namespace Eltarel.PowerBi.Validation;

/// <summary>One finding: Error means the file would fail to load or the report would be wrong; Warning is a likely
/// mistake that still saves.</summary>
public sealed record ValidationIssue(string Severity, string Code, string Target, string Message);

/// <summary>
/// Checks a project for the mistakes that are otherwise expensive to find: a file Power BI Desktop refuses to open, a
/// measure with a misspelled column, two visuals stacked exactly on top of each other. These are the problems that repeat
/// every time a report is generated, so finding them here is what makes the tool worth more than typing the JSON by hand.
/// </summary>
public static partial class ProjectValidator
{
    public static IReadOnlyList<ValidationIssue> Validate(PowerBiProject project)
    {
        ArgumentNullException.ThrowIfNull(project);

        var issues = new List<ValidationIssue>();
        void Error(string code, string target, string message) => issues.Add(new(Severity: "error", code, target, message));
        void Warning(string code, string target, string message) => issues.Add(new(Severity: "warning", code, target, message));

        if (project.Tables.Count == 0)
        {
            Error("model_empty", "model", "The report has no tables. Add at least one table before building visuals.");
        }

        if (project.Pages.Count == 0)
        {
            Warning("report_empty", "report", "The report has no pages.");
        }

        // Only calculated tables can exist without a source; a single table of any other kind
        // needs both a server and a database.
        if (project.Tables.Any(table => table.Kind != "calculated")
            && (project.DataSource is null || string.IsNullOrWhiteSpace(project.DataSource.Server) || string.IsNullOrWhiteSpace(project.DataSource.Database)))
        {
            Error("data_source_missing", "model", "Tables load from a database but the report has no data source with a server and a database.");
        }

        // Table names are grouped ignoring case, so names that differ only by case count as a
        // duplicate.
        foreach (var group in project.Tables.GroupBy(table => table.Name, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        {
            Error("table_duplicate", $"table {group.Key}", "Two tables share this name.");
        }

        // A measure name is unique across the whole model in Power BI, not just within its table, because visuals and
        // cross-table formulas both refer to [bare name].
        foreach (var duplicated in project.Tables.SelectMany(table => table.Measures.Select(measure => measure.Name))
                                          .GroupBy(name => name, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        {
            Error("measure_duplicate", $"measure [{duplicated.Key}]", "Two measures share this name. Measure names must be unique across the model.");
        }

        // Tables are validated before relationships and pages, so issues come out grouped by
        // model, then relationships, then pages.
        foreach (var table in project.Tables)
        {
            ValidateTable(project, table, Error, Warning);
        }

        foreach (var relationship in project.Relationships)
        {
            ValidateRelationship(project, relationship, Error, Warning);
        }

        if (project.Tables.Count(table => table.IsDateTable) > 1)
        {
            Warning("date_table_multiple", "model", "More than one table is marked as the date table.");
        }

        foreach (var duplicated in project.Pages.GroupBy(page => page.Name, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        {
            Error("page_duplicate", $"page {duplicated.Key}", "Two pages share this identifier.");
        }

        foreach (var page in project.Pages)
        {
            ValidatePage(project, page, Error, Warning);
        }

        // The list is empty when nothing was found. Issues appear in the order the checks run, and
        // one problem can add several issues.
        return issues;
    }

    private static void ValidateTable(PowerBiProject project, TableSpec table, Action<string, string, string> error, Action<string, string, string> warning)
    {
        string target = $"table {table.Name}";
        if (table.Columns.Count == 0)
        {
            error("table_no_columns", target, "The table has no columns.");
        }

        if (table.Kind == "calculated" && string.IsNullOrWhiteSpace(table.Expression))
        {
            error("table_no_expression", target, "A calculated table needs a DAX expression.");
        }

        if (table.Kind == "query" && string.IsNullOrWhiteSpace(table.SqlQuery))
        {
            error("table_no_query", target, "A query table needs a SQL statement.");
        }

        foreach (var duplicated in table.Columns.GroupBy(column => column.Name, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        {
            error("column_duplicate", $"column {table.Name}[{duplicated.Key}]", "Two columns share this name.");
        }

        foreach (var column in table.Columns)
        {
            string columnTarget = $"column {table.Name}[{column.Name}]";
            // Types are compared with ordinal case sensitivity, so "Date" and "date" are different
            // values here.
            if (!ColumnTypes.All.Contains(column.DataType, StringComparer.Ordinal))
            {
                error("column_type_invalid", columnTarget, $"Data type '{column.DataType}' is not one of: {string.Join(", ", ColumnTypes.All)}.");
            }

            if (!string.IsNullOrEmpty(column.SortByColumn) && table.FindColumn(column.SortByColumn) is null)
            {
                error("sort_column_missing", columnTarget, $"It is sorted by '{column.SortByColumn}', which is not a column of this table.");
            }

            // A column and a measure with the same name in one table would make a bare [name]
            // reference ambiguous.
            if (table.FindMeasure(column.Name) is not null)
            {
                error("name_collision", columnTarget, "A measure in the same table has this name.");
            }

            if (column.Expression is not null)
            {
                CheckDax(project, table, column.Expression, columnTarget, error, warning);
            }
        }

        if (table.Kind == "calculated" && !table.IsDateTable && table.Expression is not null)
        {
            // The date table's internals are generated by the starter model; checking them would only produce noise.
            CheckDax(project, table, table.Expression, target, error, warning);
        }

        foreach (var measure in table.Measures)
        {
            string measureTarget = $"measure {table.Name}[{measure.Name}]";
            if (string.IsNullOrWhiteSpace(measure.Expression))
            {
                error("measure_empty", measureTarget, "The measure has no expression.");
                // An empty measure gets no DAX check, since there would be nothing in it to
                // report.
                continue;
            }

            CheckDax(project, table, measure.Expression, measureTarget, error, warning);
        }
    }

    private static void ValidateRelationship(PowerBiProject project, RelationshipSpec relationship, Action<string, string, string> error, Action<string, string, string> warning)
    {
        string target = $"relationship {relationship.FromTable}[{relationship.FromColumn}] → {relationship.ToTable}[{relationship.ToColumn}]";
        ColumnSpec? from = project.FindTable(relationship.FromTable)?.FindColumn(relationship.FromColumn);
        ColumnSpec? to = project.FindTable(relationship.ToTable)?.FindColumn(relationship.ToColumn);

        if (from is null)
        {
            error("relationship_column_missing", target, $"{relationship.FromTable}[{relationship.FromColumn}] does not exist.");
        }

        if (to is null)
        {
            error("relationship_column_missing", target, $"{relationship.ToTable}[{relationship.ToColumn}] does not exist.");
        }

        // The type checks below need both columns, so a missing side stops here after its own
        // error has been reported.
        if (from is null || to is null)
        {
            return;
        }

        // Table names are compared ignoring case, matching how duplicate tables are detected.
        if (string.Equals(relationship.FromTable, relationship.ToTable, StringComparison.OrdinalIgnoreCase))
        {
            error("relationship_self", target, "A table cannot be related to itself.");
        }

        // An engine compares join keys by value, and a date never equals a text value even when they look the same, so
        // both sides must agree exactly. The one pairing that looks compatible and is not is a real date against a
        // date-time: it meets Power BI Desktop's validation, but a date-time carrying a time of day - which is what
        // Jalali conversion of a datetime column produces - then matches nothing. Reporting it as a warning keeps the
        // common date to date case silent.
        static string Family(string type) => type is ColumnTypes.Date or ColumnTypes.DateTime ? ColumnTypes.Date : type;
        // Date and date-time fall into one family here, so that pairing is not an error; it is
        // handled by the time-of-day warning below instead.
        if (Family(from.DataType) != Family(to.DataType))
        {
            error("relationship_type_mismatch", target,
                $"The columns have different types ({from.DataType} and {to.DataType}). Both sides of a relationship must have the same type.");
        }

        // This only warns when the target table is marked as the date table and the fact side is a
        // date-time; a date-time joined to any other table is not reported.
        if (from.DataType == ColumnTypes.DateTime && project.FindTable(relationship.ToTable) is { IsDateTable: true })
        {
            warning("relationship_time_of_day", target,
                "The fact column is a date-time. If it carries a time of day it will not match the date table; declare the column as type 'date' so the time is dropped on load.");
        }
    }

    private static void ValidatePage(PowerBiProject project, PageSpec page, Action<string, string, string> error, Action<string, string, string> warning)
    {
        foreach (var duplicated in page.Visuals.GroupBy(visual => visual.Name, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        {
            error("visual_duplicate", $"visual {duplicated.Key}", $"Two visuals on page '{page.DisplayName}' share this identifier.");
        }

        for (int index = 0; index < page.Visuals.Count; index++)
        {
            VisualSpec visual = page.Visuals[index];
            string target = $"visual {visual.Title ?? visual.Name} on page {page.DisplayName}";
            VisualType type;
            try
            {
                // An unknown visual type has no roles to check bindings against, so the error
                // carries the catalog's own code and message and the rest of this visual's checks
                // are skipped.
                type = VisualCatalog.Find(visual.Type);
            }
            catch (PowerBiException problem)
            {
                error(problem.Code, target, problem.Message);
                continue;
            }

            if (visual.Width <= 0 || visual.Height <= 0)
            {
                error("visual_size_invalid", target, "Width and height must be positive.");
            }

            // The extra 1 allows a visual to end up to one unit past the page edge without a
            // warning, which tolerates rounding in computed layouts.
            if (visual.X < 0 || visual.Y < 0 || visual.X + visual.Width > page.Width + 1 || visual.Y + visual.Height > page.Height + 1)
            {
                warning("visual_off_page", target, $"It extends beyond the {page.Width}×{page.Height} page.");
            }

            // Each pair is compared once, starting after the current visual, so an overlap is
            // reported on the earlier visual of the two and never twice.
            for (int other = index + 1; other < page.Visuals.Count; other++)
            {
                VisualSpec neighbour = page.Visuals[other];
                if (LayoutEngine.Overlaps(neighbour, visual.X, visual.Y, visual.Width, visual.Height))
                {
                    warning("visual_overlap", target, $"It overlaps '{neighbour.Title ?? neighbour.Name}'.");
                }
            }

            foreach (var (roleName, fields) in visual.Bindings)
            {
                // An unknown slot skips its field checks, so its fields are reported only once the
                // slot name is corrected.
                if (type.Roles.All(role => !string.Equals(role.Name, roleName, StringComparison.OrdinalIgnoreCase)))
                {
                    error("visual_role_unknown", target, $"A {type.Name} has no '{roleName}' slot.");
                    continue;
                }

                foreach (FieldBinding binding in fields)
                {
                    TableSpec? holder = project.FindTable(binding.Table);
                    if (holder is null)
                    {
                        error("field_missing", target, $"Table '{binding.Table}' does not exist.");
                    }
                    else if (binding.IsMeasure && holder.FindMeasure(binding.Field) is null)
                    {
                        error("field_missing", target, $"Measure {binding.Display} does not exist.");
                    }
                    else if (!binding.IsMeasure && holder.FindColumn(binding.Field) is null)
                    {
                        error("field_missing", target, $"Column {binding.Display} does not exist.");
                    }
                }
            }

            // A visual type with no roles cannot be bound, so only types that declare roles are
            // warned about. A visual with no Bindings entries at all also counts as unbound,
            // because All is true on an empty collection.
            if (type.Roles.Count > 0 && visual.Bindings.Values.All(fields => fields.Count == 0))
            {
                warning("visual_unbound", target, "No fields are bound, so it will render empty.");
            }

            if (type.Name == "textbox" && string.IsNullOrWhiteSpace(visual.Text) && string.IsNullOrWhiteSpace(visual.Title))
            {
                warning("textbox_empty", target, "The text box has no text.");
            }

            // A Jalali date picker filters its column: the bound column is what decides which rows are shown. Pointing it
            // at display text such as PersianDate, the natural reflex because that is what other visuals show, produces a
            // slicer that opens, highlights a date and filters nothing - the failure nobody can debug. The date column is
            // the only name that was ever true.
            if (type.Name == "jalaliDatePicker" && visual.Bindings.TryGetValue("date", out var bindings)
                && bindings.FirstOrDefault() is { } dateField && project.FindTable(dateField.Table)?.FindColumn(dateField.Field) is { } column
                && column.DataType is not (ColumnTypes.Date or ColumnTypes.DateTime))
            {
                error("date_picker_column", target,
                    $"The date picker filters a real date column, but {dateField.Display} is {column.DataType}. Bind it to the date table's Date column, not to Persian text.");
            }
        }
    }

    private static void CheckDax(PowerBiProject project, TableSpec owner, string expression, string target, Action<string, string, string> error, Action<string, string, string> warning)
    {
        // Looking inside strings and comments would make a bracket or an apostrophe there produce false alarms, so every
        // check below runs on text that has had them removed.
        string code = StripStringsAndComments(expression);

        int depth = 0;
        // The loop stops at the first point where depth drops below zero, so a ")" before its "("
        // stays negative and is reported even if later parentheses would bring the total back to
        // zero. For example ")(" ends at -1, not 0.
        foreach (char character in code)
        {
            depth += character switch { '(' => 1, ')' => -1, _ => 0 };
            if (depth < 0)
            {
                break;
            }
        }

        if (depth != 0)
        {
            error("dax_unbalanced", target, "The DAX expression has unbalanced parentheses.");
        }

        // Square brackets are only counted, not matched in order, so "][" passes this check; a
        // mismatch in count is the only thing reported.
        if (code.Count(character => character == '[') != code.Count(character => character == ']'))
        {
            error("dax_unbalanced", target, "The DAX expression has unbalanced square brackets.");
        }

        var handled = new HashSet<int>();
        foreach (Match reference in QualifiedReference().Matches(code))
        {
            // The "field" group starts just after its opening bracket, so Index - 1 is the
            // position of that bracket, which is where BareReference matches the same [field].
            // Recording it here keeps a qualified reference from being checked a second time as a
            // bare one.
            handled.Add(reference.Groups["field"].Index - 1);
            // A quoted table name doubles an apostrophe to include one, so '' is folded back to '
            // before the lookup; the plain form can contain no apostrophe.
            string tableName = reference.Groups["quoted"].Success ? reference.Groups["quoted"].Value.Replace("''", "'", StringComparison.Ordinal) : reference.Groups["plain"].Value;
            string fieldName = reference.Groups["field"].Value;
            TableSpec? table = project.FindTable(tableName);
            if (table is null)
            {
                // Only the quoted form is confident: an unquoted Persian name is ordinary text, not a reference.
                if (reference.Groups["quoted"].Success)
                {
                    error("dax_reference_missing", target, $"The expression refers to table '{tableName}', which does not exist.");
                }

                continue;
            }

            if (table.FindColumn(fieldName) is null && table.FindMeasure(fieldName) is null)
            {
                error("dax_reference_missing", target, $"The expression refers to {tableName}[{fieldName}], which does not exist.");
            }
        }

        // Every [name] not already claimed by a qualified match is treated as bare: a measure
        // anywhere in the model or a column of the owning table. This is only a warning because
        // the bracket text may still be something the regexes do not model, such as an escaped or
        // nested bracket.
        foreach (Match reference in BareReference().Matches(code))
        {
            if (handled.Contains(reference.Index))
            {
                continue;
            }

            string name = reference.Groups["field"].Value;
            if (name.StartsWith('@'))
            {
                continue; // A Power BI parameter, not a field.
            }

            bool anywhere = project.Tables.Any(table => table.FindMeasure(name) is not null) || owner.FindColumn(name) is not null;
            if (!anywhere)
            {
                warning("dax_reference_unknown", target, $"The expression refers to [{name}], which is neither a measure in the model nor a column of '{owner.Name}'.");
            }
        }
    }

    private static string StripStringsAndComments(string expression)
    {
        // Literals and comments are found in one pass from the left, so a "//" or "--" inside a
        // string literal or a block comment, or a quote inside a comment, stays part of it.
        // Each string literal becomes an empty pair of quotes rather than disappearing, so the
        // expression keeps a token in that place, and a "]" or "(" inside the literal no longer
        // affects the counts below. A doubled quote inside a literal is part of the literal,
        // matching the escaping the pattern allows. A comment becomes a space.
        return StringOrComment().Replace(expression, match => match.Value.StartsWith('"') ? "\"\"" : " ");
    }

    // Escaped brackets (]] and [[) and nested brackets are ignored deliberately: they have to be within working names
    // only rarely, and a warning about a name that does not exist is the worst this check can say, never something that
    // damages a project.
    [GeneratedRegex(@"(?:'(?<quoted>(?:[^']|'')+)'|(?<plain>[A-Za-z_][A-Za-z0-9_]*))\[(?<field>[^\]]+)\]")]
    private static partial Regex QualifiedReference();

    [GeneratedRegex(@"\[(?<field>[^\]]+)\]")]
    private static partial Regex BareReference();

    // A string literal, a block comment or a line comment, whichever starts first.
    [GeneratedRegex(@"""(?:[^""]|"""")*""|/\*.*?\*/|(//|--)[^\n]*", RegexOptions.Singleline)]
    private static partial Regex StringOrComment();
}
