/*
 * Holds four fixed sets of theme tokens, finds one by id, and turns the theme a project names into
 * a Power BI theme JSON document. Build resolves the project's theme through Find, so an unknown
 * id throws before any JSON is made. It then takes one font stack and a text alignment from the
 * project locale. Both the top-level theme keys and a visualStyles block are filled from the same
 * tokens. Each call returns a new JsonObject tree.
 */
namespace Eltarel.PowerBi.Design;

using System.Text.Json.Nodes;
using Eltarel.PowerBi.Model;

/// <summary>
/// The shipped themes. Management audiences get one design language: neutral
/// surfaces, a single accent, semantic good/bad colours, and no theme
/// picker knobs beyond these four.
/// </summary>
public static class ThemeCatalog
{
    /// <summary>
    /// This is the id of the first entry in All, so Find(DefaultTheme) always returns the light
    /// theme.
    /// </summary>
    public const string DefaultTheme = "eltarel-light";

    /// <summary>
    /// The list is built once, when the class is first used. Its order is also the order of the ids
    /// in Find's error message. Every entry passes eight data colours.
    /// </summary>
    public static IReadOnlyList<ThemeTokens> All { get; } =
    [
        // Light: soft grey page under white cards, high content contrast.
        new(
            DefaultTheme, "نمونه روشن",
            "Light surfaces on a soft grey page, teal accent. The default for management dashboards.",
            "#F3F5F9", "#FFFFFF", "#E3E8EF", "#111827", "#6B7280",
            "#0F766E", "#16A34A", "#DC2626", "#D97706",
            ["#0F766E", "#2563EB", "#F59E0B", "#DB2777", "#7C3AED", "#0891B2", "#65A30D", "#EA580C"]),

        // Dark: for wall displays and control rooms.
        new(
            "eltarel-dark", "نمونه تیره",
            "Dark surfaces for wall displays and control rooms.",
            "#0B1220", "#131C2E", "#243049", "#F1F5F9", "#94A3B8",
            "#2DD4BF", "#4ADE80", "#F87171", "#FBBF24",
            ["#2DD4BF", "#60A5FA", "#FBBF24", "#F472B6", "#A78BFA", "#22D3EE", "#A3E635", "#FB923C"]),

        // Navy/gold, restrained, reads like a statement.
        new(
            "eltarel-finance", "نمونه مالی",
            "Navy and gold, restrained, for financial statements.",
            "#F5F6F8", "#FFFFFF", "#DCE1E8", "#0F1E3D", "#5B6B85",
            "#1E3A8A", "#15803D", "#B91C1C", "#B45309",
            ["#1E3A8A", "#B8860B", "#0E7490", "#7F1D1D", "#475569", "#166534", "#6D28D9", "#9A3412"]),

        // Warm, high contrast, for stock screens.
        new(
            "eltarel-warehouse", "نمونه انبار",
            "Warm, high-contrast palette for stock and inventory screens.",
            "#F6F4F0", "#FFFFFF", "#E5DFD3", "#1C1917", "#78716C",
            "#C2410C", "#15803D", "#B91C1C", "#CA8A04",
            ["#C2410C", "#0F766E", "#CA8A04", "#1D4ED8", "#7E22CE", "#4D7C0F", "#BE185D", "#57534E"])
    ];

    public static ThemeTokens Find(string id)
    {
        // Ids compare without regard to case, so "Eltarel-Dark" finds the dark theme. Ids must
        // stay unique ignoring case, or the later entry can never be found.
        ThemeTokens? theme = All.FirstOrDefault(theme => string.Equals(theme.Id, id, StringComparison.OrdinalIgnoreCase));
        // A missing id throws rather than returning null. With the shown list the message ends
        // "Available themes: eltarel-light, eltarel-dark, eltarel-finance, eltarel-warehouse." A
        // null id matches no entry and appears as an empty name between the quotes.
        return theme ?? throw new PowerBiException("theme_unknown", $"Theme '{id}' does not exist. Available themes: {string.Join(", ", All.Select(theme => theme.Id))}.");
    }

