using Eltarel.PowerBi.Model;

namespace Eltarel.PowerBi.Design;

/// <summary>
/// Money in Iranian reports: the source stores rials or tomans, the manager reads tomans or rials, scaled to
/// thousands, millions or billions. One toman is ten rials.
/// </summary>
public static class CurrencyFormat
{
    /// <summary>
    /// Wraps a DAX expression so that it yields the display unit: rials shown as tomans are divided by ten, tomans
    /// shown as rials multiplied by ten; the same unit leaves the expression as it is.
    /// </summary>
    public static string Convert(CurrencySpec currency, string expression)
    {
        ArgumentNullException.ThrowIfNull(currency);
        ArgumentNullException.ThrowIfNull(expression);
        return (currency.Source, currency.Display) switch
        {
            ("rial", "toman") => $"( {expression.Trim()} ) / 10",
            ("toman", "rial") => $"( {expression.Trim()} ) * 10",
            _ => expression,
        };
    }

    /// <summary>
    /// A format string whose trailing commas divide by a thousand each, followed by the scale and unit when the unit
    /// is shown: million tomans give <c>#,0.0,, "میلیون تومان"</c>.
    /// </summary>
    public static string FormatString(CurrencySpec currency)
    {
        ArgumentNullException.ThrowIfNull(currency);
        var (number, scale) = currency.Scale switch
        {
            "thousand" => ("#,0.0,", "هزار "),
            "million" => ("#,0.0,,", "میلیون "),
            "billion" => ("#,0.0,,,", "میلیارد "),
            _ => ("#,0", string.Empty),
        };
        var unit = currency.Display == "rial" ? "ریال" : "تومان";
        return currency.ShowUnit ? $"{number} \"{scale}{unit}\"" : number;
    }
}
