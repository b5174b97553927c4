// Stand-in for Power BI Report Server's REST API v2.0, for development and tests; it is not the real server.
// It keeps folders and Power BI reports in memory and serves only the calls Eltarel.PowerBi's ReportServerClient
// makes, under /reports/api/v2.0/, so a client built with the portal URL http://host:port/reports works against it.

using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

/// <summary>Builds the stand-in web application with an empty in-memory catalog (only the root folder "/").</summary>
public static class ReportServerStandIn
{
    /// <summary>Every call is served under this prefix; anything else answers 404.</summary>
    public const string ApiPrefix = "/reports/api/v2.0/";

    private const string FolderType = "Folder";
    private const string ReportType = "PowerBIReport";

    /// <summary>
    ///     An entity set, then optionally a key in parentheses (an OData string literal <c>Path='...'</c> with quotes
    ///     doubled, or a bare id), then optionally one navigation segment. Matched against the percent-decoded path.
    /// </summary>
    private static readonly Regex Resource = new(
        @"^(?<set>[A-Za-z]+)(?:\((?:Path='(?<path>(?:[^']|'')*)'|(?<id>[^()'/]+))\))?(?:/(?<nav>[A-Za-z]+))?$",
        RegexOptions.CultureInvariant);

    /// <summary>Answers are JSON for programs, not HTML, so quotes and non-ASCII names are written as they are.</summary>
    private static readonly JsonSerializerOptions JsonOut = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>An M call <c>Sql.Database("server", "database"</c>; M doubles quotes inside its string literals.</summary>
    private static readonly Regex SqlDatabase = new(
        @"Sql\.Database\(\s*""(?<server>(?:[^""]|"""")*)""\s*,\s*""(?<database>(?:[^""]|"""")*)""",
        RegexOptions.CultureInvariant);

    /// <summary>
    ///     Builds, but does not start, the application. Arguments go to <see cref="WebApplication.CreateBuilder(string[])" />,
    ///     so <c>--urls http://127.0.0.1:0</c> works.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // .pbix files can be large and base64 adds a third; Kestrel's default limit is 30 MB.
        builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = 1L << 30);
        var app = builder.Build();

