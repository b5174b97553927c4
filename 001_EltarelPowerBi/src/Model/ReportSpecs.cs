using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Eltarel.PowerBi.Model;

/// <summary>One report page; its visuals are placed in page pixels.</summary>
public sealed class PageSpec
{
    /// <summary>A stable identifier made by <see cref="Naming.StableId"/>; the title can change without it.</summary>
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("width")] public int Width { get; set; } = 1280;

    [JsonPropertyName("height")] public int Height { get; set; } = 720;

    [JsonPropertyName("hidden")] public bool Hidden { get; set; }

    [JsonPropertyName("visuals")] public List<VisualSpec> Visuals { get; set; } = [];

    /// <summary>
    /// A name match wins over a title match; both ignore case.
    /// </summary>
    public VisualSpec? FindVisual(string nameOrTitle) =>
        Visuals.FirstOrDefault(visual => string.Equals(visual.Name, nameOrTitle, StringComparison.OrdinalIgnoreCase))
        ?? Visuals.FirstOrDefault(visual => string.Equals(visual.Title, nameOrTitle, StringComparison.OrdinalIgnoreCase));
}

public sealed class VisualSpec
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

    /// <summary>The friendly type name from <c>VisualCatalog</c>.</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;

    [JsonPropertyName("title")] public string? Title { get; set; }

    /// <summary>The text of a text box.</summary>
    [JsonPropertyName("text")] public string? Text { get; set; }

    /// <summary>0 shows every category.</summary>
    [JsonPropertyName("topN")] public int TopN { get; set; }

    /// <summary>ascending, descending, or null for the visual's default.</summary>
    [JsonPropertyName("sort")] public string? Sort { get; set; }

    [JsonPropertyName("x")] public double X { get; set; }

    [JsonPropertyName("y")] public double Y { get; set; }

    [JsonPropertyName("width")] public double Width { get; set; }

    [JsonPropertyName("height")] public double Height { get; set; }

    [JsonPropertyName("options")] public Dictionary<string, string> Options { get; set; } = [];

    /// <summary>Fields keyed by the role's friendly name.</summary>
    [JsonPropertyName("bindings")] public Dictionary<string, List<FieldBinding>> Bindings { get; set; } = [];
}

public sealed class FieldBinding
{
    [JsonPropertyName("table")] public string Table { get; set; } = string.Empty;

    [JsonPropertyName("field")] public string Field { get; set; } = string.Empty;

    [JsonPropertyName("isMeasure")] public bool IsMeasure { get; set; }

    /// <summary>One of <c>ReportParts.AggregationNames</c>, or null for a measure or a grouping column.</summary>
    [JsonPropertyName("aggregation")] public string? Aggregation { get; set; }

    /// <summary>Table[Field], as the author writes it.</summary>
    [JsonIgnore] public string Display => $"{Table}[{Field}]";
}

public sealed class RelationshipSpec
{
    [JsonPropertyName("fromTable")] public string FromTable { get; set; } = string.Empty;

    [JsonPropertyName("fromColumn")] public string FromColumn { get; set; } = string.Empty;

    [JsonPropertyName("toTable")] public string ToTable { get; set; } = string.Empty;

    [JsonPropertyName("toColumn")] public string ToColumn { get; set; } = string.Empty;

    /// <summary>single or both.</summary>
    [JsonPropertyName("crossFilter")] public string CrossFilter { get; set; } = "single";

    [JsonPropertyName("active")] public bool Active { get; set; } = true;
}

/// <summary>How the project file is written and read.</summary>
public static class ProjectJson
{
    /// <summary>
    /// <see cref="PowerBiProject"/> names none of its properties, so they are written in camelCase; Persian text
    /// stays readable in the file.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
