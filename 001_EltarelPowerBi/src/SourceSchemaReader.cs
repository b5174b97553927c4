namespace Eltarel.PowerBi;

/// <summary>
/// Reads the columns of a source table.
/// </summary>
public delegate Task<IReadOnlyList<SourceColumn>> SourceSchemaReader(string database, string schema, string table, CancellationToken cancellationToken);
