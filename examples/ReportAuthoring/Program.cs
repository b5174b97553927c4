// Takes one report through the authoring service, from an empty workspace to a built project, and publishes the
// report's .pbix when a Report Server portal is given.
// Usage: dotnet run --project examples/ReportAuthoring -- <workspace folder> [portal URL]
using System.Text.Encodings.Web;
using System.Text.Json;
using Eltarel.PowerBi;
using Eltarel.PowerBi.ReportServer;

// The exit codes are 2 for a wrong argument count, 1 for a PowerBiException caught below and 0
// otherwise; any other exception is not caught.
if (args.Length is < 1 or > 2)
{
    Console.Error.WriteLine("Usage: ReportAuthoring <workspace folder> [Report Server portal URL]");
    return 2;
}

var json = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
void Print(string step, object result) => Console.WriteLine($"{step}: {JsonSerializer.Serialize(result, json)}");
var workspace = new PowerBiWorkspace(args[0]);
var service = new PowerBiAuthoringService(workspace);
// The same dictionary goes to each of the three AddVisual calls below.
var all = new Dictionary<string, string>();
try
{
    // A second run leaves the authored report as it is, so the .pbix saved from it in Desktop can be published.
    if (workspace.Exists("Sales"))
    {
        Console.WriteLine($"The report 'Sales' exists already in {workspace.Root}; it is left as it is.");
    }
    else
    {
        // The order matters: the calendar and measures name Sales[Date], Sales[Amount] and
        // Sales[InvoiceId], so the table must be added first, and the visuals need the page to
        // exist.
        Print("CreateReport", service.CreateReport("گزارش فروش", "Sales", server: "localhost", database: "Shop"));
        Print("AddTable", await service.AddTableAsync("Sales", "Sales", "dbo", "Invoices", null, null,
            [new ColumnInput("InvoiceId", Type: "int64"), new ColumnInput("Date", "InvoiceDate", "date"), new ColumnInput("Branch"), new ColumnInput("Amount", Type: "decimal")],
            false, CancellationToken.None));
        Print("CreatePersianCalendar", service.CreatePersianCalendar("Sales", null, null, null, ["Sales[Date]"]));
        Print("CreateSalesMeasures", service.CreateSalesMeasures("Sales", "Sales", "Sales[Amount]", null, null, "Sales[InvoiceId]", null));
        Print("CreatePage", service.CreatePage("Sales", "خلاصه فروش", null, null, false));
        Print("AddVisual", service.AddVisual("Sales", null, "card", "فروش ماه جاری", new Dictionary<string, IReadOnlyList<FieldInput>> { ["values"] = [new("Sales[فروش ماه جاری]")] }, null, null, null, null, null, all));
        Print("AddVisual", service.AddVisual("Sales", null, "barChart", "فروش شعبه\u200Cها", new Dictionary<string, IReadOnlyList<FieldInput>> { ["category"] = [new("Sales[Branch]")], ["values"] = [new("Sales[فروش]")] }, null, null, null, 10, "descending", all));
        Print("AddVisual", service.AddVisual("Sales", null, "jalaliDatePicker", "تاریخ", new Dictionary<string, IReadOnlyList<FieldInput>> { ["date"] = [new("تاریخ[Date]")] }, null, null, null, null, null, all));
        // Each result is printed, not checked, so a failed validation still goes on to Build; only
        // a PowerBiException stops the run.
        Print("Validate", service.Validate("Sales"));
        Print("Build", service.Build("Sales"));
        Print("ExportDatePicker", service.ExportDatePicker());
    }

    if (args.Length == 2)
    {
        // A null result means no .pbix has been saved from Desktop yet; that ends the run with 0,
        // not as an error.
        var pbix = workspace.FindPbix("Sales");
        if (pbix is null)
        {
            Console.WriteLine($"No .pbix has been saved from Power BI Desktop in {workspace.DirectoryOf("Sales")} yet, so there is nothing to publish.");
            return 0;
        }

        // The client is disposed when the if block ends.
        using var client = new ReportServerClient(new ReportServerConnection(args[1]));
        // Publishing with overwrite set lets a later run publish again to /Eltarel/Sales.
        Print("Publish", await client.PublishAsync(pbix, "/Eltarel", "Sales", overwrite: true, null, CancellationToken.None));
    }

    return 0;
}
catch (PowerBiException ex)
{
    // Only the error's code and message are printed, and the exit code is 1.
    Print("Error", new { ex.Code, ex.Message });
    return 1;
}
