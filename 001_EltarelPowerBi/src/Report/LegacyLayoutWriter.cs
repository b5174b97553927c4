/*
 * Turns a report project into the legacy Power BI layout JSON: a resource package list, one
 * section per page holding one visual container per visual, and a report-level config. Write walks
 * the pages in list order and hands each visual, with its position in the page's list, to
 * WriteVisual. WriteVisual builds the visual's query from the fields ReportParts places on it,
 * then wraps it with position, formatting objects and an optional TopN filter. Several nested
 * objects (report config, page config and filters, visual config and filters) are embedded as
 * serialized JSON strings rather than as objects.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Eltarel.PowerBi.Model;
using Eltarel.PowerBi.Visuals;

namespace Eltarel.PowerBi.Report;

public static class LegacyLayoutWriter
{
    private const string LayoutVersion = "5.37";

    /// <summary>
    /// Throws on a null project; includeDatePicker only adds a second resource package and does not
    /// touch any page or visual.
    /// </summary>
    public static JsonObject Write(PowerBiProject project, bool includeDatePicker)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The theme package is always the first entry, and its item name must match the
        // customTheme name set in the config below.
        var resources = new JsonArray();
        resources.Add(new JsonObject
        {
            ["resourcePackage"] = new JsonObject
            {
                ["name"] = "RegisteredResources",
                ["type"] = 1,
                ["items"] = new JsonArray(new JsonObject
                {
                    ["type"] = 201,
                    ["path"] = "EltarelTheme.json",
                    ["name"] = "EltarelTheme.json"
                }),
                ["disabled"] = false
            }
        });
        if (includeDatePicker)
        {
            // The visual's Guid constant names both the package and its item, and the item path is
            // that Guid plus ".pbiviz.json".
            const string id = JalaliDatePickerVisual.Guid;
            resources.Add(new JsonObject
            {
                ["resourcePackage"] = new JsonObject
                {
                    ["name"] = id,
                    ["type"] = 0,
                    ["items"] = new JsonArray(new JsonObject { ["type"] = 5, ["path"] = id + ".pbiviz.json", ["name"] = id }),
                    ["disabled"] = false
                }
            });
        }

        var sections = new JsonArray();
        // Each section's ordinal is the page's list index, and activeSectionIndex below is 0, so
        // the first page in the list opens first.
        for (var page = 0; page < project.Pages.Count; page++)
        {
            var spec = project.Pages[page];
            var visuals = new JsonArray();
            for (var i = 0; i < spec.Visuals.Count; i++)
            {
                // The visual's list index is passed on because WriteVisual derives its z order and
                // tab order from it.
                visuals.Add(WriteVisual(project, spec.Visuals[i], i));
            }

            // A hidden page gets a config string carrying visibility 1, and any other page gets
            // "{}"; filters is always the empty array as text.
            sections.Add(new JsonObject
            {
                ["name"] = spec.Name,
                ["displayName"] = spec.DisplayName,
                ["filters"] = "[]",
                ["ordinal"] = page,
                ["visualContainers"] = visuals,
                ["config"] = spec.Hidden ? "{\"visibility\":1}" : "{}",
                ["displayOption"] = 1,
                ["width"] = spec.Width,
                ["height"] = spec.Height
            });
        }

        // LayoutVersion is written both as the report version and as the custom theme's version.
        var config = new JsonObject
        {
            ["version"] = LayoutVersion,
            ["themeCollection"] = new JsonObject
            {
                ["customTheme"] = new JsonObject { ["name"] = "EltarelTheme.json", ["version"] = LayoutVersion, ["type"] = 1 }
            },
            ["activeSectionIndex"] = 0,
            ["defaultDrillFilterOtherVisuals"] = true,
            ["settings"] = new JsonObject { ["useStylableVisualContainerHeader"] = true, ["useEnhancedTooltips"] = true }
        };
        // Power BI expects the report `config` to arrive as a string, not as an object.
        return new JsonObject
        {
            ["id"] = 0,
            ["resourcePackages"] = resources,
            ["sections"] = sections,
            ["config"] = config.ToJsonString(),
            ["layoutOptimization"] = 0
        };
    }

    /// <summary>
    /// Without bound fields the visual gets no projections, query or column properties, only its
    /// objects, container objects and the drill flag.
    /// </summary>
    private static JsonObject WriteVisual(PowerBiProject project, VisualSpec visual, int index)
    {
        var type = VisualCatalog.Find(visual.Type);
        var bound = ReportParts.Place(project, visual, type);
        // The index is scaled by 1000 and used as both z and tabOrder, so later visuals stack
        // above earlier ones; for example, index 3 gives 3000.
        var z = index * 1_000;

        var singleVisual = new JsonObject { ["visualType"] = type.Native };
        if (bound.Count > 0)
        {
            // Aliases are assigned per table in first-seen order and ignore case; fields from
            // Sales, Date and sales give t0 for Sales, t1 for Date, and only two From entries.
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var from = new JsonArray();
            foreach (var field in bound)
            {
                if (!aliases.ContainsKey(field.Binding.Table))
                {
                    var alias = "t" + aliases.Count.ToString(CultureInfo.InvariantCulture);
                    aliases[field.Binding.Table] = alias;
                    from.Add(new JsonObject { ["Name"] = alias, ["Entity"] = field.Binding.Table, ["Type"] = 0 });
                }
            }

            var projections = new JsonObject();
            var select = new JsonArray();
            // Projections are grouped under each role's native name, in bound order, and each
            // field adds one Select expression named by its QueryRef.
            foreach (var field in bound)
            {
                if (projections[field.Role.Native] is not JsonArray role)
                {
                    role = new JsonArray();
                    projections[field.Role.Native] = role;
                }

                role.Add(new JsonObject { ["queryRef"] = field.QueryRef });
                // This lookup finds an alias because the first loop registered the table of every
                // bound field.
                var expression = ReportParts.Expression(field.Binding, aliases[field.Binding.Table]);
                expression["Name"] = field.QueryRef;
                expression["NativeReferenceName"] = field.DisplayName;
                select.Add(expression);
            }

            var query = new JsonObject { ["Version"] = 2, ["From"] = from, ["Select"] = select };
            // OrderBy uses direction 2 for descending and 1 otherwise, and builds its expression
            // with the same alias map as Select.
            if (ReportParts.SortField(visual, bound) is (var orderField, var descending))
            {
                query["OrderBy"] = new JsonArray(new JsonObject
                {
                    ["Direction"] = descending ? 2 : 1,
                    ["Expression"] = ReportParts.Expression(orderField.Binding, aliases[orderField.Binding.Table])
                });
            }

            singleVisual["projections"] = projections;
            singleVisual["prototypeQuery"] = query;

            var columnProperties = new JsonObject();
            // Only fields with a caption get a displayName override; columnProperties is left out
            // entirely when none have one.
            foreach (var field in bound.Where(field => field.Caption is not null))
            {
                columnProperties[field.QueryRef] = new JsonObject { ["displayName"] = field.Caption };
            }

            if (columnProperties.Count > 0)
            {
                singleVisual["columnProperties"] = columnProperties;
            }
        }

        // Objects and container objects are attached only when ReportParts returns them.
        var objects = ReportParts.VisualObjects(project, visual, type);
        if (objects is not null)
        {
            singleVisual["objects"] = objects;
        }

        var vcObjects = ReportParts.ContainerObjects(visual, type);
        if (vcObjects is not null)
        {
            singleVisual["vcObjects"] = vcObjects;
        }

        singleVisual["drillFilterOtherVisuals"] = true;

        // The position is written here and again on the outer container, with the same z used as
        // tabOrder.
        var config = new JsonObject
        {
            ["name"] = visual.Name,
            ["layouts"] = new JsonArray(new JsonObject
            {
                ["id"] = 0,
                ["position"] = new JsonObject
                {
                    ["x"] = visual.X, ["y"] = visual.Y, ["z"] = z,
                    ["width"] = visual.Width, ["height"] = visual.Height, ["tabOrder"] = z
                }
            }),
            ["singleVisual"] = singleVisual
        };

        // The filters array is serialized even when empty, giving "[]". A TopN filter gets a name
        // derived from the visual name, and its expression is built without a table alias.
        var filters = new JsonArray();
        if (ReportParts.TopNFilter(visual, bound) is { } topN)
        {
            filters.Add(new JsonObject
            {
                ["name"] = Naming.StableId("filter", visual.Name),
                ["expression"] = ReportParts.Expression(topN.Field),
                ["filter"] = topN.Filter,
                ["type"] = "TopN",
                ["howCreated"] = 1
            });
        }

        return new JsonObject
        {
            ["x"] = visual.X, ["y"] = visual.Y, ["z"] = z,
            ["width"] = visual.Width, ["height"] = visual.Height,
            ["config"] = config.ToJsonString(),
            ["filters"] = filters.ToJsonString(),
            ["tabOrder"] = z
        };
    }
}
