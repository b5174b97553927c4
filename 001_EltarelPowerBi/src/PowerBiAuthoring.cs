/*
 * Edits Power BI report projects held in a PowerBiWorkspace. Each public operation that changes a
 * project loads it by name, checks and normalises its inputs, and changes tables, measures,
 * relationships, pages, visuals, theme or locale in memory. It then ends in Saved, which saves
 * through the workspace and returns an anonymous result with the message and the rendered file
 * names. A PowerBiException thrown before Saved leaves the stored project untouched, because these
 * operations write nothing earlier. The read-only operations return descriptions without saving,
 * Build validates and rerenders, and private helpers resolve names, place visuals on the layout
 * grid and normalise enumerated text to canonical spellings.
 */
using System.Globalization;
using System.Text.Json;
using Eltarel.PowerBi.Design;
using Eltarel.PowerBi.Model;
using Eltarel.PowerBi.Report;
using Eltarel.PowerBi.Semantic;
using Eltarel.PowerBi.Validation;
using Eltarel.PowerBi.Visuals;

namespace Eltarel.PowerBi;

/// <summary>
/// Authoring operations on report projects kept in a workspace. Every operation loads a project, changes
/// it, saves it and returns an object describing the result.
/// </summary>
public sealed class PowerBiAuthoringService
{
    /// <summary>
    /// Every operation goes through this workspace to load, save, list and rerender projects and to
    /// reach the template store.
    /// </summary>
    private readonly PowerBiWorkspace _workspace;
    /// <summary>
    /// Fallback values for server, database, theme, locale, calendar range and week start, used
    /// whenever a call leaves them out.
    /// </summary>
    private readonly PowerBiDefaults _defaults;
    /// <summary>
    /// Optional callback that returns a source table's columns. When it is null, AddTableAsync
    /// never discovers columns, and callers must list them.
    /// </summary>
    private readonly SourceSchemaReader? _schemaReader;

    /// <summary>
    /// Only the defaults get a fallback. A fresh PowerBiDefaults is built when none is passed, so
    /// _defaults is never null.
    /// </summary>
    public PowerBiAuthoringService(PowerBiWorkspace workspace, PowerBiDefaults? defaults = null, SourceSchemaReader? schemaReader = null)
    {
        _workspace = workspace;
        _defaults = defaults ?? new PowerBiDefaults();
        _schemaReader = schemaReader;
    }

    /// <summary>Where reports are kept.</summary>
    public PowerBiWorkspace Workspace => _workspace;

