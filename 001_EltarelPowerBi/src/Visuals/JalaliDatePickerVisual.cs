/*
 * Builds a complete Power BI custom visual package for a Jalali date filter entirely in memory.
 * BuildFiles reads embedded text resources and puts the GUID and API version into the script. It
 * assembles two JSON files: package.json, which points by resource id to the second file, and that
 * second file, which holds the script, styles, capabilities and a generated icon. BuildPackage
 * zips those files into the pbiviz archive. The icon is a PNG drawn pixel by pixel, with chunk
 * checksums computed by the local CRC-32. Nothing is cached, so each call rebuilds everything from
 * the resources.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Eltarel.PowerBi.Design;

namespace Eltarel.PowerBi.Visuals;

/// <summary>
/// A Jalali (Solar Hijri) date filter, packaged as a Power BI custom visual (pbiviz).
/// </summary>
public static class JalaliDatePickerVisual
{
    public const string Guid = "eltarelJalaliDatePicker7B1E4C9A2D5F4E63A8C1D0F2B3A49586";
    public const string Version = "1.0.0.0";
    public const string ApiVersion = "5.3.0";
    public const string DisplayName = "Eltarel Jalali Date Picker";
    public static string ResourcePath => $"resources/{Guid}.pbiviz.json";

    /// <summary>Every file of a complete .pbiviz package, keyed by its path inside the archive.</summary>
    public static IReadOnlyDictionary<string, string> BuildFiles()
    {
        // Visual and Author are factories rather than shared objects because a JsonNode can belong
        // to only one parent; the same metadata goes into both package and resource, and inserting
        // one instance twice would throw.
        JsonObject Visual() => new()
        {
            ["name"] = "eltarelJalaliDatePicker",
            ["displayName"] = DisplayName,
            ["guid"] = Guid,
            ["visualClassName"] = "Visual",
            ["version"] = Version,
            ["description"] = "Solar Hijri (Jalali) date filter: range picker, large single-date calendar, or masked text input. Touch friendly.",
            ["supportUrl"] = "",
            ["gitHubUrl"] = ""
        };
        JsonObject Author() => new() { ["name"] = "Eltarel", ["email"] = "" };

        // Ordinal replacement of the placeholders keeps the script's GUID and API version
        // identical to the manifest's.
        var source = Read("visual.js").Replace("__GUID__", Guid, StringComparison.Ordinal).Replace("__API__", ApiVersion, StringComparison.Ordinal);
        var package = new JsonObject
        {
            ["visual"] = Visual(),
            ["author"] = Author(),
            ["apiVersion"] = ApiVersion,
            ["style"] = "style/visual.less",
            ["stringResources"] = new JsonObject(),
            ["capabilities"] = JsonNode.Parse(Read("capabilities.json")),
            ["dependencies"] = new JsonObject(),
            ["content"] = new JsonObject
            {
                ["js"] = source,
                ["css"] = BundledFonts.FontFaceCss() + Read("visual.css"),
                ["iconBase64"] = "data:image/png;base64," + Convert.ToBase64String(BuildIcon())
            },
            ["visualEntryPoint"] = ""
        };
        // The manifest reaches the visual through resource id rId0, whose file path must equal the
        // ResourcePath key used for the second archive entry.
        var resource = new JsonObject
        {
            ["version"] = Version,
            ["author"] = Author(),
            ["resources"] = new JsonArray(new JsonObject
            {
                ["resourceId"] = "rId0",
                ["sourceType"] = 5,
                ["file"] = ResourcePath
            }),
            ["visual"] = Visual(),
            ["metadata"] = new JsonObject { ["pbivizjson"] = new JsonObject { ["resourceId"] = "rId0" } }
        };
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["package.json"] = resource.ToJsonString(),
            [ResourcePath] = package.ToJsonString()
        };
    }

    /// <summary>The deliverable: a toolbox-ready pbiviz package, zip-compressed.</summary>
    public static byte[] BuildPackage()
    {
        using var buffer = new MemoryStream();
        // The archive is disposed before ToArray because the zip's central directory is only
        // written on disposal; leaveOpen keeps the buffer readable afterwards.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (path, content) in BuildFiles())
            {
                using var stream = archive.CreateEntry(path, CompressionLevel.Optimal).Open();
                // UTF8Encoding(false) writes the content without a byte-order mark.
                stream.Write(new UTF8Encoding(false).GetBytes(content));
            }
        return buffer.ToArray();
    }

    internal static string ReadSource(string name) => Read(name);

    private static string Read(string name)
    {
        var assembly = typeof(JalaliDatePickerVisual).Assembly;
        // Resource names are this prefix plus the file name, so "visual.js" is looked up as
        // "Eltarel.PowerBi.Visuals.JalaliDatePicker.visual.js"; an absent resource throws instead
        // of yielding empty content.
        var resource = "Eltarel.PowerBi.Visuals.JalaliDatePicker." + name;
        using var stream = assembly.GetManifestResourceStream(resource)
                           ?? throw new InvalidOperationException($"Embedded resource '{resource}' is missing.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A 20×20 PNG calendar icon: a teal header bar and teal day cells on a white frame, transparent around it.
    /// </summary>
    private static byte[] BuildIcon()
    {
        const int size = 20;
        // Each scanline is one filter-type byte followed by 20 RGBA pixels of 4 bytes, so 81 bytes
        // per row and 1620 in all.
        var pixels = new byte[size * (1 + size * 4)];
        for (var y = 0; y < size; y++)
        {
            var row = y * (1 + size * 4);
            // Filter type 0 means the row is stored unfiltered.
            pixels[row] = 0;
            for (var x = 0; x < size; x++)
            {
                var frame = x is >= 2 and <= 17 && y is >= 3 and <= 17;
                var bar = frame && y <= 7;
                // The modulo tests leave 2-pixel cells with 1- or 2-pixel gaps: columns 4–5, 8–9
                // and 12–13 crossed with rows 10–11 and 13–14 give six day cells.
                var day = frame && y is >= 10 and <= 15 && x is >= 4 and <= 15
                          && ((x - 4) % 4) < 2 && ((y - 10) % 3) < 2;
                (int Red, int Green, int Blue, int Alpha) color = bar || day ? (15, 118, 110, 255) : frame ? (255, 255, 255, 255) : (0, 0, 0, 0);
                var offset = row + 1 + x * 4;
                pixels[offset] = (byte)color.Red;
                pixels[offset + 1] = (byte)color.Green;
                pixels[offset + 2] = (byte)color.Blue;
                pixels[offset + 3] = (byte)color.Alpha;
            }
        }

        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Span<byte> header = stackalloc byte[13];
        // The header holds width and height big-endian, bit depth 8 and colour type 6 (RGBA); the
        // remaining zero bytes select deflate, adaptive filtering and no interlacing.
        BinaryPrimitives.WriteInt32BigEndian(header, size);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], size);
        header[8] = 8;
        header[9] = 6;
        WriteChunk(png, "IHDR", header.ToArray());
        using (var compressed = new MemoryStream())
        {
            // The zlib stream must be disposed before the compressed bytes are read, or its final
            // block and checksum are missing.
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(pixels);
            WriteChunk(png, "IDAT", compressed.ToArray());
        }
        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        stream.Write(length);
        var name = Encoding.ASCII.GetBytes(type);
        stream.Write(name);
        stream.Write(data);
        Span<byte> crc = stackalloc byte[4];
        // The chunk CRC covers the type and data but not the length, starting from all ones and
        // inverting the result, which is why the two Crc32 calls are chained.
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(Crc32(0xFFFFFFFF, name), data) ^ 0xFFFFFFFF);
        stream.Write(crc);
    }

    private static uint Crc32(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return crc;
    }
}