    /// <summary>
    /// Build a Power BI theme document. It carries both the simple theme block
    /// (name, dataColors, background, foreground, tableAccent, semantic colours)
    /// and a visualStyles block that realises the tokens under the style presets.
    /// </summary>
    public static JsonObject Build(PowerBiProject project)
    {
        // This check runs before project.Theme and project.Locale are read, so a null project
        // fails here and not with a null dereference.
        ArgumentNullException.ThrowIfNull(project);
        // An unknown theme stops Build here with a PowerBiException, and no part of the document
        // is built.
        ThemeTokens tokens = Find(project.Theme);
        // This one font string feeds every fontFamily and fontFace below, so all text in the theme
        // shares one family.
        string font = BundledFonts.Stack(project.Locale.FontFamily);
        // Only the visual title alignment depends on this. A right-to-left locale gives "right",
        // and any other locale gives "left".
        string align = project.Locale.RightToLeft ? "right" : "left";

        // visualStyles properties need a colour wrapped as {"solid":{"color":...}}. The top-level
        // theme keys in the document below take plain colour strings instead.
        JsonObject Solid(string color) => new() { ["solid"] = new JsonObject { ["color"] = color } };

        // This is the default container style for every visual. It sets a bold 12pt title in the
        // text colour, a fully opaque surface background, a border with radius 12, no drop shadow,
        // and padding of 8 vertical and 10 horizontal.
        JsonObject page = new()
        {
            ["title"] = new JsonArray(new JsonObject
            {
                ["show"] = true, ["fontFamily"] = font, ["fontSize"] = 12, ["bold"] = true,
                ["alignment"] = align, ["fontColor"] = Solid(tokens.Text)
            }),
            ["background"] = new JsonArray(new JsonObject { ["show"] = true, ["color"] = Solid(tokens.Surface), ["transparency"] = 0 }),
            ["border"] = new JsonArray(new JsonObject { ["show"] = true, ["color"] = Solid(tokens.Border), ["radius"] = 12 }),
            ["dropShadow"] = new JsonArray(new JsonObject { ["show"] = false }),
            ["padding"] = new JsonArray(new JsonObject { ["top"] = 8, ["bottom"] = 8, ["left"] = 10, ["right"] = 10 })
        };

        // Keys are the visual type, then the style preset, and "*" matches any of them. Card
        // labels use size 26 in the accent colour, which matches the callout text class. tableEx
        // and pivotTable each call GridStyle separately because a JsonNode can belong to only one
        // parent. Sharing one object would throw InvalidOperationException.
        JsonObject visualStyles = new()
        {
            ["*"] = new JsonObject
            {
                ["*"] = page
            },
            ["page"] = new JsonObject
            {
                ["*"] = new JsonObject
                {
                    ["background"] = new JsonArray(new JsonObject { ["color"] = Solid(tokens.PageBackground), ["transparency"] = 0 }),
                    ["outspace"] = new JsonArray(new JsonObject { ["color"] = Solid(tokens.PageBackground), ["transparency"] = 0 })
                }
            },
            ["card"] = new JsonObject
            {
                ["*"] = new JsonObject
                {
                    ["labels"] = new JsonArray(new JsonObject
                    {
                        ["fontSize"] = 26, ["fontFamily"] = font, ["color"] = Solid(tokens.Accent)
                    }),
                    ["categoryLabels"] = new JsonArray(new JsonObject { ["show"] = false })
                }
            },
            ["textbox"] = new JsonObject
            {
                ["*"] = new JsonObject
                {
                    ["background"] = new JsonArray(new JsonObject { ["show"] = false }),
                    ["border"] = new JsonArray(new JsonObject { ["show"] = false }),
                    ["title"] = new JsonArray(new JsonObject { ["show"] = false })
                }
            },
            ["slicer"] = new JsonObject
            {
                ["*"] = new JsonObject
                {
                    ["header"] = new JsonArray(new JsonObject { ["show"] = false }),
                    ["items"] = new JsonArray(new JsonObject { ["fontFamily"] = font, ["textSize"] = 11, ["fontColor"] = Solid(tokens.Text) })
                }
            },
            ["tableEx"] = new JsonObject { ["*"] = GridStyle(tokens, font, Solid) },
            ["pivotTable"] = new JsonObject { ["*"] = GridStyle(tokens, font, Solid) }
        };

        // The dataColors strings become JsonNode values through the implicit string conversion.
        // The gradient keys use the accent colour for maximum, neutral for center and the border
        // colour for minimum.
        JsonObject document = new()
        {
            ["name"] = tokens.DisplayName,
            ["dataColors"] = new JsonArray(tokens.DataColors.Select(color => (JsonNode)color).ToArray()),
            ["background"] = tokens.Surface,
            ["foreground"] = tokens.Text,
            ["tableAccent"] = tokens.Accent,
            ["good"] = tokens.Good,
            ["neutral"] = tokens.Neutral,
            ["bad"] = tokens.Bad,
            ["maximum"] = tokens.Accent,
            ["center"] = tokens.Neutral,
            ["minimum"] = tokens.Border,
            ["textClasses"] = new JsonObject
            {
                ["callout"] = new JsonObject { ["fontSize"] = 26, ["fontFace"] = font, ["color"] = tokens.Accent },
                ["title"] = new JsonObject { ["fontSize"] = 12, ["fontFace"] = font, ["color"] = tokens.Text },
                ["header"] = new JsonObject { ["fontSize"] = 11, ["fontFace"] = font, ["color"] = tokens.Text },
                ["label"] = new JsonObject { ["fontSize"] = 10, ["fontFace"] = font, ["color"] = tokens.MutedText }
            },
            ["visualStyles"] = visualStyles
        };

        // GridStyle is declared after this return, which is legal for a local function. It is
        // static, so it takes the tokens, font and Solid as parameters instead of capturing them.
        // Each header uses the surface colour on an accent band, and the row colours alternate
        // between surface and page background.
        return document;

        // Grids get a header band in the accent colour and rows that alternate
        // between the surface and page colours.
        static JsonObject GridStyle(ThemeTokens tokens, string font, Func<string, JsonObject> solid) => new()
        {
            ["columnHeaders"] = new JsonArray(new JsonObject
            {
                ["fontFamily"] = font, ["fontSize"] = 10, ["bold"] = true,
                ["fontColor"] = solid(tokens.Surface), ["backColor"] = solid(tokens.Accent)
            }),
            ["values"] = new JsonArray(new JsonObject
            {
                ["fontFamily"] = font, ["fontSize"] = 10,
                ["fontColorPrimary"] = solid(tokens.Text), ["backColorPrimary"] = solid(tokens.Surface),
                ["fontColorSecondary"] = solid(tokens.Text), ["backColorSecondary"] = solid(tokens.PageBackground)
            }),
            ["grid"] = new JsonArray(new JsonObject { ["gridVertical"] = false, ["rowPadding"] = 6 })
        };
    }
}
