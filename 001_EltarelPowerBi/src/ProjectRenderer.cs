using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using Eltarel.PowerBi.Design;
using Eltarel.PowerBi.Model;
using Eltarel.PowerBi.Report;
using Eltarel.PowerBi.Semantic;
using Eltarel.PowerBi.Visuals;

namespace Eltarel.PowerBi;

/// <summary>The two files the author opens: the template for Power BI Desktop for Report Server, and the project.</summary>
public sealed record RenderedProject(string TemplateFile, string ProjectFile);

/// <summary>
/// Writes a project out as Power BI reads it: <c>Name.pbip</c> with its report and semantic model folders, and the
/// template <c>Name.pbit</c> that carries the same layout, model and resources in one file.
/// </summary>
public static class ProjectRenderer
{
    private const string ThemePath = "StaticResources/RegisteredResources/EltarelTheme.json";

    /// <summary>
    /// Every path here comes from the project name. The report and model folders are rebuilt from
    /// scratch on each call; the .pbip and .pbit beside them are overwritten. The directory must
    /// not be blank.
    /// </summary>
    public static RenderedProject Render(PowerBiProject project, string directory)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        Directory.CreateDirectory(directory);
        // This one scan of the pages decides two things: what the layout writer is told, and
        // whether the picker's files are packaged below. The two therefore always agree.
        var usesPicker = project.Pages.Any(page => page.Visuals.Any(visual => visual.Type == VisualCatalog.JalaliDatePicker));
        var layout = LegacyLayoutWriter.Write(project, usesPicker).ToJsonString();
        var theme = ThemeCatalog.Build(project).ToJsonString();
        // The report's own resources, by their path under the report folder.
        var resources = new Dictionary<string, string>(StringComparer.Ordinal) { [ThemePath] = theme };
        if (usesPicker)
        {
            foreach (var (path, content) in JalaliDatePickerVisual.BuildFiles())
            {
                // Keys are '/'-separated paths under the report folder. The template stores the
                // same keys under "Report/".
                resources[$"CustomVisuals/{JalaliDatePickerVisual.Guid}/{path}"] = content;
            }
        }

        // The generated folders are written afresh, so nothing removed from the project lingers in them.
        var reportFolder = project.Name + ".Report";
        var modelFolder = project.Name + ".SemanticModel";
        // Only these two folders are deleted. Other files in the directory are left or
        // overwritten.
        var report = Fresh(Path.Combine(directory, reportFolder));
        var model = Fresh(Path.Combine(directory, modelFolder));
        // The model is found by the relative path "../Name.SemanticModel", so the two folders must
        // stay siblings with these names.
        Write(Path.Combine(report, "definition.pbir"), new JsonObject
        {
            ["version"] = "4.0",
            ["datasetReference"] = new JsonObject { ["byPath"] = new JsonObject { ["path"] = "../" + modelFolder } },
        }.ToJsonString());
        Write(Path.Combine(report, "report.json"), layout);
        foreach (var (path, content) in resources)
        {
            // Write creates the nested folders a resource path needs, such as
            // CustomVisuals/{guid}/resources.
            Write(Path.Combine(report, path), content);
        }

        Write(Path.Combine(model, "definition.pbism"), new JsonObject { ["version"] = "4.0", ["settings"] = new JsonObject() }.ToJsonString());
        // This must run before WriteTemplate. ModelSchema relies on TmdlWriter having already
        // refused a loaded table that has no data source.
        foreach (var (path, content) in TmdlWriter.Write(project))
        {
            Write(Path.Combine(model, "definition", path), content);
        }

        // Only the report is listed as an artifact. The model is reached through the report's
        // definition.pbir.
        var projectFile = Path.Combine(directory, project.Name + ".pbip");
        Write(projectFile, new JsonObject
        {
            ["version"] = "1.0",
            ["artifacts"] = new JsonArray(new JsonObject { ["report"] = new JsonObject { ["path"] = reportFolder } }),
            ["settings"] = new JsonObject { ["enableAutoRecovery"] = true },
        }.ToJsonString());

