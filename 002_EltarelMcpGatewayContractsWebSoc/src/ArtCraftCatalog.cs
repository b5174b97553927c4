/*
 * Holds a fixed catalogue of desktop apps and turns a chosen entry into the argument list that
 * starts its `mcp` server. `ArtCraftCatalogue.Products` is built once, and `Find` picks an entry
 * by name, ignoring case. `BuildArguments` always starts with `mcp`. In live mode it adds the
 * entry's bridge flag and a loopback address. It then adds root and token-file options, depending
 * on the entry's flags and the caller's values.
 */
namespace Eltarel.McpGateway.Contracts.WebSockets;

public sealed record ArtCraftProduct(
    string Name,
    string Category,
    string? BridgeFlag,
    string? BridgeAddress,
    bool FolderRoots = false,
    bool PdfRoot = false)
{
    public string Id => Name.ToLowerInvariant();
    public string Website => $"https://getartcraft.com/apps/{Id}";
    public string Repository => $"https://github.com/storytold/{Id}";

    /// <summary>
    /// The documentation path is picked by exact product name, so "FilmCraft" gives docs/agents.md.
    /// Any name not listed falls through to docs/mcp.md.
    /// </summary>
    public string Documentation => $"{Repository}/blob/main/" + Name switch
    {
        "PhotoCraft" => "docs/control-protocol.md",
        "FilmCraft" or "EffectCraft" => "docs/agents.md",
        "CADCraft" => "docs/control-protocol.md",
        "PdfCraft" or "DeckCraft" => "README.md",
        _ => "docs/mcp.md",
    };

    public string Icon => $"/artcraft/{Id}.png";
    public string Preview => $"/artcraft/{Id}-preview.webp";

    public IReadOnlyList<string> BuildArguments(
        bool live = false,
        string? address = null,
        string? readRoot = null,
        string? writeRoot = null,
        string? tokenFile = null)
    {
        var arguments = new List<string> { "mcp" };
        if (live)
        {
            // Entries without a bridge flag, such as PdfCraft, cannot run live, so asking for live
            // mode throws before any address is checked.
            if (BridgeFlag is null)
            {
                throw new ArgumentException($"{Name} has no documented live bridge.", nameof(live));
            }

            // A blank address falls back to the catalogue default. Every entry that has a bridge
            // flag also has a default address, which the `!` relies on.
            var target = string.IsNullOrWhiteSpace(address) ? BridgeAddress! : address.Trim();
            // The loopback check covers both the caller's address and the catalogue default.
            if (!IsLoopbackAddress(target))
            {
                throw new ArgumentException("Use a loopback host and port (1–65535).", nameof(address));
            }

            arguments.Add(BridgeFlag);
            arguments.Add(target);
        }
        else if (Name == "VectorCraft")
        {
            arguments.Add("--headless");
        }

        // For PDF entries, `readRoot` becomes `--root`, and `writeRoot` is ignored.
        if (PdfRoot && !string.IsNullOrWhiteSpace(readRoot))
        {
            arguments.Add("--root");
            arguments.Add(readRoot.Trim());
        }

        if (FolderRoots)
        {
            if (!string.IsNullOrWhiteSpace(readRoot))
            {
                arguments.Add("--automation-read-root");
                arguments.Add(readRoot.Trim());
            }

            if (!string.IsNullOrWhiteSpace(writeRoot))
            {
                arguments.Add("--automation-write-root");
                arguments.Add(writeRoot.Trim());
            }
        }

        // A token file is passed only to PhotoCraft in live mode. Otherwise it is dropped without
        // error.
        if (Name == "PhotoCraft" && live && !string.IsNullOrWhiteSpace(tokenFile))
        {
            arguments.Add("--control-token-file");
            arguments.Add(tokenFile.Trim());
        }

        return arguments;
    }

    private static bool IsLoopbackAddress(string target)
    {
        // A bare number counts as a port, so "9877" passes while "0" or "70000" fails.
        if (int.TryParse(target, out var port))
        {
            return port is > 0 and <= 65535;
        }

        // Anything else is read as a tcp URI and must name a loopback host with an explicit port.
        // With this unknown scheme, "localhost" alone has port -1 and fails. A path, user info,
        // query or fragment also fails the check.
        return Uri.TryCreate($"tcp://{target}", UriKind.Absolute, out var uri)
            && uri.IsLoopback
            && uri.Port is > 0 and <= 65535
            && uri.AbsolutePath == "/"
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment);
    }
}

public static class ArtCraftCatalogue
{
    /// <summary>
    /// Positional values are name, category, bridge flag, default address and `FolderRoots`. `Find`
    /// returns null when no name matches.
    /// </summary>
    public static IReadOnlyList<ArtCraftProduct> Products { get; } = Array.AsReadOnly<ArtCraftProduct>([
        new("PhotoCraft", "Image editing", "--bridge", "127.0.0.1:7878", true),
        new("VectorCraft", "Vector illustration", "--connect", "127.0.0.1:7979", true),
        new("FilmCraft", "Video editing", "--bridge", "127.0.0.1:9876"),
        new("LightCraft", "Photography & RAW", "--connect", "127.0.0.1:7980"),
        new("PdfCraft", "PDF workbench", null, null, PdfRoot: true),
        new("EffectCraft", "Motion graphics & VFX", "--bridge", "9877"),
        new("DesignCraft", "Page layout & publishing", "--connect", "7979"),
        new("FigCraft", "Interface design", "--attach", "7979"),
        new("WordCraft", "Word processing", "--connect", "127.0.0.1:7981", true),
        new("SoundCraft", "Audio recording & mixing", "--connect", "7801", true),
        new("DeckCraft", "Presentations", "--connect", "7990"),
        new("CADCraft", "CAD & drafting", "--connect", "127.0.0.1:7979"),
        new("GridCraft", "Spreadsheets", "--connect", "7979"),
    ]);

    public static ArtCraftProduct? Find(string name) =>
        Products.FirstOrDefault(product => string.Equals(product.Name, name, StringComparison.OrdinalIgnoreCase));
}
