/*
 * Turns a visual's field bindings into placed fields with query representations and captions, and
 * builds the JSON expression, literal and property objects a report visual's definition uses.
 * Place maps bound fields role by role and, when given a project, relabels calendar columns of
 * date tables. Expression turns a binding into a column, measure or aggregation reference, and
 * Text, Bool and Number wrap values as literal expressions for the property builders.
 * ContainerObjects and VisualObjects build title and type-specific properties, while SortField and
 * TopNFilter pick fields from an already placed list, so they expect Place's output.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Eltarel.PowerBi.Design;
using Eltarel.PowerBi.Model;

namespace Eltarel.PowerBi.Report;

public static class ReportParts
{
    /// <summary>
    /// Maps each aggregation name, matched case-insensitively, to three things: the numeric code
    /// Expression writes as the aggregation function, the function name Place uses in a
    /// representation, and the caption prefix. "distinctCount" and "count" share the caption "Count
    /// of" but have different codes and function names.
    /// </summary>
    private static readonly Dictionary<string, (int Code, string Function, string Caption)> Aggregations = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sum"] = (0, "Sum", "Sum of"),
        ["average"] = (1, "Avg", "Average of"),
        ["distinctCount"] = (2, "Count", "Count of"),
        ["min"] = (3, "Min", "Min of"),
        ["max"] = (4, "Max", "Max of"),
        ["count"] = (5, "CountNonNull", "Count of"),
    };

    /// <summary>
    /// Persian captions keyed by calendar field name, matched case-sensitively; date-table fields
    /// not listed here keep their own name.
    /// </summary>
    private static readonly Dictionary<string, string> CalendarCaptions = new(StringComparer.Ordinal)
    {
        ["Date"] = "تاریخ",
        ["PersianYear"] = "سال",
        ["PersianMonth"] = "ماه",
        ["PersianMonthNumber"] = "شماره ماه",
        ["PersianDay"] = "روز",
        ["PersianDate"] = "تاریخ",
        ["PersianYearMonth"] = "ماه",
        ["PersianMonthYear"] = "ماه",
        ["PersianQuarter"] = "فصل",
        ["PersianSeason"] = "فصل",
        ["PersianWeekday"] = "روز هفته",
        ["IsWeekend"] = "تعطیل",
    };

    /// <summary>
    /// Lists the only aggregation names Place and Expression accept; both index Aggregations
    /// directly, so any other name throws KeyNotFoundException.
    /// </summary>
    public static IReadOnlyCollection<string> AggregationNames => Aggregations.Keys;

    /// <summary>Gives an unaggregated column of a date table the Persian label
    /// for its calendar field, whatever the table is called</summary>
    public static IReadOnlyList<PlacedField> Place(PowerBiProject project, VisualSpec visual, VisualType type)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Runs the project-free overload first and then rewrites captions only, so
        // representations, roles and order stay as that overload built them.
        return [.. Place(visual, type).Select(field =>
        {
            // Measures and aggregated columns keep their aggregation caption, such as "Sum of
            // Amount".
            if (field.Binding.IsMeasure || field.Binding.Aggregation is not null)
            {
                return field;
            }

            // A table the project can't find yields null, and the field keeps its caption.
            var table = project.FindTable(field.Binding.Table);
            return table?.IsDateTable == true && CalendarCaptions.TryGetValue(field.Binding.Field, out var caption)
                ? field with { Caption = caption }
                : field;
        })];
    }

    public static IReadOnlyList<PlacedField> Place(VisualSpec visual, VisualType type)
    {
        ArgumentNullException.ThrowIfNull(visual);
        ArgumentNullException.ThrowIfNull(type);
        var fields = new List<PlacedField>();
        // Fields come out grouped in the type's role order, then in binding order within each
        // role; bindings keyed by names that aren't roles of the type are never read.
        foreach (var role in type.Roles)
        {
            if (!visual.Bindings.TryGetValue(role.Name, out var roleFields))
            {
                continue;
            }

            foreach (var field in roleFields)
            {
                var representation = field.Table + "." + field.Field;
                var caption = field.Field;
                // An aggregation on a measure is ignored. For table Sales, field Amount and
                // aggregation "sum", the representation becomes "Sum(Sales.Amount)" and the
                // caption "Sum of Amount"; a plain column stays "Sales.Amount" with caption
                // "Amount".
                if (!field.IsMeasure && field.Aggregation is { } aggregation)
                {
                    var definition = Aggregations[aggregation];
                    representation = definition.Function + "(" + representation + ")";
                    caption = definition.Caption + " " + field.Field;
                }

                fields.Add(new PlacedField(field, role, representation, caption));
            }
        }

        return fields;
    }

    public static JsonObject Expression(FieldBinding field, string? alias = null)
    {
        ArgumentNullException.ThrowIfNull(field);
        // Without an alias the reference names the table by entity; with one it points at a source
        // alias declared in a query's From, as TopNFilter does with "c" and "v".
        var source = new JsonObject { ["SourceRef"] = alias is null ? new JsonObject { ["Entity"] = field.Table } : new JsonObject { ["Source"] = alias } };
        // A measure is referenced directly, and any aggregation on it is dropped.
        if (field.IsMeasure)
        {
            return new JsonObject { ["Measure"] = new JsonObject { ["Expression"] = source, ["Property"] = field.Field } };
        }

        var column = new JsonObject { ["Expression"] = source, ["Property"] = field.Field };
        // An aggregated column carries the numeric code from Aggregations, not the function name
        // used in Place's representation.
        return field.Aggregation is null
            ? new JsonObject { ["Column"] = column }
            : new JsonObject { ["Aggregation"] = new JsonObject { ["Expression"] = new JsonObject { ["Column"] = column }, ["Function"] = Aggregations[field.Aggregation].Code } };
    }

    /// <summary>
    /// Single quotes are doubled inside the quoted text, so it's becomes 'it''s'.
    /// </summary>
    public static JsonObject Text(string value) => Literal("'" + value.Replace("'", "''", StringComparison.Ordinal) + "'");

    public static JsonObject Bool(bool value) => Literal(value ? "true" : "false");

    /// <summary>
    /// Formats with at most three decimals, a period separator and a D suffix: 2.5 gives "2.5D",
    /// 1.23456 gives "1.235D", and 3 gives "3D".
    /// </summary>
    public static JsonObject Number(double value) => Literal(value.ToString("0.###", CultureInfo.InvariantCulture) + "D");

    private static JsonObject Literal(string value) => new()
    {
        ["expr"] = new JsonObject { ["Literal"] = new JsonObject { ["Value"] = value } },
    };

    /// <summary>
    /// Wraps a property set in the one-element array shape each object entry uses.
    /// </summary>
    private static JsonArray Properties(JsonObject properties) => [new JsonObject { ["properties"] = properties }];

    public static JsonObject? ContainerObjects(VisualSpec visual, VisualType type)
    {
        ArgumentNullException.ThrowIfNull(visual);
        ArgumentNullException.ThrowIfNull(type);
        // Textboxes get no container title object; their text goes into the general paragraphs
        // built by VisualObjects.
        if (type.Name == "textbox")
        {
            return null;
        }

        // A null, empty or whitespace title hides the title rather than showing blank text.
        return string.IsNullOrWhiteSpace(visual.Title)
            ? new JsonObject { ["title"] = Properties(new JsonObject { ["show"] = Bool(false) }) }
            : new JsonObject { ["title"] = Properties(new JsonObject { ["show"] = Bool(true), ["text"] = Text(visual.Title) }) };
    }

    /// <summary>Builds the visual's property objects, or null when it needs none</summary>
    public static JsonObject? VisualObjects(PowerBiProject project, VisualSpec visual, VisualType type)
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(visual);
        ArgumentNullException.ThrowIfNull(type);
        var objects = new JsonObject();
        var rightToLeft = project.Locale.RightToLeft;

        // Text falls back from Text to Title to an empty string; the fontSize option is used as
        // given and suffixed with pt, so a missing option yields "20pt", and alignment follows the
        // locale direction.
        if (type.Name == "textbox")
        {
            var theme = ThemeCatalog.Find(project.Theme);
            var size = visual.Options.TryGetValue("fontSize", out var textSize) ? textSize : "20";
            objects["general"] = Properties(new JsonObject
            {
                ["paragraphs"] = new JsonArray
                {
                    new JsonObject
                    {
                        ["textRuns"] = new JsonArray
                        {
                            new JsonObject
                            {
                                ["value"] = visual.Text ?? visual.Title ?? string.Empty,
                                ["textStyle"] = new JsonObject
                                {
                                    ["fontFamily"] = BundledFonts.Stack(project.Locale.FontFamily),
                                    ["fontSize"] = size + "pt",
                                    ["fontWeight"] = "bold",
                                    ["color"] = theme.Text,
                                },
                            },
                        },
                        ["horizontalTextAlignment"] = rightToLeft ? "right" : "left",
                    },
                },
            });
        }

        // In right-to-left locales one axis is positioned Right: the category axis for horizontal
        // types, otherwise the value axis.
        if (type.Cartesian && rightToLeft)
        {
            var axis = type.Horizontal ? "categoryAxis" : "valueAxis";
            objects[axis] = Properties(new JsonObject { ["position"] = Text("Right") });
        }

        // A legend is added only when the series role has at least one bound field.
        if (type.Cartesian && visual.Bindings.TryGetValue("series", out var series) && series.Count > 0)
        {
            objects["legend"] = Properties(new JsonObject { ["show"] = Bool(true), ["position"] = Text("Top") });
        }

        if (type.Name == "slicer")
        {
            // Style matching is case-insensitive; "list" maps to Basic, "between" to Between, and
            // any other or missing value to Dropdown.
            var style = (visual.Options.TryGetValue("style", out var sliceStyle) ? sliceStyle : "dropdown").ToLowerInvariant();
            var mode = style switch { "list" => "Basic", "between" => "Between", _ => "Dropdown" };
            objects["data"] = Properties(new JsonObject { ["mode"] = Text(mode) });
        }

        if (type.Name == "jalaliDatePicker")
        {
            // Only "single" and "input", in any case, pass through lowercased; anything else
            // becomes "range". The dark flag comes from the theme id containing "dark", and the
            // font family is the raw locale name, unlike the textbox's bundled font stack.
            var mode = visual.Options.TryGetValue("mode", out var pickerMode) ? pickerMode : "range";
            var theme = ThemeCatalog.Find(project.Theme);
            objects["picker"] = Properties(new JsonObject
            {
                ["mode"] = Text(mode.ToLowerInvariant() is "single" or "input" ? mode.ToLowerInvariant() : "range"),
                ["fontFamily"] = Text(project.Locale.FontFamily),
                ["accentColor"] = Text(theme.Accent),
                ["surfaceColor"] = Text(theme.Surface),
                ["textColor"] = Text(theme.Text),
                ["borderColor"] = Text(theme.Border),
                ["persianDigits"] = Bool(true),
                ["dark"] = Bool(theme.Id.Contains("dark", StringComparison.OrdinalIgnoreCase)),
            });
        }

        // A visual with nothing type-specific, such as a non-Cartesian one in a left-to-right
        // locale that is neither textbox, slicer nor date picker, returns null instead of an empty
        // object.
        return objects.Count == 0 ? null : objects;
    }

    /// <summary>Returns the (field, descending) pair when the visual sorts by a value, else null</summary>
    public static (PlacedField Field, bool Descending)? SortField(VisualSpec visual, IReadOnlyList<PlacedField> placed)
    {
        ArgumentNullException.ThrowIfNull(visual);
        ArgumentNullException.ThrowIfNull(placed);
        // Sorting applies only when a TopN is set or a sort direction is named.
        if (visual.TopN <= 0 && string.IsNullOrWhiteSpace(visual.Sort))
        {
            return null;
        }

        // Only the first measure or aggregated field in placed order is used; with none, there is
        // nothing to sort by and null is returned.
        var value = placed.FirstOrDefault(field => field.Binding.IsMeasure || field.Binding.Aggregation is not null);
        // Anything other than "ascending", including a null Sort when only TopN is set, sorts
        // descending.
        return value is null ? null : (value, !string.Equals(visual.Sort, "ascending", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Pins a categorical visual to its top values with a subquery filter</summary>
    public static (FieldBinding Field, JsonObject Filter)? TopNFilter(VisualSpec visual, IReadOnlyList<PlacedField> placed)
    {
        ArgumentNullException.ThrowIfNull(visual);
        ArgumentNullException.ThrowIfNull(placed);
        if (visual.TopN <= 0)
        {
            return null;
        }

        // Takes the first plain column as the category and the first measure or aggregated column
        // as the ranking value; without both, no filter is built.
        var category = placed.FirstOrDefault(field => !field.Binding.IsMeasure && field.Binding.Aggregation is null);
        var value = placed.FirstOrDefault(field => field.Binding.IsMeasure || field.Binding.Aggregation is not null);
        if (category is null || value is null)
        {
            return null;
        }

        var sameTable = string.Equals(category.Binding.Table, value.Binding.Table, StringComparison.OrdinalIgnoreCase);
        // When the value lives in the category's own table it reads off the same source
        var valueAlias = sameTable ? "c" : "v";
        // The inner query always declares the category table as "c"; the value table is added as
        // "v" only when it differs.
        var from = new JsonArray { new JsonObject { ["Name"] = "c", ["Entity"] = category.Binding.Table, ["Type"] = 0 } };
        if (!sameTable)
        {
            from.Add(new JsonObject { ["Name"] = valueAlias, ["Entity"] = value.Binding.Table, ["Type"] = 0 });
        }
        // The subquery selects just the category column, under the name "field".
        var inner = Expression(category.Binding, "c");
        inner["Name"] = "field";
        var filter = new JsonObject
        {
            ["Version"] = 2,
            ["From"] = new JsonArray
            {
                new JsonObject
                {
                    // The subquery orders category values by the value field and keeps the first
                    // TopN; its order direction is fixed and does not follow visual.Sort.
                    ["Name"] = "subquery",
                    ["Expression"] = new JsonObject
                    {
                        ["Subquery"] = new JsonObject
                        {
                            ["Query"] = new JsonObject
                            {
                                ["Version"] = 2,
                                ["From"] = from,
                                ["Select"] = new JsonArray { inner },
                                ["OrderBy"] = new JsonArray { new JsonObject { ["Direction"] = 2, ["Expression"] = Expression(value.Binding, valueAlias) } },
                                ["Top"] = visual.TopN,
                            },
                        },
                    },
                    ["Type"] = 2,
                },
                new JsonObject { ["Name"] = "c", ["Entity"] = category.Binding.Table, ["Type"] = 0 },
            },
            ["Where"] = new JsonArray
            {
                new JsonObject
                {
                    // The outer filter declares "c" again in its own From and keeps only category
                    // values found in the subquery result.
                    ["Condition"] = new JsonObject
                    {
                        ["In"] = new JsonObject
                        {
                            ["Expressions"] = new JsonArray { Expression(category.Binding, "c") },
                            ["Table"] = new JsonObject { ["SourceRef"] = new JsonObject { ["Source"] = "subquery" } },
                        },
                    },
                },
            },
        };
        // Returns the category binding alongside the filter, since the filter constrains that
        // column.
        return (category.Binding, filter);
    }
}
