using Eltarel.PowerBi.Visuals;

namespace Eltarel.PowerBi.Report;

/// <summary>
/// Custom visuals the library ships and embeds in every report that uses them.
/// </summary>
public static class EmbeddedVisuals
{
    public static class JalaliDatePicker
    {
        /// <summary>A custom visual is stored in the layout under its guid.</summary>
        public const string VisualType = JalaliDatePickerVisual.Guid;
    }
}
