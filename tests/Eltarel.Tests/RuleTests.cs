/*
 * Checks the rule classes entirely in memory: naming and field references, the visual catalog and
 * field placement, the project validator, the TMDL writer, load queries and currency formats, and
 * the calendar table. Each test builds small specs by hand and asserts the exact strings, error
 * codes or JSON nodes that come back. The validator test builds one project that breaks many rules
 * at once and only asks that each expected code appear somewhere in the result.
 */
using System.Text.Json;
using Eltarel.PowerBi;
using Eltarel.PowerBi.Design;
using Eltarel.PowerBi.Model;
using Eltarel.PowerBi.Report;
using Eltarel.PowerBi.Semantic;
using Eltarel.PowerBi.Validation;

namespace Eltarel.Tests;

/// <summary>The rules the jobs rest on, each family in one test.</summary>
public sealed class RuleTests
{
    [Fact]
    public void NamingMakesFolderNamesFieldReferencesAndDaxNames()
    {
        // Runs of spaces collapse and the slash and dot are dropped: "  Sales/  1403.  Q1 "
        // becomes "Sales 1403 Q1".
        Assert.Equal("Sales 1403 Q1", Naming.ToProjectName("  Sales/  1403.  Q1 "));
        // An overlong name is cut back: 79 'a's followed by " b" comes out as the 79 'a's, with no
        // trailing space.
        Assert.Equal(new string('a', 79), Naming.ToProjectName(new string('a', 79) + " b"));
        // Once the disallowed characters are removed nothing is left, so the name is rejected.
        Assert.Equal("name_invalid", Assert.Throws<PowerBiException>(() => Naming.ToProjectName(" ./[] ")).Code);

        // The last bracketed part is the field, and anything before it, brackets included, is the
        // table: "T[x][Amount]" gives ("T[x]", "Amount").
        Assert.Equal(("T[x]", "Amount"), Naming.ParseFieldReference("T[x][Amount]"));
        // Surrounding spaces are ignored, and a quoted table name has its doubled quote reduced to
        // one.
        Assert.Equal(("O'Brien", "Amount"), Naming.ParseFieldReference(" 'O''Brien'[Amount] "));
        Assert.Equal("field_reference_invalid", Assert.Throws<PowerBiException>(() => Naming.ParseFieldReference("[Amount]")).Code);
        Assert.Equal("field_reference_invalid", Assert.Throws<PowerBiException>(() => Naming.ParseFieldReference("Sales[ ]")).Code);

        // This is the reverse of parsing: the quote in the table name and the ']' in the column
        // name are both doubled.
        Assert.Equal("'O''Brien'[a]]b]", Naming.DaxColumn("O'Brien", "a]b"));
        // The parts are not simply joined, so "ab"+"c" and "a"+"bc" give different ids.
        Assert.NotEqual(Naming.StableId("ab", "c"), Naming.StableId("a", "bc"));
    }

