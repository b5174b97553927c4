/*
 * Wraps the Power BI Report Server REST API v2.0 behind one HttpClient rooted at the portal's
 * /api/v2.0/ address, signing in with either the process's Windows identity or a given account.
 * The public operations read server info, list a folder, publish a .pbix and set data source
 * logins. Publishing first creates any missing folders, then looks up the item's Id to choose
 * between creating and replacing it, and then optionally sets credentials. Non-success responses,
 * apart from a not-found Id lookup, become a PowerBiException with a code per status. Catalog
 * paths are normalised to rooted form and quoted as OData string literals inside URLs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Eltarel.PowerBi.ReportServer;

/// <summary>The Report Server connection one operation uses: which portal, and the optional account it signs in with.</summary>
public sealed record ReportServerConnection(string PortalUrl, string? UserName = null, string? Password = null)
{
}

/// <summary>The credential to store on a data source, for when the workbook's own account does not suit the target portal.</summary>
public sealed record DataSourceCredential(string UserName, string Password, bool WindowsAuthentication)
{
}

/// <summary>The product name and exact version a Report Server portal reports.</summary>
public sealed record ReportServerInfo(string ProductName, string ProductVersion, string PortalUrl)
{
}

/// <summary>A catalog item as the server describes it.</summary>
public sealed record ReportServerItem(string Name, string Path, string Type);

/// <summary>What a publish put where.</summary>
public sealed record PublishResult(string Path, string Url, bool Replaced, int DataSourcesUpdated);

/// <summary>
///     Talks to the Power BI Report Server REST API v2.0.
/// </summary>
public sealed class ReportServerClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// Portal URL without a trailing slash; used for the API base address, the credential cache
    /// keys, the published report link and error messages.
    /// </summary>
    private readonly string _portal;

    public ReportServerClient(ReportServerConnection connection, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Only an absolute http or https URL passes, after surrounding whitespace is trimmed; a
        // null PortalUrl fails TryCreate and gets the same exception.
        if (!Uri.TryCreate(connection.PortalUrl?.Trim(), UriKind.Absolute, out var portal) || (portal.Scheme != Uri.UriSchemeHttp && portal.Scheme != Uri.UriSchemeHttps))
        {
            throw new PowerBiException("report_server_url_invalid", "The Report Server address must be the web portal URL, for example http://server/reports.");
        }

        _portal = portal.ToString().TrimEnd('/');

        // A caller-supplied handler is used as given, so none of the sign-in setup below applies
        // to it.
        if (handler is null)
        {
            // PreAuthenticate lets the handler send credentials up front on later requests after
            // the first challenge, instead of waiting for a 401 each time.
            var clientHandler = new HttpClientHandler
            {
                PreAuthenticate = true
            };

            // With no user name, the process's own Windows identity is used.
            if (string.IsNullOrWhiteSpace(connection.UserName))
            {
                clientHandler.UseDefaultCredentials = true;
            }
            else
            {
                var userName = connection.UserName;
                var domain = string.Empty;
                var slash = userName.IndexOf('\\', StringComparison.Ordinal);
                if (slash > 0)
                {
                    domain = userName[..slash];
                    userName = userName[(slash + 1)..];
                }

                // A missing password becomes an empty string.
                var credential = new NetworkCredential(userName, connection.Password ?? string.Empty, domain);
                // One credential is registered under both Negotiate and NTLM for the portal URL,
                // so either scheme the server challenges with is answered. The cache supplies no
                // credential for other schemes.
                var cache = new CredentialCache
                {
                    { new Uri(_portal), "Negotiate", credential }, { new Uri(_portal), "NTLM", credential }
                };
                clientHandler.Credentials = cache;
            }

            handler = clientHandler;
        }

        // The base address ends in a slash so that relative URLs such as System or CatalogItems
        // are appended after v2.0 rather than replacing it. Passing true gives this client
        // ownership of the handler, including one supplied by the caller, and Dispose releases
        // both.
        _http = new HttpClient(handler, true)
        {
            BaseAddress = new Uri(_portal + "/api/v2.0/"), Timeout = TimeSpan.FromMinutes(5)
        };
    }

    public async Task<ReportServerInfo> GetSystemAsync(CancellationToken cancellationToken)
    {
        // An empty or non-object response is an error here; missing fields fall back to a generic
        // product name and an empty version.
        var body = await SendAsync(HttpMethod.Get, "System", null, cancellationToken) ?? throw new PowerBiException("report_server_unexpected", "The server returned an empty answer.");

        return new ReportServerInfo(
            body["ProductName"]?.GetValue<string>() ?? "Report Server",
            body["ProductVersion"]?.GetValue<string>() ?? string.Empty,
            _portal);
    }

    public async Task<IReadOnlyList<ReportServerItem>> ListAsync(string folder, CancellationToken cancellationToken)
    {
        var path = NormaliseFolder(folder);
        // The folder path is embedded as a quoted OData literal, and $select limits each item to
        // the three fields read below.
        var relativeUrl = $"Folders(Path='{Escape(path)}')/CatalogItems?$select=Name,Path,Type";

        var body = await SendAsync(HttpMethod.Get, relativeUrl, null, cancellationToken);
        // A response with no value array yields an empty list, not an error; entries that are not
        // JSON objects are skipped, and missing fields become empty strings.
        if (body?["value"] is not JsonArray items)
        {
            return Array.Empty<ReportServerItem>();
        }

        return [.. items.OfType<JsonObject>().Select(item => new ReportServerItem(
            item["Name"]?.GetValue<string>() ?? string.Empty,
            item["Path"]?.GetValue<string>() ?? string.Empty,
            item["Type"]?.GetValue<string>() ?? string.Empty))];
    }

    /// <summary>
    ///     Pushes a .pbix to the server and puts the item under the desired name. Given a credential, it is then set on
    ///     the report's data sources through <see cref="SetDataSourceCredentialsAsync" />.
    /// </summary>
    public async Task<PublishResult> PublishAsync(
        string pbixFile,
        string folder,
        string name,
        bool overwrite,
        DataSourceCredential? dataSourceCredential,
        CancellationToken cancellationToken)
    {
        // Checked before any network call, so a bad local path sends nothing to the server.
        if (!File.Exists(pbixFile))
        {
            throw new PowerBiException("pbix_not_found", $"'{pbixFile}' does not exist.");
        }

        var cleanFolder = NormaliseFolder(folder);
        // The root case avoids a double slash: an empty folder with name Sales gives /Sales, and
        // folder Finance gives /Finance/Sales.
        var itemPath = cleanFolder == "/" ? "/" + name : cleanFolder + "/" + name;

        // Folders are created before the existence check, so they stay in place even when the
        // publish then stops because the report already exists.
        await EnsureFolderAsync(cleanFolder, cancellationToken);

        // The whole file is read into memory and sent base64-encoded inside the JSON body, which
        // makes the request about a third larger than the file.
        var content = await File.ReadAllBytesAsync(pbixFile, cancellationToken);
        var payload = new JsonObject
        {
            ["@odata.type"] = "#Model.PowerBIReport",
            ["Content"] = Convert.ToBase64String(content),
            ["ContentType"] = string.Empty,
            ["Name"] = name,
            ["Path"] = itemPath
        };

        // The Id lookup decides the verb. No item means POST to CatalogItems, an existing item
        // means PUT to its Id when overwrite is set, and otherwise the call throws.
        var existing = await FindIdAsync(itemPath, cancellationToken);
        var replaced = false;

        if (existing is null)
        {
            await SendAsync(HttpMethod.Post, "CatalogItems", payload, cancellationToken);
        }
        else if (overwrite)
        {
            await SendAsync(HttpMethod.Put, $"CatalogItems({existing})", payload, cancellationToken);
            replaced = true;
        }
        else
        {
            throw new PowerBiException("report_exists_on_server", $"A report already exists at {itemPath}. Publish with overwrite to replace it, or under another name.");
        }

        // Data source logins are changed only when a credential is given; otherwise the result
        // reports zero updated.
        var updated = dataSourceCredential is null ? 0 : await SetDataSourceCredentialsAsync(itemPath, dataSourceCredential, cancellationToken);
        // Each path segment is escaped separately so the slashes survive: /Finance/Sales Report
        // becomes /powerbi/Finance/Sales%20Report under the portal.
        return new PublishResult(itemPath, $"{_portal}/powerbi{EscapeUrlPath(itemPath)}", replaced, updated);
    }

    /// <summary>
    ///     Gives every data source of a published report the same login.
    /// </summary>
    public async Task<int> SetDataSourceCredentialsAsync(string itemPath, DataSourceCredential credential, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(credential);

        // The data source list is fetched by path and edited in place. The whole array, including
        // entries without a DataModelDataSource, is later sent back with only the login fields
        // changed.
        var list = await SendAsync(HttpMethod.Get, $"PowerBIReports(Path='{Escape(itemPath)}')/DataSources", null, cancellationToken);
        // A missing or empty list returns zero without looking up the report's Id or sending a
        // PATCH.
        if (list?["value"] is not JsonArray sources || sources.Count == 0)
        {
            return 0;
        }

        foreach (var source in sources.OfType<JsonObject>())
        {
            if (source["DataModelDataSource"] is not JsonObject model)
            {
                continue;
            }

            // WindowsAuthentication selects the AuthType string, and the password is written to
            // Secret.
            model["AuthType"] = credential.WindowsAuthentication ? "Windows" : "UsernamePassword";
            model["Username"] = credential.UserName;
            model["Secret"] = credential.Password;
        }

        // The PATCH addresses the report by Id rather than by path, so the Id is looked up even
        // though the list was read by path.
        var id = await FindIdAsync(itemPath, cancellationToken) ?? throw new PowerBiException("report_server_not_found", $"There is no report at {itemPath}.");

        using var request = new HttpRequestMessage(HttpMethod.Patch, $"PowerBIReports({id})/DataSources") { Content = new StringContent(sources.ToJsonString(), Encoding.UTF8, "application/json") };

        // Sent directly rather than through SendAsync because no response body is read; a failure
        // status still goes through EnsureSuccessAsync.
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // The count is the number of entries the server listed.
        return sources.Count;
    }

    private async Task EnsureFolderAsync(string folderPath, CancellationToken cancellationToken)
    {
        // The root needs no creating, so the loop is skipped.
        if (folderPath == "/")
        {
            return;
        }

        var current = string.Empty;
        // Each level is built from the previous one and created only if missing. For
        // /Finance/Monthly, /Finance is checked under parent /, then /Finance/Monthly under parent
        // /Finance.
        foreach (var segment in folderPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var parent = current.Length == 0 ? "/" : current;
            current = current + "/" + segment;

            if (await FindIdAsync(current, cancellationToken) is not null)
            {
                continue;
            }

            // The server takes the new folder's name and its parent's path, not the full path of
            // the new folder.
            var body = new JsonObject { ["Name"] = segment, ["Path"] = parent };
            await SendAsync(HttpMethod.Post, "Folders", body, cancellationToken);
        }
    }

    private async Task<string?> FindIdAsync(string path, CancellationToken cancellationToken)
    {
        // A 404 means there is no item at that path. Any other failure throws, and a found item
        // yields its Id string from the $select=Id response.
        using var response = await _http.GetAsync($"CatalogItems(Path='{Escape(path)}')?$select=Id", cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        await EnsureSuccessAsync(response, cancellationToken);
        var body = await response.Content.ReadFromJsonAsync<JsonObject>(cancellationToken);
        return body?["Id"]?.GetValue<string>();
    }

    /// <summary>
    /// Returns null both for an empty body and for a body that parses to a JSON array or plain
    /// value rather than an object.
    /// </summary>
    private async Task<JsonObject?> SendAsync(HttpMethod method, string relativeUrl, JsonObject? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, relativeUrl);
        if (body is not null)
        {
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }

        HttpResponseMessage response;
        try
        {
            // Only transport failures (HttpRequestException) are wrapped as unreachable; HTTP
            // error statuses are handled by EnsureSuccessAsync below.
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new PowerBiException("report_server_unreachable", $"Could not reach the Report Server at {_portal}: {ex.Message}", ex);
        }

        // The using block disposes the response on every path, including the exceptions thrown
        // inside it.
        using (response)
        {
            await EnsureSuccessAsync(response, cancellationToken);

            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            try
            {
                return JsonNode.Parse(text) as JsonObject;
            }
            catch (JsonException)
            {
                // A machine serving HTML on /reports answers 200 and is still not a report server.
                throw new PowerBiException("report_server_unexpected", $"{_portal} answered, but not as a Power BI Report Server. Check that the address is the web portal URL.");
            }
        }
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        // The error text prefers the OData error.message field. A non-JSON body is cut to its
        // first 300 characters, while JSON without that field keeps the full body.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        var detail = raw;
        try
        {
            var error = JsonNode.Parse(raw)?["error"]?["message"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(error))
            {
                detail = error;
            }
        }
        catch (JsonException)
        {
            detail = raw.Length > 300 ? raw[..300] : raw;
        }

        // Each status maps to its own error code. The 401 message leaves out the server detail,
        // and TrimEnd drops the trailing space when detail is empty.
        throw response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => new PowerBiException(
                "report_server_unauthorized",
                $"The Report Server at {_portal} rejected the credentials. Check the account configured for publishing."),
            HttpStatusCode.Forbidden => new PowerBiException(
                "report_server_forbidden",
                $"The publishing account has no permission for this on {_portal}. {detail}".TrimEnd()),
            HttpStatusCode.NotFound => new PowerBiException(
                "report_server_not_found",
                $"{_portal} has no REST API at this address, or the item does not exist. {detail}".TrimEnd()),
            _ => new PowerBiException("report_server_error", $"The Report Server answered {(int)response.StatusCode}: {detail}".TrimEnd())
        };
    }

    /// <summary>The server only speaks rooted catalog paths, so "Sales/" and "Sales" both mean "/Sales", and "" means "/".</summary>
    private static string NormaliseFolder(string folder)
    {
        // Backslashes become forward slashes, and outer whitespace and slashes are removed:
        // Finance\Monthly\ gives /Finance/Monthly, and null or blank gives /.
        var trimmed = (folder ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
        return trimmed.Length == 0 ? "/" : "/" + trimmed;
    }

    /// <summary>OData string literals inside a URL: single quotes are the only thing that needs doubling.</summary>
    private static string Escape(string path) => Uri.EscapeDataString(path.Replace("'", "''", StringComparison.Ordinal));

    /// <summary>
    /// Unlike Escape, this keeps the slashes and does not double quotes, because the result is a
    /// browser link rather than an OData literal.
    /// </summary>
    private static string EscapeUrlPath(string path) => string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    public void Dispose() => _http.Dispose();
}
