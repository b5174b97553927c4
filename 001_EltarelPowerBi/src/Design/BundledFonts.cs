namespace Eltarel.PowerBi.Design;

/// <summary>
/// Font stacks for Persian text. No font file ships with a report: the chosen family must be installed where the
/// report is viewed, and the fallbacks are faces Windows ships that carry Persian letters.
/// </summary>
public static class BundledFonts
{
    private static readonly string[] Fallbacks = ["Tahoma", "Segoe UI", "Arial", "sans-serif"];

    /// <summary>The Persian families the picker names by their installed faces.</summary>
    private static readonly string[] PersianFamilies = ["IRANSansFaNum", "IRANSans", "Vazirmatn", "Sahel"];

    /// <summary>
    /// The family first, then the fallbacks, each named once: "IRANSansFaNum" gives
    /// "'IRANSansFaNum', 'Tahoma', 'Segoe UI', 'Arial', sans-serif".
    /// </summary>
    public static string Stack(string family)
    {
        var names = new[] { family?.Trim() ?? string.Empty }.Concat(Fallbacks)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return string.Join(", ", names.Select(name => name == "sans-serif" ? name : "'" + name.Replace("'", string.Empty, StringComparison.Ordinal) + "'"));
    }

    /// <summary>
    /// <c>@font-face</c> rules that let the picker's stylesheet name each Persian family and get the face installed
    /// on the viewer's machine.
    /// </summary>
    public static string FontFaceCss() => string.Concat(PersianFamilies.Select(family =>
        $"@font-face {{ font-family: '{family}'; src: local('{family}'); font-display: swap; }}\n"));
}