    [Fact]
    public void VisualCatalogAndReportPartsMapFriendlyNamesToNativeOnes()
    {
        // Lookup ignores case, and the friendly name maps to the native visual type.
        Assert.Equal("clusteredColumnChart", VisualCatalog.Find("COLUMNCHART").Native);
        Assert.Equal("columnChart", VisualCatalog.Find("clusteredColumnChart").Name);
        Assert.Equal("clusteredBarChart", VisualCatalog.Find("barChart").Native);
        // Role names are mapped as well: the "values" role of a line chart is the native "Y" role.
        Assert.Equal("Y", VisualCatalog.FindRole(VisualCatalog.Find("lineChart"), "values").Native);
        Assert.Equal("values", VisualCatalog.FindRole(VisualCatalog.Find("card"), "Values").Name);
        Assert.Equal("visual_role_unknown", Assert.Throws<PowerBiException>(() => VisualCatalog.FindRole(VisualCatalog.Find("pieChart"), "series")).Code);
        Assert.Equal("visual_type_unknown", Assert.Throws<PowerBiException>(() => VisualCatalog.Find("gauge")).Code);

        // Cal is marked as a date table, which is what gives its PersianMonth column a caption in
        // the placement below.
        var project = new PowerBiProject { Tables = [new TableSpec { Name = "Cal", IsDateTable = true }] };
        var visual = new VisualSpec { TopN = 3 };
        visual.Bindings["category"] = [new FieldBinding { Table = "Cal", Field = "PersianMonth" }];
        visual.Bindings["values"] = [new FieldBinding { Table = "Sales", Field = "Amount", Aggregation = "sum" }, new FieldBinding { Table = "Sales", Field = "Revenue", IsMeasure = true }];
        // Fields come out in role order; the aggregated column gets the query ref
        // "Sum(Sales.Amount)" and the name "Sum of Amount", while the measure keeps a plain
        // "Sales.Revenue".
        var placed = ReportParts.Place(project, visual, VisualCatalog.Find("barChart"));
        Assert.Equal(["Cal.PersianMonth", "Sum(Sales.Amount)", "Sales.Revenue"], placed.Select(field => field.QueryRef));
        Assert.Equal(["ماه", "Sum of Amount", "Revenue"], placed.Select(field => field.Caption ?? field.DisplayName));
        // With TopN set and no Sort given, the sort goes to the first value field, in descending
        // order.
        Assert.Equal(("Sum(Sales.Amount)", true), (ReportParts.SortField(visual, placed)!.Value.Field.QueryRef, ReportParts.SortField(visual, placed)!.Value.Descending));
        // The Sort text is matched without regard to case, and "ASCENDING" flips the direction.
        visual.Sort = "ASCENDING";
        Assert.False(ReportParts.SortField(visual, placed)!.Value.Descending);

        // The Top N filter is placed on the category field, Cal, and ranks it through a subquery.
        var (field, filter) = ReportParts.TopNFilter(visual, placed)!.Value;
        Assert.Equal("Cal", field.Table);
        // The subquery keeps the top 3, ordered by an aggregation over the source alias "v".
        var query = filter["From"]![0]!["Expression"]!["Subquery"]!["Query"]!;
        Assert.Equal(3, (int)query["Top"]!);
        Assert.Equal("v", (string)query["OrderBy"]![0]!["Expression"]!["Aggregation"]!["Expression"]!["Column"]!["Expression"]!["SourceRef"]!["Source"]!);
        visual.TopN = 0;
        // A TopN of 0 means no filter at all.
        Assert.Null(ReportParts.TopNFilter(visual, placed));
        // A text literal is wrapped in single quotes, with the inner quote doubled.
        Assert.Equal("'O''Neil'", (string)ReportParts.Text("O'Neil")["expr"]!["Literal"]!["Value"]!);
    }

    [Fact]
    public void ValidatorFindsEachFamilyOfError()
    {
        static string[] Codes(PowerBiProject project) => [.. ProjectValidator.Validate(project).Select(issue => issue.Code)];

        // An empty project gives exactly these two codes, in this order.
        Assert.Equal(["model_empty", "report_empty"], Codes(new PowerBiProject()));

        var project = new PowerBiProject
        {
            Tables =
            [
                new TableSpec
                {
                    // The second table differs only in letter case, yet it still counts as a
                    // duplicate. Likewise the measures "Total" and "TOTAL" clash, and the column
                    // "Total" collides with the measure of the same name.
                    Name = "Sales",
                    Columns =
                    [
                        new ColumnSpec { Name = "Amount", DataType = "Decimal", SortByColumn = "Nope" },
                        new ColumnSpec { Name = "Day", DataType = ColumnTypes.String },
                        new ColumnSpec { Name = "Total", DataType = ColumnTypes.Decimal, Expression = "SUM ( 'Ghost'[X] ) + ( 1" },
                    ],
                    Measures = [new MeasureSpec { Name = "Total", Expression = "SUM ( Sales[Amount] )" }, new MeasureSpec { Name = "Empty" }],
                },
                new TableSpec { Name = "sales", Kind = TableKinds.Calculated, Columns = [new ColumnSpec { Name = "X" }], Measures = [new MeasureSpec { Name = "TOTAL", Expression = "[Unknown]" }] },
            ],
            Relationships = [new RelationshipSpec { FromTable = "Sales", FromColumn = "Amount", ToTable = "Sales", ToColumn = "Day" }],
        };
        // X 1200 plus width 200 runs past the page edge, and the card at X 1250 overlaps it. The
        // date picker is bound to the string column Day, and its measure "Gone" does not exist.
        var visual = new VisualSpec { Name = "v", Type = "jalaliDatePicker", X = 1200, Y = 0, Width = 200, Height = 50 };
        visual.Bindings["date"] = [new FieldBinding { Table = "Sales", Field = "Day" }];
        visual.Bindings["values"] = [new FieldBinding { Table = "Sales", Field = "Gone", IsMeasure = true }];
        var other = new VisualSpec { Name = "w", Type = "card", X = 1250, Y = 10, Width = 10, Height = 10 };
        other.Bindings["values"] = [new FieldBinding { Table = "Nowhere", Field = "X" }];
        project.Pages = [new PageSpec { Name = "p", DisplayName = "P", Visuals = [visual, other, new VisualSpec { Name = "t", Type = "textbox", Width = 10, Height = 10 }] }];

        var codes = Codes(project);
        // Only membership is checked, so the order of the codes and any further codes do not
        // matter.
        foreach (var code in new[]
                 {
                     "data_source_missing", "table_duplicate", "measure_duplicate", "column_type_invalid", "sort_column_missing", "name_collision",
                     "dax_unbalanced", "dax_reference_missing", "measure_empty", "table_no_expression", "dax_reference_unknown", "relationship_self",
                     "relationship_type_mismatch", "visual_off_page", "visual_overlap", "visual_role_unknown", "field_missing", "date_picker_column", "textbox_empty",
                 })
        {
            Assert.Contains(code, codes);
        }

        // Here every other part is valid, so the only issues are the two missing relationship
        // ends: Y is not a column of A, and table B does not exist.
        Assert.Equal(["relationship_column_missing", "relationship_column_missing"],
            Codes(new PowerBiProject { Tables = [new TableSpec { Name = "A", Kind = TableKinds.Calculated, Expression = "{1}", Columns = [new ColumnSpec { Name = "X" }] }], Relationships = [new RelationshipSpec { FromTable = "A", FromColumn = "Y", ToTable = "B", ToColumn = "Z" }], Pages = [new PageSpec()] }));
        // Box a covers 0 to 100 and box b starts at 100, so edges that only touch do not count as
        // an overlap.
        var touching = new PageSpec { Visuals = [new VisualSpec { Name = "a", Type = "textbox", Text = "a", Width = 100, Height = 100 }, new VisualSpec { Name = "b", Type = "textbox", Text = "b", X = 100, Width = 100, Height = 100 }] };
        Assert.DoesNotContain("visual_overlap", Codes(new PowerBiProject { Pages = [touching] }));
    }

