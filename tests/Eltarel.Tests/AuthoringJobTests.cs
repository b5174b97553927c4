/*
 * Tests drive the Power BI authoring service through a disposable `Workspace`, one job per test,
 * calling it as the agent would. Each result is parsed with `Workspace.Json`. Most checks then
 * reread the saved project file or the written model and report files, so they test what was
 * persisted and not only what the call returned. Failures are checked by the `Code` of the
 * `PowerBiException` thrown. Many jobs start from the sales fixture that `WithSalesAsync` builds.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Eltarel.PowerBi;
using Eltarel.PowerBi.Model;
using Eltarel.PowerBi.Report;

namespace Eltarel.Tests;

/// <summary>One test a job of Eltarel.PowerBi, called as the agent calls the service.</summary>
public sealed class AuthoringJobTests
{
    /// <summary>
    /// Shorthand for the token passed to every async service call in these tests; none of them
    /// cancels.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Reads the saved project JSON of one report from disk with the same serializer options the
    /// service uses. Assertions therefore see exactly what was persisted.
    /// </summary>
    private static PowerBiProject Read(Workspace workspace, string name) =>
        JsonSerializer.Deserialize<PowerBiProject>(File.ReadAllText(Path.Combine(workspace.Root, name, PowerBiWorkspace.ProjectFileName)), ProjectJson.Options)!;

    [Fact]
    public void Job01_ReportsAreCreatedListedAndFoundByNameOrTitle()
    {
        // The `using` disposes the workspace when the test ends.
        using var workspace = new Workspace();
        var service = workspace.Service;
        service.CreateReport("فروش ماهانه", "Monthly");
        // Two reports share a title but have different names, so lookups by name must stay
        // distinct while a lookup by title becomes ambiguous.
        service.CreateReport("Shared title", "First");
        service.CreateReport("Shared title", "Second");

        // Names must be unique whatever the title: reusing "Monthly" under a new title is refused
        // with `report_exists`.
        Assert.Equal("report_exists", Assert.Throws<PowerBiException>(() => service.CreateReport("x", "Monthly")).Code);
        var listed = Workspace.Json(service.ListProjects()).GetProperty("projects");
        // Creation order was Monthly, First, Second, so the listing comes back sorted by name.
        Assert.Equal(["First", "Monthly", "Second"], listed.EnumerateArray().Select(project => project.GetProperty("Name").GetString()));
        // The lookup trims surrounding spaces and matches the report by its title.
        Assert.Equal("Monthly", Workspace.Json(service.GetProject(" فروش ماهانه ")).GetProperty("summary").GetProperty("Name").GetString());
        // Matching by name ignores case: "second" finds "Second".
        Assert.Equal("Second", Workspace.Json(service.GetProject("second")).GetProperty("summary").GetProperty("Name").GetString());
        // A title shared by two reports cannot pick one and is refused, rather than returning the
        // first match.
        Assert.Equal("report_ambiguous", Assert.Throws<PowerBiException>(() => service.GetProject("Shared title")).Code);
        Assert.Equal("report_not_found", Assert.Throws<PowerBiException>(() => service.GetProject("Missing")).Code);
    }

    [Fact]
    public async Task Job02_TablesComeFromTheSourceSchemaOrAQueryOrDax()
    {
        var asked = new List<string>();
        // This stub schema reader records each database.schema.table it is asked for. It returns
        // four columns only for "Customers" and an empty list for any other table.
        SourceSchemaReader reader = (database, schema, table, _) =>
        {
            asked.Add($"{database}.{schema}.{table}");
            return Task.FromResult<IReadOnlyList<SourceColumn>>(table == "Customers"
                ? [new("CustomerId", "int"), new("FullName", "nvarchar(200)"), new("Since", "datetime2(7)"), new("Balance", "decimal(18, 2)")]
                : []);
        };
        using var workspace = new Workspace(reader);
        var service = workspace.Service;
        service.CreateReport("Customers report", "Customers");
        // Before `SetDataSource` there is no server to read from, so adding a source table fails
        // with `data_source_missing` before the reader is ever called.
        Assert.Equal("data_source_missing", (await Assert.ThrowsAsync<PowerBiException>(() => service.AddTableAsync("Customers", "Customer", null, "Customers", null, null, [], false, None))).Code);
        service.SetDataSource("Customers", "sql01", "Crm", null);

        // The schema argument "sales" reaches the reader together with the database set on the
        // data source, and the reader is called once.
        var taken = Workspace.Json(await service.AddTableAsync("Customers", "Customer", "sales", "Customers", null, null, [], false, None));
        Assert.Equal("Crm.sales.Customers", asked.Single());
        // The source SQL types map to model types: int to int64, nvarchar to string, datetime2 to
        // dateTime and decimal to decimal.
        Assert.Equal(["int64", "string", "dateTime", "decimal"], taken.GetProperty("details").GetProperty("columns").EnumerateArray().Select(column => column.GetProperty("DataType").GetString()));
        // Asking for a column that the source table lacks is refused.
        var missing = await Assert.ThrowsAsync<PowerBiException>(() => service.AddTableAsync("Customers", "Customer", "sales", "Customers", null, null, [new ColumnInput("Phone")], false, None));
        Assert.Equal("source_column_not_found", missing.Code);
        // The stub returns no columns for this table, which the service reports as a missing
        // source table.
        Assert.Equal("source_table_not_found", (await Assert.ThrowsAsync<PowerBiException>(() => service.AddTableAsync("Customers", "Other", null, null, null, null, [], false, None))).Code);

        // The query holds double quotes and a non-ASCII literal, so the test also checks how the
        // text is escaped.
        const string sql = "SELECT Id, N'فعال' AS \"State\" FROM dbo.Orders";
        // A query table's columns are given by the caller, here one with an explicit type.
        await service.AddTableAsync("Customers", "Orders", null, null, sql, null, [new ColumnInput("Id", Type: "int64"), new ColumnInput("State")], false, None);
        // A table built from a DAX expression instead of from the source.
        await service.AddTableAsync("Customers", "Levels", null, null, null, "DATATABLE ( \"Level\", STRING, { { \"A\" } } )", [new ColumnInput("Level")], false, None);

        var project = Read(workspace, "Customers");
        // Each way of adding a table is saved with its own kind, in creation order.
        Assert.Equal(["sql", "query", "calculated"], project.Tables.Select(table => table.Kind));
        var model = Path.Combine(workspace.Root, "Customers", "Customers.SemanticModel", "definition", "tables");
        var orders = File.ReadAllText(Path.Combine(model, "Orders.tmdl"));
        // Inside the M string literal, each double quote of the SQL text is doubled.
        Assert.Contains("Sql.Database(\"sql01\", \"Crm\", [Query=\"" + sql.Replace("\"", "\"\"") + "\"])", orders);
        // A plain source table gets the connection without a query option.
        Assert.Contains("Sql.Database(\"sql01\", \"Crm\")", File.ReadAllText(Path.Combine(model, "Customer.tmdl")));
        // The DAX table is written as a calculated partition.
        Assert.Contains("partition Levels = calculated", File.ReadAllText(Path.Combine(model, "Levels.tmdl")));
    }

    [Fact]
    public async Task Job03_ColumnsAndMeasuresTakeTheirFormats()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        var service = workspace.Service;
        // A calculated column whose DAX expression is stored as given.
        service.CreateColumn("Sales", "Sales", "Margin", "Sales[Amount] - Sales[Cost]", "decimal", null, null, false);

        // The currency format wraps the expression in parentheses, divides it by 10 and shows it
        // with a unit suffix.
        var currency = Workspace.Json(service.CreateMeasure("Sales", "Sales", "Revenue", "SUM ( Sales[Amount] )", "currency", null, null)).GetProperty("details");
        Assert.Equal("( SUM ( Sales[Amount] ) ) / 10", currency.GetProperty("outputExpression").GetString());
        Assert.Equal("#,0 \"تومان\"", currency.GetProperty("outputFormat").GetString());
        service.CreateMeasure("Sales", "Sales", "Units", "SUM ( Sales[Quantity] )", "number", null, null);
        // The percent format has separate positive, negative and zero sections.
        service.CreateMeasure("Sales", "Sales", "Share", "DIVIDE ( [Revenue], 1 )", "percent", null, null);

        var sales = Read(workspace, "Sales").FindTable("Sales")!;
        Assert.Equal("Sales[Amount] - Sales[Cost]", sales.FindColumn("Margin")!.Expression);
        // Formats are kept in the order the measures were created.
        Assert.Equal(["#,0 \"تومان\"", "#,0", "0.0%;-0.0%;0.0%"], sales.Measures.Select(measure => measure.FormatString));
        // Measure names are unique across the whole model and compared without case. "revenue" on
        // Branch clashes with "Revenue" on Sales.
        var duplicate = Assert.Throws<PowerBiException>(() => service.CreateMeasure("Sales", "Branch", "revenue", "1", null, null, null));
        Assert.Equal("measure_duplicate", duplicate.Code);
    }

    [Fact]
    public async Task Job04_SalesMeasuresNeedTheCalendar()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        var service = workspace.Service;
        // Sales measures depend on a date table, so they are refused until a calendar exists.
        Assert.Equal("date_table_missing", Assert.Throws<PowerBiException>(() => service.CreateSalesMeasures("Sales", "Sales", "Sales[Amount]", null, null, null, null)).Code);
        // Creates a calendar for years 1403 to 1404 and relates it to Sales[Date].
        service.CreatePersianCalendar("Sales", null, 1403, 1404, ["Sales[Date]"]);

        var created = Workspace.Json(service.CreateSalesMeasures("Sales", "Sales", "Sales[Amount]", "Sales[Cost]", "Sales[Quantity]", "Sales[InvoiceId]", null));
        // One call creates fourteen measures from the amount, cost, quantity and invoice columns.
        Assert.Equal(14, created.GetProperty("details").GetProperty("measures").GetArrayLength());
        var sales = Read(workspace, "Sales").FindTable("Sales")!;
        // Column references are rewritten with quoted table names, and the amount gets the same
        // divide by 10 as the currency format.
        Assert.Equal("( SUM ( 'Sales'[Amount] ) ) / 10", sales.FindMeasure("فروش")!.Expression);
        // The previous month is selected through the calendar's month offset column. The trailing
        // "+ 0" turns a blank result into zero.
        Assert.Equal("CALCULATE ( [فروش], ALL ( 'تاریخ' ), 'تاریخ'[PersianMonthOffset] = -1 ) + 0", sales.FindMeasure("فروش ماه قبل")!.Expression);
        Assert.Equal("DISTINCTCOUNT ( 'Sales'[InvoiceId] )", sales.FindMeasure("تعداد فاکتور")!.Expression);
        Assert.Equal("SUM ( 'Sales'[Quantity] )", sales.FindMeasure("تعداد فروش")!.Expression);
        // The generated measures pass validation with no error-level issue.
        Assert.DoesNotContain(Workspace.Json(service.Validate("Sales")).GetProperty("issues").EnumerateArray(), issue => issue.GetProperty("Severity").GetString() == "error");
    }

    [Fact]
    public async Task Job05_RelationshipsJoinColumnsOfOneType()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        var service = workspace.Service;
        // Columns are given as Table[Column]. Cross filter and active flag are stored as passed.
        service.CreateRelationship("Sales", "Sales[BranchId]", "Branch[BranchId]", "both", true);

        var relationship = Read(workspace, "Sales").Relationships.Single();
        Assert.Equal(("Sales", "BranchId", "Branch", "BranchId", "both", true), (relationship.FromTable, relationship.FromColumn, relationship.ToTable, relationship.ToColumn, relationship.CrossFilter, relationship.Active));
        // BranchId and Name have different types, so this relationship is refused.
        var mismatch = Assert.Throws<PowerBiException>(() => service.CreateRelationship("Sales", "Sales[BranchId]", "Branch[Name]", null, true));
        Assert.Equal("relationship_type_mismatch", mismatch.Code);
        // The refused call leaves only the first relationship in place.
        Assert.Single(Read(workspace, "Sales").Relationships);
    }

    [Fact]
    public async Task Job06_ThePersianCalendarIsComputedAndRelated()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        // The reply names the new table's date column, which other calls can bind to.
        var result = Workspace.Json(workspace.Service.CreatePersianCalendar("Sales", null, 1403, 1404, ["Sales[Date]"]));
        Assert.Equal("تاریخ[Date]", result.GetProperty("details").GetProperty("dateColumn").GetString());

        var project = Read(workspace, "Sales");
        var calendar = project.FindTable("تاریخ")!;
        Assert.True(calendar.IsDateTable);
        // The table is a literal list of rows of date, year, month and day. It starts on day 1 of
        // month 1 of year 1403, and no earlier day is included.
        Assert.Contains("{ \"2024-03-20\", 1403, 1, 1 }", calendar.Expression);
        // Year 1403 ends with a 30th day in month 12.
        Assert.Contains("{ \"2025-03-20\", 1403, 12, 30 }", calendar.Expression);
        Assert.Contains("{ \"2025-03-21\", 1404, 1, 1 }", calendar.Expression);
        Assert.DoesNotContain("2024-03-19", calendar.Expression);
        // The list stops at the last day of 1404, whose month 12 has 29 days, and the expression
        // ends right after that row.
        Assert.EndsWith("{ \"2026-03-20\", 1404, 12, 29 }\n    }\n)", calendar.Expression);
        // Month names sort by the month number column, not alphabetically.
        Assert.Equal("PersianMonthNumber", calendar.FindColumn("PersianMonth")!.SortByColumn);
        var relationship = project.Relationships.Single();
        // The calendar is joined from each listed column to its own Date column.
        Assert.Equal(("Sales", "Date", "تاریخ", "Date", true), (relationship.FromTable, relationship.FromColumn, relationship.ToTable, relationship.ToColumn, relationship.Active));
        // Creating the calendar also sets the report locale's calendar.
        Assert.Equal("jalali", project.Locale.Calendar);
    }

    [Fact]
    public async Task Job07_VisualsArePlacedOnTheGrid()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        var service = workspace.Service;
        service.CreatePage("Sales", "خلاصه", null, null, false);
        var amount = Workspace.Fields(("values", ["Sales[Amount]"]));
        // Grid slot (0, 0, 3, 2) starts at column 0 on the right edge. x 966 plus width 308 leaves
        // a margin of 6, the same as y.
        var first = Workspace.Json(service.AddVisual("Sales", "خلاصه", "card", "فروش", amount, new GridSlot(0, 0, 3, 2), null, null, null, null, Workspace.NoOptions)).GetProperty("details");
        Assert.Equal((966.0, 6.0, 308.0, 108.0), (first.GetProperty("x").GetDouble(), first.GetProperty("y").GetDouble(), first.GetProperty("width").GetDouble(), first.GetProperty("height").GetDouble()));

        // With no page and no slot given, the visual goes on the single page at the next free
        // position. The 5 and "desc" are the top-N count and sort order.
        var next = Workspace.Json(service.AddVisual("Sales", null, "columnChart", "Branches", Workspace.Fields(("category", ["Branch[Name]"]), ("values", ["Sales[Amount]"])), null, null, null, 5, "desc", Workspace.NoOptions)).GetProperty("details");
        Assert.Equal((326.0, 6.0), (next.GetProperty("x").GetDouble(), next.GetProperty("y").GetDouble()));
        // An explicit rectangle (x, y, width, height) is used as given instead of a grid slot, and
        // the text argument sets the textbox content.
        service.AddVisual("Sales", null, "textbox", "Note", Workspace.Fields(), null, (10, 600, 200, 50), "سلام", null, null, Workspace.NoOptions);
        var page = Read(workspace, "Sales").Pages.Single();
        Assert.Equal((10.0, 600.0, 200.0, 50.0), (page.Visuals[2].X, page.Visuals[2].Y, page.Visuals[2].Width, page.Visuals[2].Height));
        // A numeric field in the values role gets sum aggregation when none is given.
        Assert.Equal("sum", page.Visuals[1].Bindings["values"].Single().Aggregation);

        // A 12 by 12 slot covers the whole grid, so the next visual without a slot finds no free
        // cell and fails with `page_full`.
        service.AddVisual("Sales", null, "table", "Detail", amount, new GridSlot(0, 0, 12, 12), null, null, null, null, Workspace.NoOptions);
        Assert.Equal("page_full", Assert.Throws<PowerBiException>(() => service.AddVisual("Sales", null, "card", null, amount, null, null, null, null, null, Workspace.NoOptions)).Code);

        // The update replaces the values binding and the slot. Bindings not passed, such as
        // category, are kept.
        service.UpdateVisual("Sales", null, "Branches", null, Workspace.Fields(("values", ["Sales[Quantity]"])), new GridSlot(0, 0, 6, 4), null, null, null, null, Workspace.NoOptions);
        // Visuals are found by title without regard to case.
        var moved = Read(workspace, "Sales").Pages.Single().FindVisual("branches")!;
        Assert.Equal(("Quantity", 646.0), (moved.Bindings["values"].Single().Field, moved.X));
        Assert.Equal("Branch", moved.Bindings["category"].Single().Table);
        // The full-page table now overlaps the others. Validation reports this as an issue but the
        // placement is not refused.
        var warnings = Workspace.Json(service.Validate("Sales")).GetProperty("issues").EnumerateArray().Select(issue => issue.GetProperty("Code").GetString());
        Assert.Contains("visual_overlap", warnings);
    }

    [Fact]
    public async Task Job08_ThemeAndPersianDesign()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        var service = workspace.Service;
        // The theme name is matched without case and saved in lower case.
        service.ApplyTheme("Sales", "ELTAREL-DARK");
        service.AddVisual("Sales", null, "card", "فروش", Workspace.Fields(("values", ["Sales[Amount]"])), new GridSlot(0, 0, 3, 2), null, null, null, null, Workspace.NoOptions);

        // With million scaling, the two trailing commas of the format divide the shown value by
        // one million.
        var design = Workspace.Json(service.ApplyPersianDesign("Sales", "Vazirmatn", "rial", "toman", true, "million", false)).GetProperty("details");
        Assert.Equal("#,0.0,, \"میلیون تومان\"", design.GetProperty("currencyFormat").GetString());
        var project = Read(workspace, "Sales");
        // The theme, the right-to-left flag and the font are stored on the project.
        Assert.Equal(("eltarel-dark", false, "Vazirmatn"), (project.Theme, project.Locale.RightToLeft, project.Locale.FontFamily));
        Assert.Equal(6.0, project.Pages.Single().Visuals.Single().X);
        service.ApplyPersianDesign("Sales", null, null, null, false, "none", false);
        // A second design call with no font or currency leaves the card's position unchanged.
        Assert.Equal(6.0, Read(workspace, "Sales").Pages.Single().Visuals.Single().X);
        // The theme file is written among the report's registered resources. Its title font lists
        // the chosen font first, then a fallback.
        var theme = File.ReadAllText(Path.Combine(workspace.Root, "Sales", "Sales.Report", "StaticResources", "RegisteredResources", "EltarelTheme.json"));
        Assert.StartsWith("'Vazirmatn', 'Tahoma'", JsonDocument.Parse(theme).RootElement.GetProperty("textClasses").GetProperty("title").GetProperty("fontFace").GetString());
        // Theme names outside the known set are refused.
        Assert.Equal("theme_unknown", Assert.Throws<PowerBiException>(() => service.ApplyTheme("Sales", "pink")).Code);
    }

    [Fact]
    public async Task Job09_TemplatesAreListedAndLaidOutFromRoles()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        var service = workspace.Service;
        Directory.CreateDirectory(Path.Combine(workspace.Root, "_templates"));
        // A template file placed in the workspace's `_templates` folder is picked up next to the
        // built-in ones.
        File.WriteAllText(Path.Combine(workspace.Root, "_templates", "branch-kpi.json"),
            """{ "title": "Branch KPI", "roles": [ { "name": "value", "kind": "measure", "required": true } ], "pages": [ { "title": "KPI", "components": [ { "type": "card", "bind": { "values": [ "value" ] }, "grid": [ 0, 0, 3, 2 ] } ] } ] }""");

        var templates = Workspace.Json(service.DescribeDesignSystem()).GetProperty("templates").EnumerateArray().ToArray();
        // Built-in templates are listed before the ones from the folder, and the `BuiltIn` flag
        // tells them apart.
        Assert.Equal([("sales-overview", true), ("branch-kpi", false)], templates.Select(template => (template.GetProperty("Id").GetString(), template.GetProperty("BuiltIn").GetBoolean())));

        // A required role ("period") is missing, so the template is not applied.
        Assert.Equal("template_role_required", Assert.Throws<PowerBiException>(() => service.ApplyTemplate("Sales", "sales-overview", new Dictionary<string, string> { ["sales"] = "Sales[Amount]" }, true)).Code);
        var applied = Workspace.Json(service.ApplyTemplate("Sales", "sales-overview", new Dictionary<string, string> { ["sales"] = "Sales[Amount]", ["period"] = "Branch[Name]" }, true)).GetProperty("details");
        // Components whose roles were not supplied are skipped and named in the reply. The list is
        // sorted before comparing, so its order does not matter.
        Assert.Equal(["بازه تاریخ", "ده مورد برتر"], applied.GetProperty("skipped").EnumerateArray().Select(name => name.GetString()).Order());
        var page = Read(workspace, "Sales").Pages.Single();
        Assert.Equal(["textbox", "card", "lineChart", "table"], page.Visuals.Select(visual => visual.Type));
        Assert.Equal("گزارش فروش", page.Visuals[0].Text);
        // A component bound to several roles gets one field per role in the same binding.
        Assert.Equal(2, page.Visuals[3].Bindings["values"].Count);
        // The template's own layout has no overlapping visuals.
        Assert.DoesNotContain(Workspace.Json(service.Validate("Sales")).GetProperty("issues").EnumerateArray(), issue => issue.GetProperty("Code").GetString() == "visual_overlap");
        // Template ids match without case. With the last argument false the template's page is
        // added to the existing one, giving two pages.
        service.ApplyTemplate("Sales", "BRANCH-KPI", new Dictionary<string, string> { ["value"] = "Sales[Amount]" }, false);
        Assert.Equal(2, Read(workspace, "Sales").Pages.Count);
    }

    [Fact]
    public async Task Job10_ItemsAreRemoved()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        var service = workspace.Service;
        service.CreateColumn("Sales", "Sales", "Net", "Sales[Amount] - Sales[Cost]", "decimal", null, null, false);
        service.CreateMeasure("Sales", "Sales", "Revenue", "SUM ( Sales[Amount] )", null, null, null);
        service.CreateRelationship("Sales", "Sales[BranchId]", "Branch[BranchId]", null, true);
        service.CreatePage("Sales", "One", null, null, false);
        service.CreatePage("Sales", "Two", null, null, false);
        // Adds a card titled "KPI" to page One and returns the id the service gave it.
        string AddKpi() => Workspace.Json(service.AddVisual("Sales", "One", "card", "KPI", Workspace.Fields(("values", ["Sales[Revenue]"])), null, null, null, null, null, Workspace.NoOptions)).GetProperty("details").GetProperty("visual").GetString()!;
        var first = AddKpi();
        var twin = AddKpi();
        service.RemoveItem("Sales", "visual", first, "One", null);
        // A new visual added while twin still exists gets a different id, even though first was
        // removed.
        Assert.NotEqual(twin, AddKpi());
        service.RemoveItem("Sales", "visual", twin, "One", null);

        // A visual can also be removed by title, matched without case. This removes the one left
        // by the previous check.
        service.RemoveItem("Sales", "visual", "kpi", "One", null);
        service.RemoveItem("Sales", "page", "Two", null, null);
        service.RemoveItem("Sales", "measure", "Revenue", null, null);
        // The last argument names the table that owns the column.
        service.RemoveItem("Sales", "column", "Net", null, "Sales");
        // A relationship is named by its from column.
        service.RemoveItem("Sales", "relationship", "Sales[BranchId]", null, null);
        var tables = Path.Combine(workspace.Root, "Sales", "Sales.SemanticModel", "definition", "tables");
        Assert.True(File.Exists(Path.Combine(tables, "Branch.tmdl")));
        // Removing a table also deletes its .tmdl file from the model folder.
        service.RemoveItem("Sales", "table", "Branch", null, null);

        var project = Read(workspace, "Sales");
        // Counts: pages, visuals on the remaining page, measures, tables, Sales columns and
        // relationships.
        Assert.Equal((1, 0, 0, 1, 6, 0), (project.Pages.Count, project.Pages[0].Visuals.Count, project.Tables[0].Measures.Count, project.Tables.Count, project.Tables[0].Columns.Count, project.Relationships.Count));
        Assert.False(File.Exists(Path.Combine(tables, "Branch.tmdl")));
        // A second removal of the same item is refused, not ignored.
        Assert.Equal("item_not_found", Assert.Throws<PowerBiException>(() => service.RemoveItem("Sales", "table", "Branch", null, null)).Code);
        // Only known item kinds can be removed.
        Assert.Equal("kind_invalid", Assert.Throws<PowerBiException>(() => service.RemoveItem("Sales", "theme", "x", null, null)).Code);
    }

    [Fact]
    public async Task Job11_ValidateReportsErrorsAndWarnings()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        var service = workspace.Service;
        service.CreateMeasure("Sales", "Sales", "Broken", "SUM ( Sales[Missing] )", null, null, null);
        // This measure's text contains a double dash inside a string literal, yet validation
        // reports no issue for it, so text inside quotes is not read as a reference or a comment.
        service.CreateMeasure("Sales", "Sales", "Site", "IF ( SUM ( Sales[Amount] ) > 0, \"https://eltarel.ir/a--b\", BLANK () )", null, null, null);

        var result = Workspace.Json(service.Validate("Sales"));
        Assert.False(result.GetProperty("valid").GetBoolean());
        // The only issues are the missing column reference and the report having no visuals.
        Assert.Equal(["dax_reference_missing", "report_empty"], result.GetProperty("issues").EnumerateArray().Select(issue => issue.GetProperty("Code").GetString()).Order());
        // The missing reference counts as an error and makes the report invalid; the empty report
        // only warns.
        Assert.Equal((1, 1), (result.GetProperty("errors").GetInt32(), result.GetProperty("warnings").GetInt32()));
    }

    [Fact]
    public async Task Job12_BuildWritesTheProjectAndTheTemplate()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        var service = workspace.Service;
        service.CreateMeasure("Sales", "Sales", "Revenue", "SUM ( Sales[Amount] )", null, null, null);
        service.CreateRelationship("Sales", "Sales[BranchId]", "Branch[BranchId]", null, true);
        service.CreatePage("Sales", "Overview", 1600, 900, false);
        service.AddVisual("Sales", "Overview", "card", "KPI", Workspace.Fields(("values", ["Sales[Revenue]"])), null, null, null, null, null, Workspace.NoOptions);

        // Build writes the project folder files and a template package, and replies with their
        // paths.
        var built = Workspace.Json(service.Build("Sales"));
        var folder = Path.Combine(workspace.Root, "Sales");
        Assert.Equal(Path.Combine(folder, "Sales.pbip"), built.GetProperty("pbip").GetString());
        foreach (var file in new[] { "Sales.Report/definition.pbir", "Sales.Report/report.json", "Sales.SemanticModel/definition.pbism", "Sales.SemanticModel/definition/model.tmdl", "Sales.SemanticModel/definition/relationships.tmdl" })
        {
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
        }

        // The template is a zip archive.
        using (var template = ZipFile.OpenRead(built.GetProperty("pbit").GetString()!))
        {
            string Part(string name)
            {
                // Template parts are stored as UTF-16 little-endian text, so they are read with
                // `Encoding.Unicode`.
                using var reader = new StreamReader(template.GetEntry(name)!.Open(), Encoding.Unicode);
                return reader.ReadToEnd();
            }

            var model = JsonDocument.Parse(Part("DataModelSchema")).RootElement.GetProperty("model");
            // Tables appear in the order they were added.
            Assert.Equal(["Sales", "Branch"], model.GetProperty("tables").EnumerateArray().Select(table => table.GetProperty("name").GetString()));
            Assert.Equal("Revenue", model.GetProperty("tables")[0].GetProperty("measures")[0].GetProperty("name").GetString());
            Assert.Equal("Branch", model.GetProperty("relationships")[0].GetProperty("toTable").GetString());
            var layout = JsonDocument.Parse(Part("Report/Layout")).RootElement;
            Assert.Equal("Overview", layout.GetProperty("sections")[0].GetProperty("displayName").GetString());
            Assert.NotNull(template.GetEntry("[Content_Types].xml"));
            Assert.NotNull(template.GetEntry("Report/StaticResources/RegisteredResources/EltarelTheme.json"));
        }

        // No .pbix file exists yet, so its path is null.
        Assert.Equal(JsonValueKind.Null, built.GetProperty("pbix").ValueKind);
        var pbix = Path.Combine(folder, "Sales.pbix");
        // A placeholder file written after the build, so it is newer than the project.
        File.WriteAllBytes(pbix, [1]);
        // Build reports the .pbix as current when it was written after the project files.
        Assert.True(Workspace.Json(service.Build("Sales")).GetProperty("pbixIsCurrent").GetBoolean());
        // Moving the file's write time back a day makes it older than the project, so it is no
        // longer current.
        File.SetLastWriteTimeUtc(pbix, DateTime.UtcNow.AddDays(-1));
        Assert.False(Workspace.Json(service.Build("Sales")).GetProperty("pbixIsCurrent").GetBoolean());
        // The project summary also points at the .pbix file found next to the project.
        Assert.Equal(pbix, Workspace.Json(service.GetProject("Sales")).GetProperty("summary").GetProperty("PbixFile").GetString());

        service.CreateMeasure("Sales", "Sales", "Broken", "SUM ( 'Nowhere'[X] )", null, null, null);
        // Build refuses a report whose validation has an error.
        Assert.Equal("report_invalid", Assert.Throws<PowerBiException>(() => service.Build("Sales")).Code);
    }

    [Fact]
    public async Task Job13_TheDatePickerIsExportedAndEmbedded()
    {
        using var workspace = await new Workspace().WithSalesAsync();
        var service = workspace.Service;
        // The date picker package is written into the workspace's `_visuals` folder.
        var path = Workspace.Json(service.ExportDatePicker()).GetProperty("pbiviz").GetString()!;
        Assert.Equal(Path.Combine(workspace.Root, "_visuals", "EltarelJalaliDatePicker.pbiviz"), path);

        string script;
        using (var package = ZipFile.OpenRead(path))
        {
            // Parsing package.json only checks that it is valid JSON.
            JsonDocument.Parse(package.GetEntry("package.json")!.Open());
            // The visual's resource file carries its capabilities and its script.
            var visual = JsonDocument.Parse(package.GetEntry("resources/eltarelJalaliDatePicker7B1E4C9A2D5F4E63A8C1D0F2B3A49586.pbiviz.json")!.Open()).RootElement;
            script = visual.GetProperty("content").GetProperty("js").GetString()!;
            Assert.Equal("Date", visual.GetProperty("capabilities").GetProperty("dataRoles")[0].GetProperty("name").GetString());
        }

        // The placeholders in the script template have all been replaced.
        Assert.DoesNotContain("__GUID__", script);
        Assert.DoesNotContain("__API__", script);
        Assert.Contains("eltarelJalaliDatePicker7B1E4C9A2D5F4E63A8C1D0F2B3A49586", script);
        var file = Path.Combine(workspace.Root, "content.js");
        File.WriteAllText(file, script);
        // Runs `node --check` on the script, which parses it without running it. This needs node
        // on the path, and any syntax error text becomes the failure message.
        using (var node = Process.Start(new ProcessStartInfo("node", ["--check", file]) { RedirectStandardError = true })!)
        {
            await node.WaitForExitAsync();
            Assert.True(node.ExitCode == 0, await node.StandardError.ReadToEndAsync());
        }

        // A one-year calendar with no columns to relate.
        service.CreatePersianCalendar("Sales", null, 1403, 1403, []);
        // The options dictionary passes settings to the custom visual, here single-date mode.
        service.AddVisual("Sales", null, "jalaliDatePicker", "تاریخ", Workspace.Fields(("date", ["تاریخ[Date]"])), null, null, null, null, null, new Dictionary<string, string> { ["MODE"] = "single" });
        var picker = Read(workspace, "Sales").Pages.Single().Visuals.Single();
        // The picker has a fixed default size when no slot is given.
        Assert.Equal((414.67, 348.0), (picker.Width, picker.Height));
        // Adding the picker copies its package into the report's CustomVisuals folder and into the
        // built template.
        var folder = Path.Combine(workspace.Root, "Sales", "Sales.Report", "CustomVisuals", "eltarelJalaliDatePicker7B1E4C9A2D5F4E63A8C1D0F2B3A49586");
        Assert.True(File.Exists(Path.Combine(folder, "package.json")));
        using var template = ZipFile.OpenRead(Path.Combine(workspace.Root, "Sales", "Sales.pbit"));
        Assert.NotNull(template.GetEntry("Report/CustomVisuals/eltarelJalaliDatePicker7B1E4C9A2D5F4E63A8C1D0F2B3A49586/resources/eltarelJalaliDatePicker7B1E4C9A2D5F4E63A8C1D0F2B3A49586.pbiviz.json"));
    }
}
