using System.Text.Json;
using Eltarel.PowerBi;

namespace Eltarel.Tests;

/// <summary>A workspace in a fresh temporary folder, with the service the agent holds over it.</summary>
internal sealed class Workspace : IDisposable
{
    public Workspace(SourceSchemaReader? reader = null, PowerBiDefaults? defaults = null)
    {
        Root = Path.Combine(Path.GetTempPath(), "eltarel-tests", Guid.NewGuid().ToString("N"));
        Service = new PowerBiAuthoringService(new PowerBiWorkspace(Root), defaults, reader);
    }

    public string Root { get; }

    public PowerBiAuthoringService Service { get; }

    public static IReadOnlyDictionary<string, IReadOnlyList<FieldInput>> Fields(params (string Port, string[] References)[] ports) =>
        ports.ToDictionary(port => port.Port, port => (IReadOnlyList<FieldInput>)[.. port.References.Select(reference => new FieldInput(reference))]);

    public static readonly IReadOnlyDictionary<string, string> NoOptions = new Dictionary<string, string>();

    /// <summary>The answer as the agent sends it on: JSON.</summary>
    public static JsonElement Json(object result) => JsonSerializer.SerializeToElement(result);

    /// <summary>A report "Sales" on a SQL Server database with a Sales fact table and a Branch dimension.</summary>
    public async Task<Workspace> WithSalesAsync()
    {
        Service.CreateReport("گزارش فروش", "Sales", server: "sql01", database: "Shop");
        await Service.AddTableAsync("Sales", "Sales", null, "Invoices", null, null,
            [new ColumnInput("InvoiceId", Type: "int64"), new ColumnInput("Date", "InvoiceDate", "date"), new ColumnInput("BranchId", Type: "int64"),
             new ColumnInput("Amount", Type: "decimal"), new ColumnInput("Cost", Type: "decimal"), new ColumnInput("Quantity", Type: "int64")],
            false, CancellationToken.None);
        await Service.AddTableAsync("Sales", "Branch", null, null, null, null,
            [new ColumnInput("BranchId", Type: "int64"), new ColumnInput("Name")], false, CancellationToken.None);
        return this;
    }

    public void Dispose()
    {
        if (Directory.Exists(Root))
        {
            Directory.Delete(Root, recursive: true);
        }
    }
}