    [Fact]
    public void TmdlWriterQuotesNamesAndSeparatesCalculatedFromLoadedColumns()
    {
        // A plain identifier stays bare, while a name with a space or a quote, and a non-ASCII
        // name, are quoted, with inner quotes doubled.
        Assert.Equal("Sales_2024", TmdlWriter.Quote("Sales_2024"));
        Assert.Equal("'O''Brien Sales'", TmdlWriter.Quote("O'Brien Sales"));
        Assert.Equal("'تاریخ'", TmdlWriter.Quote("تاریخ"));

        var project = new PowerBiProject
        {
            DataSource = new DataSourceSpec { Server = "s", Database = "d", Mode = "DIRECTQUERY" },
            Tables =
            [
                new TableSpec
                {
                    Name = "Sales", SourceSchema = "dbo", SourceTable = "Invoices",
                    Columns = [new ColumnSpec { Name = "Day", DataType = ColumnTypes.Date, SourceColumn = "InvoiceDate" }, new ColumnSpec { Name = "Twice", DataType = ColumnTypes.Int64, Expression = "1 +\n1" }],
                },
                new TableSpec { Name = "Cal", Kind = TableKinds.Calculated, Expression = "CALENDARAUTO ()", Columns = [new ColumnSpec { Name = "Date", DataType = ColumnTypes.Date }] },
            ],
            Relationships =
            [
                new RelationshipSpec { FromTable = "Sales", FromColumn = "Day", ToTable = "Cal", ToColumn = "Date", CrossFilter = "Both", Active = false },
                new RelationshipSpec { FromTable = "Sales", FromColumn = "Day", ToTable = "Cal", ToColumn = "Date" },
            ],
        };
        // Write returns the text of each file, keyed by its relative path.
        var files = TmdlWriter.Write(project);
        var sales = files["tables/Sales.tmdl"];
        Assert.Contains("\tcolumn Day\n\t\tdataType: dateTime\n", sales);
        // The model column keeps its own name, Day, and the load query renames InvoiceDate to Day
        // and types it as date.
        Assert.Contains("\t\tsourceColumn: Day\n", sales);
        Assert.Contains("{\"InvoiceDate\", \"Day\"}", sales);
        Assert.Contains("{\"Day\", type date}", sales);
        // A calculated column writes its expression on the following lines, each indented by three
        // tabs, and gets no sourceColumn.
        Assert.Contains("\tcolumn Twice =\n\t\t\t1 +\n\t\t\t1\n", sales);
        Assert.DoesNotContain("sourceColumn: Twice", sales);
        Assert.Contains("\t\tmode: directQuery\n", sales);
        // Columns of a calculated table are written as inferred, with a bracketed sourceColumn.
        Assert.Contains("\t\tisNameInferred\n\t\tsourceColumn: [Date]\n", files["tables/Cal.tmdl"]);
        // The query order lists only the loaded table, Sales, and leaves out the calculated Cal.
        Assert.Contains("annotation PBI_QueryOrder = [\"Sales\"]", files["model.tmdl"]);
        var relationships = files["relationships.tmdl"].Split("relationship ", StringSplitOptions.RemoveEmptyEntries);
        // "Both" is written as bothDirections, and an inactive relationship states isActive:
        // false.
        Assert.Contains("\tcrossFilteringBehavior: bothDirections\n\tisActive: false\n\tfromColumn: Sales.Day\n\ttoColumn: Cal.Date\n", relationships[0]);
        // An active relationship leaves isActive out.
        Assert.DoesNotContain("isActive", relationships[1]);

        project.DataSource = null;
        // Writing with no data source throws an error instead of producing files.
        Assert.Equal("data_source_missing", Assert.Throws<PowerBiException>(() => TmdlWriter.Write(project)).Code);
    }

