/*
 * Holds one theme's identity, description and color strings as an immutable record with
 * value-based equality.
 */
using System.Collections.Generic;

namespace Eltarel.PowerBi.Design;

/// <summary>
/// Record equality compares DataColors by list reference, so equal colors in separate lists differ.
/// </summary>
public sealed record ThemeTokens(
    string Id,
    string DisplayName,
    string Description,
    string PageBackground,
    string Surface,
    string Border,
    string Text,
    string MutedText,
    string Accent,
    string Good,
    string Bad,
    string Neutral,
    IReadOnlyList<string> DataColors);