        var templateFile = Path.Combine(directory, project.Name + ".pbit");
        // The template gets the same layout string and resources as the folders, so both outputs
        // describe one report.
        WriteTemplate(templateFile, project, layout, resources);
        return new RenderedProject(templateFile, projectFile);
    }

    /// <summary>
    /// The template is a zip of parts. Desktop reads its text parts as UTF-16LE; the resources keep their own
    /// encoding, as in the project folder.
    /// </summary>
    private static void WriteTemplate(string file, PowerBiProject project, string layout, IReadOnlyDictionary<string, string> resources)
    {
        // Encoding.GetBytes adds no byte-order mark, so these parts are bare UTF-16LE.
        var parts = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            ["Version"] = Encoding.Unicode.GetBytes("1.28"),
            ["DataModelSchema"] = Encoding.Unicode.GetBytes(ModelSchema(project).ToJsonString()),
            ["DiagramLayout"] = Encoding.Unicode.GetBytes("{\"version\":\"1.1.0\",\"diagrams\":[],\"selectedDiagram\":\"All tables\",\"defaultDiagram\":\"All tables\"}"),
            ["Settings"] = Encoding.Unicode.GetBytes("{\"Version\":4,\"ReportSettings\":{},\"QueriesSettings\":{\"TypeDetectionEnabled\":true,\"RelationshipImportEnabled\":true}}"),
            ["Metadata"] = Encoding.Unicode.GetBytes("{\"Version\":5,\"AutoCreatedRelationships\":[]}"),
            ["Report/Layout"] = Encoding.Unicode.GetBytes(layout),
        };
        foreach (var (path, content) in resources)
        {
            // These are UTF-8 with no byte-order mark, the same bytes Write puts on disk.
            parts["Report/" + path] = new UTF8Encoding(false).GetBytes(content);
        }

        var types = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"json\" ContentType=\"\" />");
        foreach (var path in parts.Keys.Where(path => !path.EndsWith(".json", StringComparison.Ordinal)))
        {
            // EscapeDataString turns '/' into %2F, so it is turned back to keep the folders. For
            // example, "Report/Layout" becomes "/Report/Layout".
            types.Append($"<Override PartName=\"/{Uri.EscapeDataString(path).Replace("%2F", "/", StringComparison.Ordinal)}\" ContentType=\"\" />");
        }

        // This is added after the override loop, so it never lists itself.
        parts["[Content_Types].xml"] = new UTF8Encoding(false).GetBytes(types.Append("</Types>").ToString());

        // Written beside the template and moved over it, so an open template is never left half-written.
        File.Delete(file + ".tmp");
        // Create mode opens the file with CreateNew. A .tmp left by a failed run would make this
        // throw, which is why it is deleted first.
        using (var archive = ZipFile.Open(file + ".tmp", ZipArchiveMode.Create))
        {
            foreach (var (path, content) in parts)
            {
                using var stream = archive.CreateEntry(path, CompressionLevel.Optimal).Open();
                stream.Write(content);
            }
        }

        // The archive is closed by the using block before this move. Overwrite replaces a template
        // from an earlier build.
        File.Move(file + ".tmp", file, overwrite: true);
    }

    /// <summary>The model as the template's JSON schema, from the same helpers as the TMDL files.</summary>
    private static JsonObject ModelSchema(PowerBiProject project)
    {
        var tables = new JsonArray();
        foreach (var table in project.Tables)
        {
            var columns = new JsonArray();
            foreach (var column in table.Columns)
            {
                var json = new JsonObject { ["name"] = column.Name, ["dataType"] = ModelText.ModelDataType(column.DataType) };
                // An expression takes precedence over the table kind. A calculated column in a
                // calculated table is still written as "calculated".
                if (column.Expression is not null)
                {
                    json["type"] = "calculated";
                    json["isDataTypeInferred"] = false;
                    json["expression"] = Expression(column.Expression);
                }
                else if (table.Kind == TableKinds.Calculated)
                {
                    json["type"] = "calculatedTableColumn";
                    json["isNameInferred"] = true;
                    // A calculated table's columns refer to their source in brackets, e.g.
                    // "[Date]".
                    json["sourceColumn"] = $"[{column.Name}]";
                }
                else
                {
                    json["sourceColumn"] = column.Name;
                }

                Set(json, "formatString", ModelText.FormatString(column));
                json["lineageTag"] = ModelText.LineageTag("column", table.Name, column.Name);
                // summarizeBy is always written, unlike the optional properties passed to Set.
                json["summarizeBy"] = ModelText.SummarizeBy(column);
                Set(json, "isHidden", column.Hidden);
                Set(json, "isKey", column.IsKey);
                Set(json, "sortByColumn", column.SortByColumn);
                Set(json, "displayFolder", column.DisplayFolder);
                columns.Add(json);
            }

            var measures = new JsonArray();
            foreach (var measure in table.Measures)
            {
                var json = new JsonObject { ["name"] = measure.Name, ["expression"] = Expression(measure.Expression) };
                Set(json, "formatString", measure.FormatString);
                Set(json, "displayFolder", measure.DisplayFolder);
                Set(json, "description", measure.Description);
                json["lineageTag"] = ModelText.LineageTag("measure", table.Name, measure.Name);
                measures.Add(json);
            }

            JsonObject source;
            string mode;
            if (table.Kind == TableKinds.Calculated)
            {
                // A calculated table with no expression gets an empty one here rather than
                // failing.
                source = new JsonObject { ["type"] = "calculated", ["expression"] = Expression(table.Expression ?? string.Empty) };
                mode = "import";
            }
            else
            {
                // TmdlWriter.Write, which runs first, has already refused a loaded table without a data source.
                var data = project.DataSource!;
                source = new JsonObject { ["type"] = "m", ["expression"] = Expression(ModelText.BuildLoadQuery(data, table)) };
                // Only "directQuery", in any case, gives directQuery. Every other value, null
                // included, gives import.
                mode = string.Equals(data.Mode, "directQuery", StringComparison.OrdinalIgnoreCase) ? "directQuery" : "import";
            }

            var tableJson = new JsonObject { ["name"] = table.Name, ["lineageTag"] = ModelText.LineageTag("table", table.Name) };
            Set(tableJson, "description", table.Description);
            Set(tableJson, "isHidden", table.Hidden);
            Set(tableJson, "dataCategory", table.IsDateTable ? "Time" : null);
            tableJson["columns"] = columns;
            // Each table has exactly one partition, named after the table.
            tableJson["partitions"] = new JsonArray(new JsonObject { ["name"] = table.Name, ["mode"] = mode, ["source"] = source });
            tableJson["measures"] = measures;
            tables.Add(tableJson);
        }

        var relationships = new JsonArray();
        foreach (var relationship in project.Relationships)
        {
            var json = new JsonObject
            {
                ["name"] = ModelText.LineageTag("relationship", relationship.FromTable, relationship.FromColumn, relationship.ToTable, relationship.ToColumn),
                ["fromTable"] = relationship.FromTable,
                ["fromColumn"] = relationship.FromColumn,
                ["toTable"] = relationship.ToTable,
                ["toColumn"] = relationship.ToColumn,
            };
            // Only "both", in any case, is written. Any other value is left out.
            Set(json, "crossFilteringBehavior", string.Equals(relationship.CrossFilter, "both", StringComparison.OrdinalIgnoreCase) ? "bothDirections" : null);
            // isActive is written only when false.
            if (!relationship.Active)
            {
                json["isActive"] = false;
            }

            relationships.Add(json);
        }

        // The annotation value is text holding a JSON array, e.g. the string ["Sales","Branch"].
        var order = new JsonArray([.. ModelText.QueryTables(project).Select(table => (JsonNode)table.Name)]).ToJsonString();
        return new JsonObject
        {
            ["name"] = Naming.StableGuid("model", project.Name).ToString(),
            ["compatibilityLevel"] = 1550,
            ["model"] = new JsonObject
            {
                ["culture"] = project.Locale.Culture,
                ["dataAccessOptions"] = new JsonObject { ["legacyRedirects"] = true, ["returnErrorValuesAsNull"] = true },
                ["defaultPowerBIDataSourceVersion"] = "powerBI_V3",
                ["sourceQueryCulture"] = "en-US",
                ["tables"] = tables,
                ["relationships"] = relationships,
                ["annotations"] = new JsonArray(
                    new JsonObject { ["name"] = "__PBI_TimeIntelligenceEnabled", ["value"] = "0" },
                    new JsonObject { ["name"] = "PBI_QueryOrder", ["value"] = order }),
            },
        };
    }

    /// <summary>A one-line expression is a string; a longer one is the array of its lines, as Desktop writes it.</summary>
    private static JsonNode Expression(string expression)
    {
        // Trimming first keeps leading or trailing blank lines from turning a one-line expression
        // into an array.
        var lines = ModelText.Lines(expression.Trim());
        return lines.Length == 1 ? JsonValue.Create(lines[0]) : new JsonArray([.. lines.Select(line => (JsonNode)line)]);
    }

    /// <summary>Leaves out a null text and a false flag, as the model's own JSON does.</summary>
    private static void Set(JsonObject json, string name, object? value)
    {
        // Null, false, blank text and values of any other type add nothing. A property already on
        // the object is never removed.
        switch (value)
        {
            case string text when !string.IsNullOrWhiteSpace(text):
                json[name] = text;
                break;
            case true:
                json[name] = true;
                break;
        }
    }

    private static string Fresh(string folder)
    {
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }

        return Directory.CreateDirectory(folder).FullName;
    }

    private static void Write(string file, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Files are UTF-8 with no byte-order mark, matching the template's resource parts.
        File.WriteAllText(file, content, new UTF8Encoding(false));
    }
}