    [Fact]
    public void LoadQueriesTypesAndCurrencyFollowTheSource()
    {
        // uniqueidentifier has no closer type than string in the model.
        Assert.Equal(["int64", "decimal", "double", "boolean", "date", "dateTime", "string"],
            new[] { "BIGINT", "numeric(18, 4)", "real", "bit", "date", "datetime2(7)", "uniqueidentifier" }.Select(ModelText.FromSqlType));
        var query = new TableSpec { Name = "Q", Kind = TableKinds.Query, SqlQuery = "SELECT '#(x)' AS \"A\"\r\nFROM T", Columns = [new ColumnSpec { Name = "A" }] };
        var load = ModelText.BuildLoadQuery(new DataSourceSpec { Server = "s\"1", Database = "d" }, query);
        // Quotes are doubled, "#(" becomes "#(#)(" and CR and LF become #(cr)#(lf), so the SQL
        // text survives inside the M string.
        Assert.Contains("Sql.Database(\"s\"\"1\", \"d\", [Query=\"SELECT '#(#)(x)' AS \"\"A\"\"#(cr)#(lf)FROM T\"])", load);
        // Since the line breaks are escaped, the whole Sql.Database call stays on one line.
        Assert.Single(ModelText.Lines(load), line => line.Contains("Sql.Database", StringComparison.Ordinal));

        var currency = new CurrencySpec { Source = "toman", Display = "rial", ShowUnit = false, Scale = "thousand" };
        // Toman to rial multiplies by 10, and the thousand scale adds one trailing comma to the
        // format; with ShowUnit false no unit text follows.
        Assert.Equal("( [X] ) * 10", CurrencyFormat.Convert(currency, "[X]"));
        Assert.Equal("#,0.0,", CurrencyFormat.FormatString(currency));
        // When source and display are the same unit, the expression is returned unchanged.
        Assert.Equal("[X]", CurrencyFormat.Convert(new CurrencySpec { Source = "rial", Display = "rial" }, "[X]"));
        // The billion scale adds three commas, and with ShowUnit left unset the unit text is
        // appended in quotes.
        Assert.Equal("#,0.0,,, \"میلیارد ریال\"", CurrencyFormat.FormatString(new CurrencySpec { Display = "rial", Scale = "billion" }));
    }

    [Fact]
    public void CalendarWeekStartsDecideTheWeekdayOrder()
    {
        var saturday = JalaliCalendar.Build("Cal", 1403, 1403, weekStartsOnSaturday: true);
        var monday = JalaliCalendar.Build("Cal", 1403, 1403, weekStartsOnSaturday: false);
        // WEEKDAY with return type 1 numbers Sunday as 1 and Saturday as 7; taking MOD 7 and
        // adding 1 turns Saturday into 1 and Friday into 7.
        Assert.Equal("MOD ( WEEKDAY ( [Date], 1 ), 7 ) + 1", saturday.FindColumn("PersianWeekdayNumber")!.Expression);
        // Return type 2 already numbers Monday as 1 through Sunday as 7.
        Assert.Equal("WEEKDAY ( [Date], 2 )", monday.FindColumn("PersianWeekdayNumber")!.Expression);
        // Each row starts with a newline, eight spaces and "{", so splitting on that marker counts
        // the rows: 366 for the single year 1403 to 1403.
        Assert.Equal(366, saturday.Expression!.Split("\n        {").Length - 1);
        Assert.Equal("calendar_range_invalid", Assert.Throws<PowerBiException>(() => JalaliCalendar.Build("Cal", 1404, 1403, true)).Code);
        // The generated calendar, alone with one empty page, passes validation with no issues at
        // all.
        Assert.Empty(ProjectValidator.Validate(new PowerBiProject { Tables = [saturday], Pages = [new PageSpec()] }));
    }
}