        var catalog = new Catalog("Power BI Report Server (stand-in)", "15.0.0.0");
        app.Run(context => HandleAsync(context, catalog));
        return app;
    }

    private static async Task HandleAsync(HttpContext context, Catalog catalog)
    {
        // Kestrel keeps %2F undecoded in Request.Path, so the raw target is parsed here instead: the query is cut off
        // before decoding, so an escaped '?' inside a path stays part of it.
        var raw = context.Features.Get<IHttpRequestFeature>()?.RawTarget ?? context.Request.Path.ToString();
        var query = raw.IndexOf('?', StringComparison.Ordinal);
        var target = query < 0 ? raw : raw[..query];
        var match = target.StartsWith(ApiPrefix, StringComparison.Ordinal)
            ? Resource.Match(Uri.UnescapeDataString(target[ApiPrefix.Length..]))
            : Match.Empty;

        if (!match.Success)
        {
            await WriteErrorAsync(context, 404, "NotFound", $"The stand-in does not serve {raw}.");
            return;
        }

        var set = match.Groups["set"].Value;
        var nav = match.Groups["nav"].Success ? match.Groups["nav"].Value : null;
        var path = match.Groups["path"].Success ? NormalisePath(match.Groups["path"].Value.Replace("''", "'", StringComparison.Ordinal)) : null;
        // A key that is not a GUID becomes Guid.Empty, which no item has, so it answers 404.
        Guid? id = null;
        if (match.Groups["id"].Success)
        {
            id = Guid.TryParse(match.Groups["id"].Value, out var parsed) ? parsed : Guid.Empty;
        }
        var hasKey = path is not null || id is not null;

        var (status, body) = (context.Request.Method, set, nav) switch
        {
            ("GET", "System", null) when !hasKey => catalog.System(),
            ("GET", "Folders", "CatalogItems") when path is not null => catalog.ListChildren(path),
            ("GET", "CatalogItems", null) when path is not null => catalog.Find(path),
            ("POST", "CatalogItems", null) when !hasKey => catalog.CreateReport(await ReadBodyAsync(context)),
            ("PUT", "CatalogItems", null) when id is not null => catalog.ReplaceReport(id.Value, await ReadBodyAsync(context)),
            ("POST", "Folders", null) when !hasKey => catalog.CreateFolder(await ReadBodyAsync(context)),
            ("GET", "PowerBIReports", "DataSources") when path is not null => catalog.ListDataSources(path),
            ("PATCH", "PowerBIReports", "DataSources") when id is not null => catalog.UpdateDataSources(id.Value, await ReadBodyAsync(context)),
            _ => Error(404, "NotFound", $"The stand-in does not serve {context.Request.Method} {raw}.")
        };

        context.Response.StatusCode = status;
        if (body is not null)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(body.ToJsonString(JsonOut));
        }
    }

    /// <summary>The request body as JSON, or null when it is empty or does not parse (the handlers answer 400 then).</summary>
    private static async Task<JsonNode?> ReadBodyAsync(HttpContext context)
    {
        try
        {
            return await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static Task WriteErrorAsync(HttpContext context, int status, string code, string message)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        return context.Response.WriteAsync(Error(status, code, message).Body!.ToJsonString(JsonOut));
    }

    /// <summary>An OData error body: {"error":{"code","message"}}.</summary>
    private static (int Status, JsonNode? Body) Error(int status, string code, string message) =>
        (status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });

    /// <summary>Catalog paths are rooted and have no trailing slash, except the root "/" itself.</summary>
    private static string NormalisePath(string path) => path.Length > 1 ? path.TrimEnd('/') : path;

    private static string ParentOf(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash <= 0 ? "/" : path[..slash];
    }

    private static string? StringOf(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>A folder or name segment: not empty, no slash.</summary>
    private static bool IsValidName(string? name) => !string.IsNullOrWhiteSpace(name) && !name.Contains('/', StringComparison.Ordinal);

    /// <summary>
    ///     Reads the data sources of an uploaded .pbix/.pbit: every distinct Sql.Database("server", "database") in the
    ///     strings of its DataModelSchema entry (UTF-16LE JSON). Content that is not a zip, or has no readable schema,
    ///     has no data sources.
    /// </summary>
    private static List<DataSource> ReadDataSources(byte[] content)
    {
        var texts = new List<string>();
        try
        {
            using var zip = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
            var entry = zip.GetEntry("DataModelSchema");
            if (entry is null)
            {
                return [];
            }

            using var reader = new StreamReader(entry.Open(), Encoding.Unicode, detectEncodingFromByteOrderMarks: true);
            using var schema = JsonDocument.Parse(reader.ReadToEnd());
            CollectStrings(schema.RootElement, texts);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or JsonException)
        {
            return [];
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sources = new List<DataSource>();
        foreach (Match call in texts.SelectMany(text => SqlDatabase.Matches(text)))
        {
            var server = call.Groups["server"].Value.Replace("\"\"", "\"", StringComparison.Ordinal);
            var database = call.Groups["database"].Value.Replace("\"\"", "\"", StringComparison.Ordinal);
            if (seen.Add(server + "\0" + database))
            {
                sources.Add(new DataSource(Guid.NewGuid(), server, database));
            }
        }

        return sources;
    }

    /// <summary>Every string in the document; an array of strings (an M expression split into lines) is also taken joined.</summary>
    private static void CollectStrings(JsonElement element, List<string> texts)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                texts.Add(element.GetString()!);
                break;
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    CollectStrings(property.Value, texts);
                }

                break;
            case JsonValueKind.Array:
                if (element.GetArrayLength() > 0 && element.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String))
                {
                    texts.Add(string.Join('\n', element.EnumerateArray().Select(item => item.GetString())));
                    break;
                }

                foreach (var item in element.EnumerateArray())
                {
                    CollectStrings(item, texts);
                }

                break;
        }
    }

    private sealed class CatalogItem(Guid id, string name, string path, string type)
    {
        public Guid Id { get; } = id;
        public string Name { get; } = name;
        public string Path { get; } = path;
        public string Type { get; } = type;
        public byte[] Content { get; set; } = [];
        public List<DataSource> DataSources { get; set; } = [];

        public JsonObject ToJson() => new() { ["Id"] = Id.ToString(), ["Name"] = Name, ["Path"] = Path, ["Type"] = Type };
    }

    private sealed class DataSource(Guid id, string server, string database)
    {
        public Guid Id { get; } = id;
        public string AuthType { get; set; } = "Windows";
        public string Username { get; set; } = string.Empty;
        public string Secret { get; set; } = string.Empty;

        public JsonObject ToJson() => new()
        {
            ["Id"] = Id.ToString(),
            ["ConnectionString"] = server + ";" + database,
            ["DataModelDataSource"] = new JsonObject
            {
                ["Type"] = "Import",
                ["Kind"] = "SQL",
                ["AuthType"] = AuthType,
                ["Username"] = Username,
                ["Secret"] = Secret,
                ["ModelConnectionString"] = new JsonObject
                {
                    ["protocol"] = "tds", ["address"] = new JsonObject { ["server"] = server, ["database"] = database }
                }.ToJsonString(JsonOut)
            }
        };
    }

    /// <summary>
    ///     The in-memory catalog. Paths compare ordinally ignoring case, so "/Sales" and "/sales" are one item (a choice
    ///     of this stand-in). Every method answers a status and an optional JSON body.
    /// </summary>
    private sealed class Catalog
    {
        private readonly Lock _gate = new();
        private readonly Dictionary<string, CatalogItem> _byPath = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, CatalogItem> _byId = [];
        private readonly string _productName;
        private readonly string _productVersion;

        public Catalog(string productName, string productVersion)
        {
            _productName = productName;
            _productVersion = productVersion;
            Add(new CatalogItem(Guid.NewGuid(), string.Empty, "/", FolderType));
        }

        public (int, JsonNode?) System() =>
            (200, new JsonObject { ["ProductName"] = _productName, ["ProductVersion"] = _productVersion });

        public (int, JsonNode?) ListChildren(string folder)
        {
            lock (_gate)
            {
                if (!_byPath.TryGetValue(folder, out var item) || item.Type != FolderType)
                {
                    return NotFound(folder);
                }

                var children = _byId.Values
                    .Where(child => child.Path != "/" && string.Equals(ParentOf(child.Path), item.Path, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(child => child.Type, StringComparer.Ordinal)
                    .ThenBy(child => child.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(child => (JsonNode)child.ToJson());
                return (200, new JsonObject { ["value"] = new JsonArray([.. children]) });
            }
        }

        public (int, JsonNode?) Find(string path)
        {
            lock (_gate)
            {
                return _byPath.TryGetValue(path, out var item) ? (200, item.ToJson()) : NotFound(path);
            }
        }

        public (int, JsonNode?) CreateFolder(JsonNode? body)
        {
            var name = StringOf(body?["Name"]);
            var parent = StringOf(body?["Path"]);
            if (!IsValidName(name) || parent is null || !parent.StartsWith('/'))
            {
                return Error(400, "BadRequest", "A folder needs a Name without '/' and the rooted Path of its parent.");
            }

            parent = NormalisePath(parent);
            return Create(new CatalogItem(Guid.NewGuid(), name!, parent == "/" ? "/" + name : parent + "/" + name, FolderType));
        }

        public (int, JsonNode?) CreateReport(JsonNode? body)
        {
            if (!TryReadReport(body, out var name, out var path, out var content, out var error))
            {
                return error;
            }

            var item = new CatalogItem(Guid.NewGuid(), name, path!, ReportType) { Content = content, DataSources = ReadDataSources(content) };
            return Create(item);
        }

        public (int, JsonNode?) ReplaceReport(Guid id, JsonNode? body)
        {
            if (!TryReadReport(body, out _, out var path, out var content, out var error))
            {
                return error;
            }

            var sources = ReadDataSources(content);
            lock (_gate)
            {
                if (!_byId.TryGetValue(id, out var item) || item.Type != ReportType)
                {
                    return NotFound(id.ToString());
                }

                if (path is not null && !string.Equals(path, item.Path, StringComparison.OrdinalIgnoreCase))
                {
                    return Error(400, "BadRequest", $"The stand-in cannot move {item.Path} to {path}.");
                }

                item.Content = content;
                item.DataSources = sources;
                return (200, item.ToJson());
            }
        }

        public (int, JsonNode?) ListDataSources(string path)
        {
            lock (_gate)
            {
                if (!_byPath.TryGetValue(path, out var item) || item.Type != ReportType)
                {
                    return NotFound(path);
                }

                return (200, new JsonObject { ["value"] = new JsonArray([.. item.DataSources.Select(source => (JsonNode)source.ToJson())]) });
            }
        }

        /// <summary>Takes AuthType, Username and Secret from each source's DataModelDataSource, matched by Id; all or nothing.</summary>
        public (int, JsonNode?) UpdateDataSources(Guid id, JsonNode? body)
        {
            if (body is not JsonArray updates)
            {
                return Error(400, "BadRequest", "The body must be a JSON array of data sources.");
            }

            lock (_gate)
            {
                if (!_byId.TryGetValue(id, out var item) || item.Type != ReportType)
                {
                    return NotFound(id.ToString());
                }

                var matched = new List<(DataSource Source, JsonObject? Model)>();
                foreach (var update in updates)
                {
                    var source = Guid.TryParse(StringOf(update?["Id"]), out var sourceId) ? item.DataSources.Find(s => s.Id == sourceId) : null;
                    if (source is null)
                    {
                        return Error(400, "BadRequest", $"{item.Path} has no data source with Id {StringOf(update?["Id"]) ?? "(none)"}.");
                    }

                    matched.Add((source, update!["DataModelDataSource"] as JsonObject));
                }

                foreach (var (source, model) in matched.Where(pair => pair.Model is not null))
                {
                    source.AuthType = StringOf(model!["AuthType"]) ?? source.AuthType;
                    source.Username = StringOf(model["Username"]) ?? source.Username;
                    source.Secret = StringOf(model["Secret"]) ?? source.Secret;
                }

                return (204, null);
            }
        }

        /// <summary>Checks a report body: the Power BI type, a Name that is the last segment of a rooted Path, base64 Content.</summary>
        private static bool TryReadReport(JsonNode? body, out string name, out string? path, out byte[] content, out (int, JsonNode?) error)
        {
            name = StringOf(body?["Name"]) ?? string.Empty;
            path = StringOf(body?["Path"]) is { } given ? NormalisePath(given) : null;
            content = [];
            error = default;
            if (StringOf(body?["@odata.type"]) != "#Model.PowerBIReport")
            {
                error = Error(400, "BadRequest", "The stand-in only holds items of @odata.type #Model.PowerBIReport.");
                return false;
            }

            if (!IsValidName(name) || path is null || !path.StartsWith('/') || !string.Equals(path[(path.LastIndexOf('/') + 1)..], name, StringComparison.Ordinal))
            {
                error = Error(400, "BadRequest", "A report needs a Name and a rooted Path ending in that Name.");
                return false;
            }

            try
            {
                content = Convert.FromBase64String(StringOf(body!["Content"]) ?? throw new FormatException());
                return true;
            }
            catch (FormatException)
            {
                error = Error(400, "BadRequest", "Content must be the file's bytes in base64.");
                return false;
            }
        }

        private (int, JsonNode?) Create(CatalogItem item)
        {
            lock (_gate)
            {
                var parent = ParentOf(item.Path);
                if (!_byPath.TryGetValue(parent, out var folder) || folder.Type != FolderType)
                {
                    return NotFound(parent);
                }

                if (_byPath.ContainsKey(item.Path))
                {
                    return Error(409, "Conflict", $"An item already exists at {item.Path}.");
                }

                Add(item);
                return (201, item.ToJson());
            }
        }

        private void Add(CatalogItem item)
        {
            _byPath.Add(item.Path, item);
            _byId.Add(item.Id, item);
        }

        private static (int, JsonNode?) NotFound(string what) => Error(404, "NotFound", $"There is no such item: {what}.");
    }
}
