/*
 * Record pairing a field binding with its visual role and names.
 */
using Eltarel.PowerBi.Model;

namespace Eltarel.PowerBi.Report;

/// <summary>
/// Caption is optional and defaults to null when omitted.
/// </summary>
public sealed record PlacedField(
    FieldBinding Binding,
    VisualRole   Role,
    string       QueryRef,
    string       DisplayName,
    string?      Caption = null);
