/*
 * Cleans free-text titles into project names, derives repeatable ids and GUIDs from SHA-256 hashes
 * of joined parts, splits Table[Field] references, and quotes names for DAX. ParseFieldReference
 * undoes the apostrophe doubling that DaxTable applies, so a quoted table name can be parsed back
 * to its raw form. The methods share no state.
 */
using System.Security.Cryptography;
using System.Text;

namespace Eltarel.PowerBi.Model;

/// <summary>
///     Deterministic names and ids.
/// </summary>
public static class Naming
{
    /// <summary>
    /// Besides path characters, this list drops '.', the apostrophe and square brackets; matches
    /// are removed, not replaced.
    /// </summary>
    private static readonly char[] InvalidFileCharacters = ['<', '>', ':', '"', '/', '\\', '|', '?', '*', '.', '\'', '[', ']'];

    public static string ToProjectName(string title)
    {
        ArgumentNullException.ThrowIfNull(title);

        var builder = new StringBuilder(title.Length);
        foreach (var character in title.Trim())
        {
            // Tab and newline count as control characters and are dropped here, so only
            // non-control whitespace, such as a non-breaking space, reaches the line that maps it
            // to ' '.
            if (char.IsControl(character) || Array.IndexOf(InvalidFileCharacters, character) >= 0)
            {
                continue;
            }

            builder.Append(char.IsWhiteSpace(character) ? ' ' : character);
        }

        // Runs of whitespace collapse into single spaces.
        var name = string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // TrimEnd after the cut removes a space left where the 80-character limit falls between
        // two words.
        if (name.Length > 80)
        {
            name = name[..80].TrimEnd();
        }

        // A title made only of listed characters or whitespace, such as "<>", ends up empty and is
        // rejected.
        if (name.Length == 0)
        {
            throw new PowerBiException("name_invalid", "The report name must contain at least one letter or digit.");
        }

        return name;
    }

    /// <summary>
    /// Parts are joined with U+001F so ("ab","c") and ("a","bc") hash differently; the first 10
    /// hash bytes become 20 lowercase hex characters.
    /// </summary>
    public static string StableId(params string[] parts) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001F', parts)))[..10]);

    /// <summary>
    /// Takes the first 16 bytes of the same hash that StableId uses.
    /// </summary>
    public static Guid StableGuid(params string[] parts) => new([.. SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001F', parts))).AsSpan(0, 16)]);

    /// <summary>Splits Table[Field] into its parts.</summary>
    public static (string Table, string? Field) ParseFieldReference(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        var trimmed = reference.Trim();
        var open = trimmed.LastIndexOf('[');
        // Searches for the last '[' so a table name may contain one; open == 0 rejects "[Amount]",
        // which has no table part.
        if (open <= 0 || !trimmed.EndsWith(']'))
        {
            throw new PowerBiException("field_reference_invalid", $"'{reference}' is not a field reference. Write it as Table[Field], for example Sales[Amount].");
        }

        var table = trimmed[..open].Trim();
        var field = trimmed[(open + 1)..^1].Trim();
        // Unquotes a table written as DAX does: "'O''Brien'[Id]" gives table O'Brien and field Id.
        if (table.Length >= 2 && table[0] == '\'' && table[^1] == '\'')
        {
            table = table[1..^1].Replace("''", "'", StringComparison.Ordinal);
        }

        if (table.Length == 0 || field.Length == 0)
        {
            throw new PowerBiException("field_reference_invalid", $"'{reference}' is missing its table or its field name.");
        }

        return (table, field);
    }

    /// <summary>
    /// Always quotes the table and doubles each apostrophe, the inverse of the unquoting in
    /// ParseFieldReference.
    /// </summary>
    public static string DaxTable(string table) => "'" + table.Replace("'", "''", StringComparison.Ordinal) + "'";

    public static string DaxColumn(string table, string column) => DaxTable(table) + "[" + column.Replace("]", "]]", StringComparison.Ordinal) + "]";

    public static string DaxMeasure(string measure) => "[" + measure.Replace("]", "]]", StringComparison.Ordinal) + "]";
}