    /// <summary>
    /// The project name comes from name when it is given and from title otherwise, so two reports
    /// with the same title need different names.
    /// </summary>
    public object CreateReport(string title, string? name = null, string? description = null, string? server = null, string? database = null, string? mode = null, string? theme = null)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new PowerBiException("title_required", "Give the report a title.");
        }
        // Naming.ToProjectName turns the chosen text into the name the workspace stores the
        // project under, and the existence check below runs on that converted name.
        var projectName = Naming.ToProjectName(string.IsNullOrWhiteSpace(name) ? title : name);
        if (_workspace.Exists(projectName))
        {
            throw new PowerBiException("report_exists", $"A report named '{projectName}' already exists. Work on it, or choose another name.");
        }
        // The theme id is resolved through ThemeCatalog, so an alias or differently cased theme
        // name is stored in its catalog form.
        var project = new PowerBiProject
        {
            Name = projectName,
            Title = title.Trim(),
            Description = description,
            Theme = ThemeCatalog.Find(theme ?? _defaults.Theme).Id,
            Locale = Clone(_defaults.Locale),
        };
        var resolvedServer = server ?? _defaults.Server;
        var resolvedDatabase = database ?? _defaults.Database;
        // A data source is attached only when both server and database resolve to non-blank text.
        // Otherwise the report starts without one, and sql or query tables are refused until
        // SetDataSource is called.
        if (!string.IsNullOrWhiteSpace(resolvedServer) && !string.IsNullOrWhiteSpace(resolvedDatabase))
        {
            project.DataSource = new DataSourceSpec { Server = resolvedServer, Database = resolvedDatabase, Mode = NormaliseMode(mode) };
        }
        return Saved(project, $"Created report '{project.Title}'.");
    }

    public object SetDataSource(string report, string? server, string? database, string? mode)
    {
        var project = _workspace.Load(report);
        // The server comes from the argument, then the current data source, then the defaults.
        // When all three are null, the call fails with server_required.
        var resolvedServer = server ?? project.DataSource?.Server ?? _defaults.Server ?? throw new PowerBiException("server_required", "No SQL Server is configured on this agent, so the call must name the server.");
        if (string.IsNullOrWhiteSpace(database))
        {
            throw new PowerBiException("database_required", "Name the database.");
        }
        // The data source is replaced as a whole. The mode falls back to the current one, and
        // NormaliseMode turns anything other than directQuery (any casing) into import.
        project.DataSource = new DataSourceSpec { Server = resolvedServer, Database = database.Trim(), Mode = NormaliseMode(mode ?? project.DataSource?.Mode) };
        return Saved(project, $"Data source set to {resolvedServer} / {database.Trim()} ({project.DataSource.Mode}).");
    }

    public async Task<object> AddTableAsync(
        string report,
        string name,
        string? sourceSchema,
        string? sourceTable,
        string? sqlQuery,
        string? daxExpression,
        IReadOnlyList<ColumnInput> columns,
        bool hidden,
        CancellationToken cancellationToken)
    {
        var project = _workspace.Load(report);
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new PowerBiException("table_name_required", "Give the table a name.");
        }
        var table = new TableSpec { Name = name.Trim(), Hidden = hidden };
        // The table kind follows a fixed precedence: a DAX expression wins over a SQL query, which
        // wins over a plain source table. Extra arguments of a lower kind are ignored.
        if (!string.IsNullOrWhiteSpace(daxExpression))
        {
            table.Kind = "calculated";
            table.Expression = daxExpression;
        }
        else if (!string.IsNullOrWhiteSpace(sqlQuery))
        {
            table.Kind = "query";
            table.SqlQuery = sqlQuery;
        }
        else
        {
            table.Kind = "sql";
            // With no schema or source table given, the source defaults to dbo and the table's own
            // name. For example, name "Sales" loads dbo.Sales.
            table.SourceSchema = string.IsNullOrWhiteSpace(sourceSchema) ? "dbo" : sourceSchema.Trim();
            table.SourceTable = string.IsNullOrWhiteSpace(sourceTable) ? table.Name : sourceTable.Trim();
        }
        // Only calculated tables can be added without a data source, because query and sql tables
        // read from it.
        if (table.Kind != "calculated" && project.DataSource is null)
        {
            throw new PowerBiException("data_source_missing", "The report has no data source yet. Set the data source first, then add tables from it.");
        }
        // Discover the source's columns when the agent can see the database. The projection below is
        // checked against them, so a misspelled or missing column is caught now rather than when the
        // page opens; and when the caller listed no columns, the whole projection is taken from here.
        IReadOnlyList<SourceColumn>? discovered = null;
        // The schema reader is only consulted when no default server is configured, or when the
        // project's server equals the default one after trimming and ignoring case. A project
        // pointing at another server skips discovery and relies on the caller's column list.
        var sameServer = _defaults.Server is null || string.Equals(_defaults.Server.Trim(), project.DataSource?.Server.Trim(), StringComparison.OrdinalIgnoreCase);
        if (table.Kind == "sql" && _schemaReader is not null && sameServer)
        {
            discovered = await _schemaReader(project.DataSource!.Database, table.SourceSchema!, table.SourceTable!, cancellationToken);
            // An empty result counts as a missing table, because a real table or view always has
            // at least one column.
            if (discovered.Count == 0)
            {
                throw new PowerBiException("source_table_not_found", $"{table.SourceSchema}.{table.SourceTable} was not found in database '{project.DataSource.Database}', or it has no columns.");
            }
        }

        if (columns.Count == 0)
        {
            if (discovered is null)
            {
                throw new PowerBiException("columns_required", "List the columns to load. They can only be discovered automatically for a table or view, and only when the agent has a database connection.");
            }
            // With no columns listed, every discovered column is loaded under its own name, with
            // its type taken from the SQL type in the loop below.
            columns = discovered.Select(column => new ColumnInput(column.Name)).ToArray();
        }
        foreach (var column in columns)
        {
            // The source column defaults to the column's own name when no separate source is
            // given.
            var source = string.IsNullOrWhiteSpace(column.Source) ? column.Name : column.Source;
            var type = column.Type;
            if (discovered is not null)
            {
                // Matching ignores case, and the next lines adopt the database's spelling. For
                // example, a requested source "amount" against a discovered "Amount" is stored as
                // "Amount".
                var found = discovered.FirstOrDefault(candidate => string.Equals(candidate.Name, source, StringComparison.OrdinalIgnoreCase));
                if (found is null)
                {
                    throw new PowerBiException("source_column_not_found", $"Column '{source}' does not exist in {table.SourceSchema}.{table.SourceTable}. Its columns are: {string.Join(", ", discovered.Select(column => column.Name))}.");
                }
                source = found.Name;
                // The SQL type only fills in a type the caller did not give, and a type the caller
                // did give takes precedence.
                type ??= ModelText.FromSqlType(found.SqlType);
            }
            table.Columns.Add(new ColumnSpec
            {
                Name = column.Name.Trim(),
                SourceColumn = string.Equals(source, column.Name.Trim(), StringComparison.Ordinal) ? null : source,
                DataType = NormaliseType(type ?? "string"),
                FormatString = column.Format,
                Hidden = column.Hidden,
            });
        }
        // The table is matched by name ignoring case and replaced in place, keeping its position
        // in the list. The keep callback runs against the old table before it is overwritten.
        Replace(project.Tables, table, candidate => string.Equals(candidate.Name, table.Name, StringComparison.OrdinalIgnoreCase), existing =>
        {
            // Re-adding a table replaces its load definition; measures and calculated columns a DAX
            // expression added earlier are definitions of their own, and are kept.
            table.Measures = existing.Measures;
            // Old calculated columns are appended only when the new load definition has no column
            // of the same name, so a loaded column takes over a calculated one that shared its
            // name.
            table.Columns.AddRange(existing.Columns.Where(column => column.Expression is not null && table.FindColumn(column.Name) is null));
        });
        return Saved(project, $"Table '{table.Name}' has {table.Columns.Count} columns.", new
        {
            table = table.Name,
            columns = table.Columns.Select(column => new { column.Name, column.DataType }),
        });
    }

    public object CreateColumn(string report, string table, string name, string expression, string dataType, string? format, string? sortBy, bool hidden)
    {
        var project = _workspace.Load(report);
        // RequireTable throws table_not_found with the list of existing tables, so every later
        // step can assume the target exists.
        var target = RequireTable(project, table);
        if (string.IsNullOrWhiteSpace(expression))
        {
            throw new PowerBiException("expression_required", "A calculated column needs a DAX expression.");
        }
        // A null dataType falls back to string. The sort-by column is stored as given and is not
        // checked against the table here.
        var column = new ColumnSpec { Name = name.Trim(), Expression = expression, DataType = NormaliseType(dataType ?? "string"), FormatString = format, SortByColumn = sortBy, Hidden = hidden };
        // A column of the same name (ignoring case) is overwritten in its place, whether it was
        // loaded or calculated. Otherwise the new column is appended.
        Replace(target.Columns, column, candidate => string.Equals(candidate.Name, column.Name, StringComparison.OrdinalIgnoreCase));
        return Saved(project, $"Calculated column {target.Name}[{column.Name}] saved.");
    }

    public object CreateMeasure(string report, string table, string name, string expression, string? format, string? folder, string? description)
    {
        var project = _workspace.Load(report);
        var target = RequireTable(project, table);
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(expression))
        {
            throw new PowerBiException("measure_invalid", "A measure needs a name and a DAX expression.");
        }
        // Measure names are model-wide, so a duplicate stops here with a clear answer rather than when
        // Power BI Desktop opens the report.
        var existing = project.Tables.FirstOrDefault(candidate => candidate.FindMeasure(name.Trim()) is not null && !string.Equals(candidate.Name, target.Name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            throw new PowerBiException("measure_duplicate", $"A measure named '{name.Trim()}' already exists in table '{existing.Name}'. Measure names are unique across the model; update that one or choose another name.");
        }
        // The format keyword may rewrite the expression as well as choose a format string. With
        // "currency", the expression is wrapped in the project's currency conversion.
        var (outputExpression, outputFormat) = ResolveFormat(project, format, expression);
        var measure = new MeasureSpec { Name = name.Trim(), Expression = outputExpression, FormatString = outputFormat, DisplayFolder = folder, Description = description };
        // Replaced by name ignoring case inside the target table. The duplicate check above has
        // already ruled out a clash with any other table.
        Replace(target.Measures, measure, candidate => string.Equals(candidate.Name, measure.Name, StringComparison.OrdinalIgnoreCase));
        return Saved(project, $"Measure {target.Name}[{measure.Name}] saved.", new { expression = $"{target.Name}[{measure.Name}]", outputExpression, outputFormat });
    }

    public object CreateSalesMeasures(string report, string table, string amount, string? cost, string? quantity, string? invoiceKey, string? dateTable)
    {
        var project = _workspace.Load(report);
        var target = RequireTable(project, table);
        // Without an explicit date table, the first table flagged IsDateTable is used.
        // CreatePersianCalendar keeps at most one such flag set.
        var dates = dateTable is null
            ? project.Tables.FirstOrDefault(candidate => candidate.IsDateTable) ?? throw new PowerBiException("date_table_missing", "The period measures need the Persian date table. Create the Persian calendar first.")
            : RequireTable(project, dateTable);
        // The period measures filter on three columns of the calendar. An edited calendar that lost one
        // of them would produce measures that fail at evaluation time, far from the actual cause.
        foreach (var column in new[] { "DayOffset", "PersianMonthOffset", "PersianYearOffset" })
        {
            if (dates.FindColumn(column) is null)
            {
                throw new PowerBiException("date_table_incompatible", $"Table '{dates.Name}' has no {column} column. Use the calendar created by the Persian calendar tool.");
            }
        }
        // Naming.DaxTable gives the table name as it must appear in DAX, and Relative builds every
        // period filter from it.
        var dateTableName = Naming.DaxTable(dates.Name);
        var currency = project.Locale.Currency;
        // Every currency measure shares one format string derived from the project's currency
        // settings, so all sales figures show the same unit and scale.
        var format = CurrencyFormat.FormatString(currency);
        var created = new List<string>();

        // Each measure name is unique in the model, so any earlier measure of the same name is replaced.
        void Measure(string measureName, string expression, string measureFormat, string description)
        {
            foreach (var existing in project.Tables)
            {
                existing.Measures.RemoveAll(measure => string.Equals(measure.Name, measureName, StringComparison.OrdinalIgnoreCase));
            }
            // All generated measures go into the same fixed display folder in the target table.
            target.Measures.Add(new MeasureSpec { Name = measureName, Expression = expression, FormatString = measureFormat, DisplayFolder = "فروش", Description = description });
            created.Add($"{target.Name}[{measureName}]");
        }
        // For example, Relative("X", "DayOffset", -1) with date table T yields "CALCULATE ( [X],
        // ALL ( T ), T[DayOffset] = -1 ) + 0". ALL drops the user's date filters, and "+ 0" turns
        // a blank period into zero.
        string Relative(string measure, string column, int offset) =>
            $"CALCULATE ( [{measure}], ALL ( {dateTableName} ), {dateTableName}[{column}] = {offset} ) + 0";

        // The base measure comes first because every later measure refers to it by name. Aggregate
        // sums a plain Table[Column] reference, and CurrencyFormat.Convert then applies the
        // source-to-display currency conversion.
        Measure("فروش", CurrencyFormat.Convert(currency, Aggregate(project, amount)), format, "Total sales in the display currency.");
        Measure("فروش امروز", Relative("فروش", "DayOffset", 0), format, "Sales today, regardless of date filters.");
        Measure("فروش دیروز", Relative("فروش", "DayOffset", -1), format, "Sales yesterday, regardless of date filters.");
        Measure("فروش ماه جاری", Relative("فروش", "PersianMonthOffset", 0), format, "Sales in the current Persian month.");
        Measure("فروش ماه قبل", Relative("فروش", "PersianMonthOffset", -1), format, "Sales in the previous Persian month.");
        // The growth measure divides by last month's figure. DIVIDE returns blank instead of an
        // error when that figure is zero. The format string has positive, negative and zero
        // sections.
        Measure("رشد ماهانه", "DIVIDE ( [فروش ماه جاری] - [فروش ماه قبل], [فروش ماه قبل] )", "0.0%;-0.0%;0.0%", "Change of this Persian month against the previous one.");
        Measure("فروش سال جاری", Relative("فروش", "PersianYearOffset", 0), format, "Sales in the current Persian year.");
        Measure("فروش سال قبل", Relative("فروش", "PersianYearOffset", -1), format, "Sales in the previous Persian year.");
        // Cost, invoice and quantity measures are optional, so the total created is 8 plus 3 with
        // cost, 2 with an invoice key and 1 with quantity, up to 14.
        if (!string.IsNullOrWhiteSpace(cost))
        {
            Measure("بهای تمام\u200Cشده", CurrencyFormat.Convert(currency, Aggregate(project, cost)), format, "Cost of goods sold in the display currency.");
            Measure("سود ناخالص", "[فروش] - [بهای تمام\u200Cشده]", format, "Gross profit.");
            Measure("حاشیه سود", "DIVIDE ( [سود ناخالص], [فروش] )", "0.0%;-0.0%;0.0%", "Gross profit as a share of sales.");
        }
        if (!string.IsNullOrWhiteSpace(invoiceKey))
        {
            // The invoice key must be a Table[Column] reference to an existing column. Its table
            // may differ from the target table.
            var (keyTable, keyColumn) = RequireColumn(project, invoiceKey);
            Measure("تعداد فاکتور", $"DISTINCTCOUNT ( {Naming.DaxColumn(keyTable.Name, keyColumn.Name)} )", "#,0", "Number of invoices.");
            Measure("میانگین فاکتور", "DIVIDE ( [فروش], [تعداد فاکتور] )", format, "Average invoice value.");
        }
        if (!string.IsNullOrWhiteSpace(quantity))
        {
            // Quantity is aggregated but not passed through the currency conversion, and it keeps
            // up to two decimals.
            Measure("تعداد فروش", Aggregate(project, quantity), "#,0.##", "Units sold.");
        }
        return Saved(project, $"Created {created.Count} sales measures in '{target.Name}'.", new { measures = created });
    }

    public object CreateRelationship(string report, string from, string to, string? crossFilter, bool active)
    {
        var project = _workspace.Load(report);
        // Both ends must be existing Table[Column] references. The names stored below are the
        // model's own spellings, not the caller's casing.
        var (fromTable, fromColumn) = RequireColumn(project, from);
        var (toTable, toColumn) = RequireColumn(project, to);
        var relationship = new RelationshipSpec
        {
            FromTable = fromTable.Name,
            FromColumn = fromColumn.Name,
            ToTable = toTable.Name,
            ToColumn = toColumn.Name,
            CrossFilter = string.Equals(crossFilter, "both", StringComparison.OrdinalIgnoreCase) ? "both" : "single",
            Active = active,
        };
        // A relationship is identified by all four endpoint names, so re-creating one with another
        // cross filter or active flag updates it in place.
        Replace(project.Relationships, relationship, candidate =>
            string.Equals(candidate.FromTable, relationship.FromTable, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.FromColumn, relationship.FromColumn, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.ToTable, relationship.ToTable, StringComparison.OrdinalIgnoreCase)
            && string.Equals(candidate.ToColumn, relationship.ToColumn, StringComparison.OrdinalIgnoreCase));
        // The whole model is validated, but only issues whose code starts with "relationship" stop
        // the call. The exception escapes before Saved, so the rejected relationship is not
        // stored.
        ThrowOnErrors(project, issue => issue.Code.StartsWith("relationship", StringComparison.Ordinal));
        return Saved(project, $"Relationship {fromTable.Name}[{fromColumn.Name}] → {toTable.Name}[{toColumn.Name}] saved.");
    }

    public object CreatePersianCalendar(string report, string? tableName, int? startYear, int? endYear, IReadOnlyList<string> relateTo)
    {
        var project = _workspace.Load(report);
        // The year range is centred on the current Persian year. For example, with current year Y,
        // two years back and one ahead, the calendar spans Y-2 to Y+1.
        var thisYear = JalaliCalendar.PersianYear(DateTime.Today);
        var start = startYear ?? thisYear - _defaults.CalendarYearsBack;
        var end = endYear ?? thisYear + _defaults.CalendarYearsAhead;
        var name = string.IsNullOrWhiteSpace(tableName) ? "تاریخ" : tableName.Trim();

        // JalaliCalendar.Build returns a complete new table. Its name and the week start from the
        // defaults decide the table's layout.
        var calendar = JalaliCalendar.Build(name, start, end, _defaults.WeekStartsOnSaturday);
        // Only one table may claim to be the model's date table.
        foreach (var existing in project.Tables.Where(table => table.IsDateTable && !string.Equals(table.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            existing.IsDateTable = false;
        }

        // A calendar of the same name is replaced, but its measures carry over, because they are
        // definitions of their own and are not part of the generated table.
        Replace(project.Tables, calendar, candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase), existing => calendar.Measures = existing.Measures);
        List<string> relationships = [];
        foreach (var column in relateTo)
        {
            // Each relateTo entry must name an existing Table[Column]. That column becomes the
            // from side, and the calendar's Date column the to side.
            var (table, source) = RequireColumn(project, column);
            var relationship = new RelationshipSpec { FromTable = table.Name, FromColumn = source.Name, ToTable = name, ToColumn = "Date" };
            // The match ignores the to column, so an existing relationship from the same column
            // into the calendar is redirected to Date.
            Replace(project.Relationships, relationship, candidate =>
                string.Equals(candidate.FromTable, relationship.FromTable, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.FromColumn, relationship.FromColumn, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.ToTable, name, StringComparison.OrdinalIgnoreCase));
            relationships.Add($"{table.Name}[{source.Name}]");
        }
        // Only relationship errors are checked, after all relationships are in place. The locale
        // change on the next line is skipped when this throws.
        ThrowOnErrors(project, issue => issue.Code.StartsWith("relationship", StringComparison.Ordinal));
        project.Locale.Calendar = "jalali";
        return Saved(project, $"Persian calendar '{name}' covers {start} to {end}.", new
        {
            table = name,
            dateColumn = $"{name}[Date]",
            visibleColumns = calendar.Columns.Where(column => !column.Hidden).Select(column => $"{name}[{column.Name}]"),
            relationships,
            note = $"Use {name}[PersianYearMonth] or {name}[PersianDate] on chart axes, and bind date filters to {name}[Date].",
        });
    }

    public object CreatePage(string report, string title, int? width, int? height, bool hidden)
    {
        var project = _workspace.Load(report);
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new PowerBiException("page_title_required", "Give the page a title.");
        }
        // A page with this title is reused rather than duplicated, so the call doubles as an
        // update of size and visibility.
        var existing = project.FindPage(title);
        var page = existing ?? AddPage(project, title.Trim());
        page.DisplayName = title.Trim();
        // Sizes are kept within fixed bounds. For example, a width of 5000 becomes 4000 and 100
        // becomes 320, and a missing value keeps the page's current size.
        page.Width = Math.Clamp(width ?? page.Width, 320, 4000);
        page.Height = Math.Clamp(height ?? page.Height, 240, 4000);
        // Hidden is always overwritten, so updating a hidden page without passing true makes it
        // visible again.
        page.Hidden = hidden;
        return Saved(project, $"Page '{page.DisplayName}' is {page.Width}×{page.Height}.", new { page = page.DisplayName });
    }

    public object AddVisual(
        string report,
        string? page,
        string type,
        string? title,
        IReadOnlyDictionary<string, IReadOnlyList<FieldInput>> fields,
        GridSlot? grid,
        (double X, double Y, double Width, double Height)? position,
        string? text,
        int? topN,
        string? sort,
        IReadOnlyDictionary<string, string> options)
    {
        var project = _workspace.Load(report);
        // With no page named, the single existing page is used. When there is none, one titled
        // after the report is created in memory first.
        var target = ResolvePage(project, page);
        // The visual type comes from VisualCatalog, and its catalog name is stored, not the
        // caller's text.
        var visualType = VisualCatalog.Find(type);
        var visual = new VisualSpec
        {
            Type = visualType.Name,
            Title = string.IsNullOrWhiteSpace(title) ? null : title.Trim(),
            Text = text,
            TopN = Math.Max(0, topN ?? 0),
            Sort = NormaliseSort(sort),
        };
        // The page's current visual count is part of the identifier, so two visuals of the same
        // type and title on one page still get different names. After a removal the count can
        // repeat a survivor's, so it counts on until the identifier is free.
        var index = target.Visuals.Count;
        do
        {
            visual.Name = Naming.StableId("visual", target.Name, visual.Type, visual.Title ?? string.Empty, (index++).ToString(CultureInfo.InvariantCulture));
        }
        while (target.Visuals.Any(existing => existing.Name == visual.Name));
        // Options and fields are applied before placement, and the free-slot search in Place runs
        // before the visual is added to the page, so it never collides with itself.
        ApplyOptions(visual, options);
        // replace: true clears every binding first, so a new visual has only the ports listed in
        // fields.
        ApplyFields(project, visual, visualType, fields, replace: true);
        Place(project, target, visual, grid, position);
        target.Visuals.Add(visual);
        return Saved(project, $"Added {visual.Type} '{visual.Title ?? visual.Name}' to page '{target.DisplayName}'.", new { visual = visual.Name, page = target.DisplayName, x = visual.X, y = visual.Y, width = visual.Width, height = visual.Height });
    }

    public object UpdateVisual(
        string report,
        string? page,
        string visual,
        string? title,
        IReadOnlyDictionary<string, IReadOnlyList<FieldInput>> fields,
        GridSlot? grid,
        (double X, double Y, double Width, double Height)? position,
        string? text,
        int? topN,
        string? sort,
        IReadOnlyDictionary<string, string> options)
    {
        var project = _workspace.Load(report);
        // The visual is found by title or identifier, on one page or across all pages when page is
        // null. A title used on several pages must be disambiguated.
        var (targetPage, target) = ResolveVisual(project, page, visual);
        var visualType = VisualCatalog.Find(target.Type);
        if (title is not null)
        {
            // A title that is blank after trimming clears the title. A null title leaves it
            // unchanged, as do null text, topN and sort.
            target.Title = title.Trim().Length == 0 ? null : title.Trim();
        }
        if (text is not null)
        {
            target.Text = text;
        }
        if (topN is not null)
        {
            target.TopN = Math.Max(0, topN.Value);
        }
        if (sort is not null)
        {
            target.Sort = NormaliseSort(sort);
        }
        ApplyOptions(target, options);
        // replace: false changes only the ports named in fields. A port given an empty list ends
        // up with no bindings, and unnamed ports keep theirs.
        ApplyFields(project, target, visualType, fields, replace: false);
        if (grid is not null || position is not null)
        {
            // The visual is taken off the page while it is placed, so automatic placement does not
            // count its old area as occupied. Re-adding it moves it to the end of the page's
            // visual list.
            targetPage.Visuals.Remove(target);
            Place(project, targetPage, target, grid, position);
            targetPage.Visuals.Add(target);
        }
        return Saved(project, $"Updated '{target.Title ?? target.Name}' on page '{targetPage.DisplayName}'.");
    }

    public object ApplyTheme(string report, string theme)
    {
        var project = _workspace.Load(report);
        // ThemeCatalog.Find maps the argument to a catalog theme, and only its id is stored.
        project.Theme = ThemeCatalog.Find(theme).Id;
        return Saved(project, $"Theme set to {project.Theme}.");
    }

    public object ApplyPersianDesign(string report, string? fontFamily, string? currencySource, string? currencyDisplay, bool? showCurrencyUnit, string? currencyScale, bool? rightToLeft)
    {
        var project = _workspace.Load(report);
        var locale = project.Locale;
        var wasRightToLeft = locale.RightToLeft;
        // Culture and calendar are always set to the Persian values. Right-to-left defaults to
        // true when the argument is null.
        locale.Culture = "fa-IR";
        locale.Calendar = "jalali";
        locale.RightToLeft = rightToLeft ?? true;
        locale.FontFamily = string.IsNullOrWhiteSpace(fontFamily) ? locale.FontFamily : fontFamily.Trim();
        // Each currency field keeps its current value when its argument is null. The current value
        // is still normalised, so an unrecognised stored unit or scale makes the call fail.
        locale.Currency.Source = NormaliseCurrency(currencySource ?? locale.Currency.Source);
        locale.Currency.Display = NormaliseCurrency(currencyDisplay ?? locale.Currency.Display);
        locale.Currency.ShowUnit = showCurrencyUnit ?? locale.Currency.ShowUnit;
        locale.Currency.Scale = NormaliseScale(currencyScale ?? locale.Currency.Scale);

        // Turning from left-to-right into right-to-left must mirror the geometry too, or the visuals
        // that were laid out for the old flow would overlap. Turning the other way mirrors back.
        if (wasRightToLeft != locale.RightToLeft)
        {
            foreach (var page in project.Pages)
            {
                foreach (var visual in page.Visuals)
                {
                    // Mirroring reflects each visual's left edge across the page. For example, on
                    // a 1280-wide page, a visual at X 40 with width 400 moves to 1280 - 40 - 400 =
                    // 840. Y and size stay the same.
                    visual.X = Math.Round(page.Width - visual.X - visual.Width, 2);
                }
            }
        }
        // The design itself is applied either way. A missing date table only adds a note to the
        // message.
        var calendarNote = project.Tables.Any(table => table.IsDateTable) ? string.Empty : " The model has no Persian calendar yet; create one to get Solar Hijri dates.";
        return Saved(project, $"Persian design applied: {(locale.RightToLeft ? "right-to-left" : "left-to-right")}, font {locale.FontFamily}, currency {locale.Currency.Source} → {locale.Currency.Display}.{calendarNote}", new
        {
            culture = locale.Culture,
            rightToLeft = locale.RightToLeft,
            fontFamily = locale.FontFamily,
            currencyFormat = CurrencyFormat.FormatString(locale.Currency),
            fontNote = $"The font '{locale.FontFamily}' must be installed on every machine that views the report, including the Report Server. Persian digits come from the font: choose a face with Persian numerals to show them.",
        });
    }

    public object ApplyTemplate(string report, string templateId, IReadOnlyDictionary<string, string> roles, bool replacePages)
    {
        var project = _workspace.Load(report);
        // The template comes from the workspace's template store, which holds the built-in and
        // custom templates described by DescribeDesignSystem.
        var template = _workspace.Templates.Find(templateId);

        // Resolve every role the template declares against the supplied fields. A template without its
        // required roles is refused rather than laid out with holes.
        var resolved = new Dictionary<string, FieldBinding>(StringComparer.OrdinalIgnoreCase);
        // Each supplied role is checked against the template before any page is touched, so an
        // unknown or mismatched role fails the call with the project unchanged.
        foreach (var (roleName, reference) in roles)
        {
            var role = template.Roles.FirstOrDefault(candidate => string.Equals(candidate.Name, roleName, StringComparison.OrdinalIgnoreCase))
                ?? throw new PowerBiException("template_role_unknown", $"Template '{template.Id}' has no role '{roleName}'. Its roles are: {string.Join(", ", template.Roles.Select(candidate => candidate.Name))}.");
            // Resolve reads the reference as Table[Field] and prefers a measure of that table,
            // then a column, then a measure of that name in any table.
            var binding = Resolve(project, new FieldInput(reference));
            if (role.Kind == "measure" && !binding.IsMeasure)
            {
                // A bare numeric column can stand in for a measure; it is aggregated when it is bound
                // to a visual.
                var column = project.FindTable(binding.Table).FindColumn(binding.Field)!;
                if (!ColumnTypes.IsNumeric(column.DataType))
                {
                    throw new PowerBiException("template_role_mismatch", $"Role '{role.Name}' needs a measure or a numeric column, but {binding.Display} is {column.DataType}.");
                }
            }
            if (role.Kind == "column" && binding.IsMeasure)
            {
                throw new PowerBiException("template_role_mismatch", $"Role '{role.Name}' needs a column to group by, but {binding.Display} is a measure.");
            }
            // Role names are keyed ignoring case, matching the case-insensitive role lookups in
            // the bind loop below.
            resolved[role.Name] = binding;
        }
        // Required roles are checked only after all supplied ones resolve, so the error lists
        // every missing role at once.
        var missing = template.Roles.Where(role => role.Required && !resolved.ContainsKey(role.Name)).Select(role => role.Name).ToArray();
        if (missing.Length > 0)
        {
            throw new PowerBiException("template_role_required", $"Template '{template.Id}' requires these roles: {string.Join(", ", missing)}.");
        }

        if (replacePages)
        {
            // With replacePages, every existing page goes. Without it, only pages whose titles the
            // template uses are rebuilt, and other pages stay as they are.
            project.Pages.Clear();
        }
        List<string> created = [];
        List<string> skipped = [];
        foreach (var templatePage in template.Pages)
        {
            var page = project.FindPage(templatePage.Title) ?? AddPage(project, templatePage.Title);
            // A reused page loses all its visuals, so reapplying a template replaces what it
            // placed earlier, and anything else on that page too.
            page.Visuals.Clear();
            foreach (var component in templatePage.Components)
            {
                var visualType = VisualCatalog.Find(component.Type);
                var visual = new VisualSpec
                {
                    Type = visualType.Name,
                    Title = component.Title,
                    Text = component.Text?.Replace("{title}", project.Title, StringComparison.Ordinal),
                    TopN = component.TopN,
                    Sort = NormaliseSort(component.Sort),
                };
                // The identifier uses the number of visuals placed so far on this page. Skipped
                // components add none, so the placed visuals are numbered without gaps.
                visual.Name = Naming.StableId("visual", page.Name, template.Id, page.Visuals.Count.ToString(CultureInfo.InvariantCulture));
                ApplyOptions(visual, component.Options);
                var bound = true;
                foreach (var (portName, roleNames) in component.Bind)
                {
                    // Each port of a component lists template roles, and the roles that were
                    // supplied are bound with the default aggregation for that port.
                    var role = VisualCatalog.FindRole(visualType, portName);
                    var bindings = new List<FieldBinding>();
                    foreach (var roleName in roleNames)
                    {
                        if (resolved.TryGetValue(roleName, out var binding))
                        {
                            bindings.Add(WithDefaultAggregation(project, binding, role));
                        }
                    }
                    // A port with none of its roles supplied, or outside a table only some of them,
                    // makes the visual unusable, so it is left out rather than emitted empty.
                    if (bindings.Count == 0 || (bindings.Count < roleNames.Length && visualType.Name != "table"))
                    {
                        bound = false;
                        break;
                    }
                    visual.Bindings[role.Name] = bindings;
                }
                if (!bound)
                {
                    skipped.Add(component.Title ?? component.Type);
                    continue;
                }
                // The grid is checked only for components that bound. A bound component with a
                // malformed grid fails the whole call before Saved.
                if (component.Grid.Length != 4)
                {
                    throw new PowerBiException("template_invalid", $"Component '{component.Title ?? component.Type}' of template '{template.Id}' needs a grid of four numbers: column, row, columnSpan, rowSpan.");
                }
                // Template components are always placed by their grid slot, never by pixel
                // position, so LayoutEngine can mirror them for right-to-left reports.
                Place(project, page, visual, new GridSlot(component.Grid[0], component.Grid[1], component.Grid[2], component.Grid[3]), null);
                page.Visuals.Add(visual);
            }
            // A page is listed as created even when every component on it was skipped.
            created.Add(page.DisplayName);
        }
        return Saved(project, $"Applied template '{template.Id}': {created.Count} page(s).", new
        {
            pages = created,
            skipped,
            note = skipped.Count == 0 ? null : "These visuals were left out because the roles they show were not supplied. Supply the roles and apply the template again to add them.",
        });
    }

    public object RemoveItem(string report, string kind, string name, string? page, string? table)
    {
        var project = _workspace.Load(report);
        int removed;
        // kind is matched ignoring case. Each branch counts what it removed so the check after the
        // switch can report a miss.
        switch (kind.ToLowerInvariant())
        {
            case "page":
            {
                // The page is resolved by display name. An unknown name throws page_not_found
                // listing the existing pages.
                var target = ResolvePage(project, name);
                removed = project.Pages.Remove(target) ? 1 : 0;
                break;
            }
            case "visual":
            {
                var (targetPage, targetVisual) = ResolveVisual(project, page, name);
                removed = targetPage.Visuals.Remove(targetVisual) ? 1 : 0;
                break;
            }
            case "measure":
            {
                removed = 0;
                // Without a table, a measure of this name is removed from every table, which can
                // remove more than one.
                foreach (var existing in project.Tables.Where(candidate => table is null || string.Equals(candidate.Name, table, StringComparison.OrdinalIgnoreCase)))
                {
                    removed += existing.Measures.RemoveAll(measure => string.Equals(measure.Name, name, StringComparison.OrdinalIgnoreCase));
                }
                break;
            }
            case "column":
            {
                // Columns need their table named, because column names repeat across tables.
                var target = RequireTable(project, table ?? throw new PowerBiException("table_required", "Name the table the column belongs to."));
                removed = target.Columns.RemoveAll(column => string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase));
                break;
            }
            case "table":
            {
                // removed counts tables only. Relationships removed alongside do not make an
                // unknown table name succeed.
                removed = project.Tables.RemoveAll(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
                // A relationship to or from a removed table can only lead to an invalid project.
                project.Relationships.RemoveAll(relationship => string.Equals(relationship.FromTable, name, StringComparison.OrdinalIgnoreCase) || string.Equals(relationship.ToTable, name, StringComparison.OrdinalIgnoreCase));
                break;
            }
            case "relationship":
            {
                // A relationship is named by its from side, Table[Column]. Every relationship
                // leaving that column is removed, whatever its target.
                var (relationshipTable, relationshipColumn) = Naming.ParseFieldReference(name);
                removed = project.Relationships.RemoveAll(relationship => string.Equals(relationship.FromTable, relationshipTable, StringComparison.OrdinalIgnoreCase) && string.Equals(relationship.FromColumn, relationshipColumn, StringComparison.OrdinalIgnoreCase));
                break;
            }
            default:
                throw new PowerBiException("kind_invalid", "kind must be one of: page, visual, measure, column, table, relationship.");
        }
        // A miss throws before Saved, so a failed removal writes nothing.
        if (removed == 0)
        {
            throw new PowerBiException("item_not_found", $"No {kind} named '{name}' was found.");
        }
        return Saved(project, $"Removed {kind} '{name}'.");
    }

    public object ListProjects()
    {
        // Only lists; no project is loaded or saved.
        return new { root = _workspace.Root, projects = _workspace.List() };
    }

    public object GetProject(string report)
    {
        // Read-only view of the whole project; nothing is saved.
        var project = _workspace.Load(report);
        return new
        {
            summary = _workspace.Summarise(project),
            description = project.Description,
            theme = project.Theme,
            locale = project.Locale,
            dataSource = project.DataSource,
            tables = project.Tables.Select(table => new
            {
                table.Name,
                table.Kind,
                source = table.Kind == "sql" ? table.SourceSchema + "." + table.SourceTable : null,
                table.IsDateTable,
                table.Hidden,
                columns = table.Columns.Select(column => new { column.Name, column.DataType, column.Hidden, calculated = column.Expression is not null }),
                measures = table.Measures.Select(measure => new { measure.Name, measure.Expression, measure.FormatString }),
            }),
            relationships = project.Relationships.Select(relationship => new { from = relationship.FromTable + "[" + relationship.FromColumn + "]", to = relationship.ToTable + "[" + relationship.ToColumn + "]", relationship.CrossFilter, relationship.Active }),
            pages = project.Pages.Select(page => new
            {
                page.DisplayName,
                page.Width,
                page.Height,
                visuals = page.Visuals.Select(visual => new { visual.Name, visual.Type, visual.Title, visual.X, visual.Y, visual.Width, visual.Height, fields = visual.Bindings.ToDictionary(pair => pair.Key, pair => pair.Value.Select(field => field.Aggregation is null ? field.Display : field.Aggregation + "(" + field.Display + ")")) }),
            }),
        };
    }

    /// <summary>Templates, themes, visuals and roles the agent can use.</summary>
    public object DescribeDesignSystem()
    {
        // A read-only catalog listing templates, themes, visual types with their ports, the grid
        // size and the format keywords that ResolveFormat accepts.
        return new
        {
            templates = _workspace.Templates.List().Select(template => new
            {
                template.Id,
                template.Category,
                template.Title,
                template.Description,
                template.BuiltIn,
                roles = template.Roles.Select(role => new { role.Name, role.Kind, role.Required, role.Description }),
                pages = template.Pages.Select(page => new { page.Title, visuals = page.Components.Count }),
            }),
            customTemplates = _workspace.Templates.CustomDirectory,
            themes = ThemeCatalog.All.Select(theme => new { theme.Id, theme.DisplayName, theme.Description }),
            visuals = VisualCatalog.All.Select(type => new { type.Name, type.Description, roles = type.Roles.Select(role => new { role.Name, role.Description }) }),
            grid = new { columns = LayoutEngine.Columns, rows = LayoutEngine.Rows, note = "Column 0 is the reading edge: the right side of a right-to-left report. Omit the grid to place a visual in the next free space." },
            formats = new[] { "currency", "currencyDisplay", "number", "decimal", "percent" },
        };
    }

    public object Validate(string report)
    {
        var project = _workspace.Load(report);
        // Warnings never make a project invalid. Only issues with severity "error" do.
        var issues = ProjectValidator.Validate(project);
        return new
        {
            project = project.Name,
            valid = issues.All(issue => issue.Severity != "error"),
            errors = issues.Count(issue => issue.Severity == "error"),
            warnings = issues.Count(issue => issue.Severity == "warning"),
            issues,
            note = "Structural validation: names, types, bindings, layout and DAX references. DAX is not evaluated; Power BI Desktop does that when the report is opened.",
        };
    }

    public object Build(string report)
    {
        var project = _workspace.Load(report);
        // Build runs the full validation and refuses on any error. The message carries the first
        // eight errors, joined by " | ".
        var issues = ProjectValidator.Validate(project);
        if (issues.Any(issue => issue.Severity == "error"))
        {
            throw new PowerBiException("report_invalid", "The report has errors and was not built: " + string.Join(" | ", issues.Where(issue => issue.Severity == "error").Take(8).Select(issue => issue.Target + ": " + issue.Message)));
        }
        // Rerender regenerates the output files from the stored project. Warnings are passed back,
        // but do not stop the build.
        var rendered = _workspace.Rerender(project);
        var summary = _workspace.Summarise(project);
        return new
        {
            project = project.Name,
            directory = summary.Directory,
            pbit = rendered.TemplateFile,
            pbip = rendered.ProjectFile,
            pbix = summary.PbixFile,
            pbixIsCurrent = summary.PbixIsCurrent,
            warnings = issues.Where(issue => issue.Severity == "warning"),
            next = "Open the .pbit in Power BI Desktop for Report Server (or the .pbip in Power BI Desktop), let it load the data, and save it as a .pbix in this same folder. The report can then be published.",
        };
    }

    /// <summary>Expose the Jalali Date Picker visual as a .pbiviz file that can be imported elsewhere.</summary>
    public object ExportDatePicker()
    {
        // CreateDirectory does nothing when the folder exists, and WriteAllBytes replaces any
        // earlier package at the same path.
        Directory.CreateDirectory(_workspace.VisualsDirectory);
        var path = Path.Combine(_workspace.VisualsDirectory, "EltarelJalaliDatePicker.pbiviz");
        File.WriteAllBytes(path, JalaliDatePickerVisual.BuildPackage());
        return new
        {
            pbiviz = path,
            visual = JalaliDatePickerVisual.DisplayName,
            visualVersion = JalaliDatePickerVisual.Version,
            apiVersion = JalaliDatePickerVisual.ApiVersion,
            modes = new[] { "range", "single", "input" },
            note = "Reports created through these tools embed the visual automatically. This file is for importing it by hand into another report: Visualizations pane → … → Import a visual from a file.",
        };
    }

    // ------------------------------------------------------------------ plumbing

    private object Saved(PowerBiProject project, string message, object? details = null)
    {
        // Every changing operation ends here, so the workspace saves and renders the project in
        // one step, and the caller gets the template and project file paths.
        var rendered = _workspace.Save(project);
        return new { ok = true, message, project = project.Name, details, files = new { rendered.TemplateFile, rendered.ProjectFile } };
    }

    private static void ThrowOnErrors(PowerBiProject project, Func<ValidationIssue, bool> relevant)
    {
        // Only the first error that matches the filter is raised, with the validator's own code
        // and a message prefixed by its target.
        var problem = ProjectValidator.Validate(project).FirstOrDefault(issue => issue.Severity == "error" && relevant(issue));
        if (problem is not null)
        {
            throw new PowerBiException(problem.Code, problem.Target + ": " + problem.Message);
        }
    }

    private static PageSpec AddPage(PowerBiProject project, string title)
    {
        // The page identifier is derived from the project name and the title, separately from the
        // display name, which CreatePage may change later.
        var page = new PageSpec { DisplayName = title, Name = Naming.StableId("page", project.Name, title) };
        project.Pages.Add(page);
        return page;
    }

    private static PageSpec ResolvePage(PowerBiProject project, string? page)
    {
        // With no page named: zero pages creates one titled after the report, one page is
        // returned, and more than one throws page_required listing them.
        if (string.IsNullOrWhiteSpace(page))
        {
            return project.Pages.Count switch
            {
                0 => AddPage(project, project.Title),
                1 => project.Pages[0],
                _ => throw new PowerBiException("page_required", "The report has several pages; name the one to use: " + string.Join(", ", project.Pages.Select(candidate => candidate.DisplayName)) + "."),
            };
        }
        // Page lookup trims the name, and a miss lists every page's display name.
        return project.FindPage(page.Trim()) ?? throw new PowerBiException("page_not_found", $"There is no page '{page}'. Pages: {string.Join(", ", project.Pages.Select(candidate => candidate.DisplayName))}.");
    }

    private static (PageSpec Page, VisualSpec Visual) ResolveVisual(PowerBiProject project, string? page, string visual)
    {
        // Without a page, every page is searched, so a title used on two pages is reported as
        // ambiguous rather than picking either.
        var pages = string.IsNullOrWhiteSpace(page) ? project.Pages : [ResolvePage(project, page)];
        var matches = pages.Select(candidate => (Page: candidate, Visual: candidate.FindVisual(visual.Trim()))).Where(match => match.Visual is not null).Select(match => (match.Page, match.Visual!)).ToArray();
        return matches.Length switch
        {
            0 => throw new PowerBiException("visual_not_found", $"There is no visual '{visual}'. Use its title or the identifier returned when it was added."),
            1 => matches[0],
            _ => throw new PowerBiException("visual_ambiguous", $"More than one visual is titled '{visual}'. Name the page as well, or use the visual's identifier."),
        };
    }

    private static TableSpec RequireTable(PowerBiProject project, string table)
    {
        // A null table name is looked up as empty text, so it reaches the table_not_found error
        // rather than a null reference.
        return project.FindTable(table?.Trim() ?? string.Empty) ?? throw new PowerBiException("table_not_found", $"There is no table '{table}'. Tables: {string.Join(", ", project.Tables.Select(candidate => candidate.Name))}.");
    }

    private static (TableSpec Table, ColumnSpec Column) RequireColumn(PowerBiProject project, string reference)
    {
        // The reference is split by Naming.ParseFieldReference into table and column, and each
        // part must exist, with the error listing the alternatives.
        var (tableName, columnName) = Naming.ParseFieldReference(reference);
        var table = RequireTable(project, tableName);
        var column = table.FindColumn(columnName) ?? throw new PowerBiException("column_not_found", $"{table.Name} has no column '{columnName}'. Its columns are: {string.Join(", ", table.Columns.Select(candidate => candidate.Name))}.");
        return (table, column);
    }

    /// <summary>Sum a plain column reference; any other expression is left as it is.</summary>
    private static string Aggregate(PowerBiProject project, string columnOrExpression)
    {
        var text = columnOrExpression.Trim();
        // Only a single plain Table[Column] reference is wrapped. For example, Sales[Amount]
        // becomes SUM over that column, while SUM(Sales[Amount]) (contains "(") and Sales[A] -
        // Sales[B] (two "[") pass through unchanged.
        if (!text.EndsWith(']') || text.Contains('(', StringComparison.Ordinal) || text.Count(character => character == '[') != 1)
        {
            return text;
        }
        // The reference must name an existing column, which also gives the model's spelling for
        // the DAX text.
        var (table, column) = RequireColumn(project, text);
        return $"SUM ( {Naming.DaxColumn(table.Name, column.Name)} )";
    }

    private static FieldBinding Resolve(PowerBiProject project, FieldInput input)
    {
        var (tableName, fieldName) = Naming.ParseFieldReference(input.Reference);
        var table = RequireTable(project, tableName);
        // A measure in the named table wins over a column of the same name, and an aggregation
        // passed with it is ignored.
        var measure = table.FindMeasure(fieldName);
        if (measure is not null)
        {
            return new FieldBinding { Table = table.Name, Field = measure.Name, IsMeasure = true };
        }
        var column = table.FindColumn(fieldName);
        if (column is not null)
        {
            string? aggregation = null;
            if (!string.IsNullOrWhiteSpace(input.Aggregation))
            {
                // The aggregation is matched ignoring case and stored in the canonical spelling
                // from ReportParts.AggregationNames.
                var normalised = ReportParts.AggregationNames.FirstOrDefault(name => string.Equals(name, input.Aggregation, StringComparison.OrdinalIgnoreCase));
                if (normalised is null)
                {
                    throw new PowerBiException("aggregation_invalid", $"Aggregation '{input.Aggregation}' is not one of: {string.Join(", ", ReportParts.AggregationNames)}.");
                }
                aggregation = normalised;
            }
            return new FieldBinding { Table = table.Name, Field = column.Name, Aggregation = aggregation };
        }
        // A measure is found in any table of the model, as DAX allows.
        var anywhere = project.Tables.FirstOrDefault(candidate => candidate.FindMeasure(fieldName) is not null);
        if (anywhere is not null)
        {
            return new FieldBinding { Table = anywhere.Name, Field = anywhere.FindMeasure(fieldName)!.Name, IsMeasure = true };
        }
        throw new PowerBiException("field_not_found", $"{table.Name} has no column or measure '{fieldName}'. Columns: {string.Join(", ", table.Columns.Select(candidate => candidate.Name))}. Measures: {string.Join(", ", table.Measures.Select(candidate => candidate.Name))}.");
    }

    private static FieldBinding WithDefaultAggregation(PowerBiProject project, FieldBinding binding, VisualRole role)
    {
        // Measures, fields with an explicit aggregation, and ports that do not aggregate keep
        // their binding as it is. A copy is returned, so template bindings reused across visuals
        // are not shared objects.
        if (binding.IsMeasure || binding.Aggregation is not null || !role.Aggregates)
        {
            return new FieldBinding { Table = binding.Table, Field = binding.Field, IsMeasure = binding.IsMeasure, Aggregation = binding.Aggregation };
        }
        var column = project.FindTable(binding.Table).FindColumn(binding.Field)!;
        // An unaggregated column on an aggregating port gets sum when numeric and count otherwise.
        // For example, an amount column becomes sum, and a customer name becomes count.
        return new FieldBinding { Table = binding.Table, Field = binding.Field, Aggregation = ColumnTypes.IsNumeric(column.DataType) ? "sum" : "count" };
    }

    /// <summary>Apply the named port bindings to a visual, or replace every port when asked.</summary>
    private static void ApplyFields(PowerBiProject project, VisualSpec visual, VisualType type, IReadOnlyDictionary<string, IReadOnlyList<FieldInput>> fields, bool replace)
    {
        if (replace)
        {
            // Clearing first makes AddVisual's fields the complete set. Without it, the named
            // ports merge into the existing bindings.
            visual.Bindings.Clear();
        }
        foreach (var (portName, inputs) in fields)
        {
            // VisualCatalog.FindRole maps the port name to the type's role, and the binding is
            // stored under the role's own name.
            var role = VisualCatalog.FindRole(type, portName);
            visual.Bindings[role.Name] = inputs.Select(input => WithDefaultAggregation(project, Resolve(project, input), role)).ToList();
        }
    }

    /// <summary>
    /// The only option keys a visual accepts. Their values are stored as given and not checked
    /// here.
    /// </summary>
    private static readonly string[] OptionNames = ["mode", "style", "fontSize"];

    private static void ApplyOptions(VisualSpec visual, IReadOnlyDictionary<string, string> options)
    {
        foreach (var (key, value) in options)
        {
            // Keys are matched ignoring case and stored in the spelling above, so "FontSize" and
            // "fontsize" write the same entry.
            var normalised = OptionNames.FirstOrDefault(candidate => string.Equals(candidate, key, StringComparison.OrdinalIgnoreCase));
            if (normalised is null)
            {
                throw new PowerBiException("option_unknown", $"Option '{key}' is not recognised. Options are: {string.Join(", ", OptionNames)}.");
            }
            visual.Options[normalised] = value;
        }
    }

    private static void Place(PowerBiProject project, PageSpec page, VisualSpec visual, GridSlot? grid, (double X, double Y, double Width, double Height)? position)
    {
        // An explicit point on the page always wins over the grid.
        if (position is { } point)
        {
            visual.X = point.X;
            visual.Y = point.Y;
            visual.Width = point.Width;
            visual.Height = point.Height;
            return;
        }
        // An explicit grid slot is used as given. Otherwise the visual type's default size is
        // placed in the first free slot.
        var slot = grid ?? PlaceOnGrid(project, page, visual);
        (visual.X, visual.Y, visual.Width, visual.Height) = LayoutEngine.ToPixels(page, slot, project.Locale.RightToLeft);
    }

    /// <summary>No grid given: use the type's natural size in the next free slot.</summary>
    private static GridSlot PlaceOnGrid(PowerBiProject project, PageSpec page, VisualSpec visual)
    {
        // The default size in grid columns and rows depends on the visual. FindFreeSlot returns
        // null when no area of that size is free.
        var (columns, rows) = LayoutEngine.DefaultSize(visual);
        return LayoutEngine.FindFreeSlot(page, columns, rows, project.Locale.RightToLeft) ?? throw new PowerBiException("page_full", $"Page '{page.DisplayName}' has no free space for a {columns}×{rows} visual. Give a grid position, resize something, or add a page.");
    }

    /// <summary>
    /// Resolve a display format the authoring tools understand into a concrete DAX expression and format
    /// string. "currency" wraps the expression in the project's conversion and the display format.
    /// </summary>
    private static (string Expression, string? OutputFormat) ResolveFormat(PowerBiProject project, string? format, string expression)
    {
        var currency = project.Locale.Currency;
        // Keywords are matched exactly after trimming, with case mattering. Any other text is used
        // as a literal format string with the expression unchanged, so "0.00%" passes straight
        // through.
        return format?.Trim() switch
        {
            null or "" => (expression, null),
            "currency" => (CurrencyFormat.Convert(currency, expression), CurrencyFormat.FormatString(currency)),
            "currencyDisplay" => (expression, CurrencyFormat.FormatString(currency)),
            "number" or "integer" => (expression, "#,0"),
            "decimal" => (expression, "#,0.00"),
            "percent" => (expression, "0.0%;-0.0%;0.0%"),
            _ => (expression, format),
        };
    }

    private static void Replace<T>(List<T> list, T item, Predicate<T> match, Action<T>? keep = null)
    {
        // Only the first match is replaced. A new item is appended at the end, and a replaced item
        // keeps its position.
        var index = list.FindIndex(match);
        if (index < 0)
        {
            list.Add(item);
        }
        else
        {
            // Let the caller carry over what the incoming item does not supply itself, such as a
            // table's measures.
            keep?.Invoke(list[index]);
            list[index] = item;
        }
    }

    private static LocaleSpec Clone(LocaleSpec locale)
    {
        // Currency is copied into a new CurrencySpec too, so the project and the defaults never
        // share a currency object.
        return new LocaleSpec
        {
            Culture = locale.Culture,
            RightToLeft = locale.RightToLeft,
            Calendar = locale.Calendar,
            FontFamily = locale.FontFamily,
            Currency = new CurrencySpec { Source = locale.Currency.Source, Display = locale.Currency.Display, ShowUnit = locale.Currency.ShowUnit, Scale = locale.Currency.Scale },
        };
    }

    private static string NormaliseMode(string? mode)
    {
        // Only "directQuery" (any casing) keeps that mode. Null or any other text becomes import.
        return string.Equals(mode, "directQuery", StringComparison.OrdinalIgnoreCase) ? "directQuery" : "import";
    }

    private static string NormaliseType(string type)
    {
        // The result is the spelling from ColumnTypes.All, not the caller's casing, so later type
        // checks can compare exactly.
        return ColumnTypes.All.FirstOrDefault(candidate => string.Equals(candidate, type, StringComparison.OrdinalIgnoreCase)) ?? throw new PowerBiException("column_type_invalid", $"Column type '{type}' is not one of: {string.Join(", ", ColumnTypes.All)}.");
    }

    private static string? NormaliseSort(string? sort)
    {
        // Null, blank and "default" clear the sort. Short forms asc and desc are accepted, and
        // anything else is refused.
        return sort?.Trim().ToLowerInvariant() switch
        {
            null or "" or "default" => null,
            "ascending" or "asc" => "ascending",
            "descending" or "desc" => "descending",
            _ => throw new PowerBiException("sort_invalid", "sort must be ascending, descending, or default."),
        };
    }

    private static string NormaliseCurrency(string unit)
    {
        // Accepts the English unit names or the Persian spellings beside them, and stores the
        // English form. Any other unit throws currency_invalid.
        return unit.Trim().ToLowerInvariant() switch
        {
            "rial" or "ریال" => "rial",
            "toman" or "تومان" => "toman",
            _ => throw new PowerBiException("currency_invalid", "Currency unit must be rial or toman."),
        };
    }

    private static string NormaliseScale(string scale)
    {
        // A blank scale means none. The other three scales are accepted in any casing.
        return scale.Trim().ToLowerInvariant() switch
        {
            "" or "none" => "none",
            "thousand" => "thousand",
            "million" => "million",
            "billion" => "billion",
            _ => throw new PowerBiException("currency_scale_invalid", "Currency scale must be none, thousand, million, or billion."),
        };
    }
}
