namespace Eltarel.PowerBi.Model;

/// <summary>
/// The closed set of table kinds a blueprint may declare.
/// </summary>
public static class TableKinds
{
    /// <summary>A live query over a named SQL table.</summary>
    public const string Sql = "sql";

    /// <summary>A live query over an arbitrary provider statement.</summary>
    public const string Query = "query";

    /// <summary>A model-only table computed with DAX.</summary>
    public const string Calculated = "calculated";
}
