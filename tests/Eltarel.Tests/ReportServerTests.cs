/*
 * Tests ReportServerClient in two ways. The first test publishes a template built by the authoring
 * service to a local server from ReportServerStandIn, then replaces it, lists folders and sets
 * credentials. Its steps must run in order, because the refusal, the replacement and the listings
 * all depend on the first publish. The second test uses the Answer handler, which returns one
 * fixed reply, so each HTTP status and body can be checked against the PowerBiException code the
 * client raises.
 */
using System.Net;
using System.Text;
using Eltarel.PowerBi;
using Eltarel.PowerBi.ReportServer;

namespace Eltarel.Tests;

public sealed class ReportServerTests
{
    [Fact]
    public async Task Job14_PublishToTheReportServer()
    {
        // Port 0 lets the operating system pick a free port, so the real address comes from
        // server.Urls once the server has started.
        await using var server = ReportServerStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        using var workspace = await new Workspace().WithSalesAsync();
        var template = Workspace.Json(workspace.Service.Build("Sales")).GetProperty("pbit").GetString()!;
        using var client = new ReportServerClient(new ReportServerConnection(server.Urls.First() + "/reports/"));
        var none = CancellationToken.None;

        Assert.Equal("Power BI Report Server (stand-in)", (await client.GetSystemAsync(none)).ProductName);
        // Backslashes and the leading and trailing separators are normalised: the folder
        // "\Finance\1403\" comes back as the path "/Finance/1403/…".
        var first = await client.PublishAsync(template, @"\Finance\1403\", "فروش", false, null, none);
        Assert.Equal(("/Finance/1403/فروش", false, 0), (first.Path, first.Replaced, first.DataSourcesUpdated));
        // The portal link is built under /reports/powerbi/, with the non-ASCII report name
        // percent-encoded.
        Assert.EndsWith("/reports/powerbi/Finance/1403/%D9%81%D8%B1%D9%88%D8%B4", first.Url);
        // Publishing the same name again without the replace flag is refused instead of
        // overwriting the report.
        var refused = await Assert.ThrowsAsync<PowerBiException>(() => client.PublishAsync(template, "Finance/1403", "فروش", false, null, none));
        Assert.Equal("report_exists_on_server", refused.Code);

        // With replace set and a credential given, the existing report is overwritten and the
        // report's one data source is updated.
        var replaced = await client.PublishAsync(template, "Finance/1403", "فروش", true, new DataSourceCredential("svc", "secret", false), none);
        Assert.Equal((true, 1), (replaced.Replaced, replaced.DataSourcesUpdated));
        // A folder path without a leading slash is accepted, and listing a folder returns only its
        // direct child, here the 1403 folder.
        Assert.Equal([("1403", "Folder")], (await client.ListAsync("Finance", none)).Select(item => (item.Name, item.Type)));
        Assert.Equal([("/Finance/1403/فروش", "PowerBIReport")], (await client.ListAsync("/Finance/1403", none)).Select(item => (item.Path, item.Type)));
        // The return value counts the data sources that were updated.
        Assert.Equal(1, await client.SetDataSourceCredentialsAsync("/Finance/1403/فروش", new DataSourceCredential(@"CORP\svc", "x", true), none));
        Assert.Equal("report_server_not_found", (await Assert.ThrowsAsync<PowerBiException>(() => client.SetDataSourceCredentialsAsync("/Missing", new DataSourceCredential("a", "b", true), none))).Code);
        await server.StopAsync();
    }

    /// <summary>Answers every request with one status and body.</summary>
    private sealed class Answer(HttpStatusCode status, string body, string mediaType = "application/json") : HttpMessageHandler
    {
        /// <summary>
        /// The request is ignored, and every call gets a fresh response, so one handler can serve
        /// repeated calls.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) });
    }

    [Fact]
    public async Task ClientTurnsErrorAnswersIntoCodes()
    {
        async Task<PowerBiException> Fail(HttpStatusCode status, string body, string mediaType = "application/json")
        {
            using var client = new ReportServerClient(new ReportServerConnection("http://portal.test/reports"), new Answer(status, body, mediaType));
            return await Assert.ThrowsAsync<PowerBiException>(() => client.GetSystemAsync(CancellationToken.None));
        }

        // For a 401 the server's own message is kept out of the exception text.
        var unauthorized = await Fail(HttpStatusCode.Unauthorized, "{\"error\":{\"message\":\"hidden detail\"}}");
        Assert.Equal("report_server_unauthorized", unauthorized.Code);
        Assert.DoesNotContain("hidden detail", unauthorized.Message);
        var forbidden = await Fail(HttpStatusCode.Forbidden, "{\"error\":{\"message\":\"No publish right.\"}}");
        // A 403, unlike a 401, carries the server's message at the end of the exception text.
        Assert.Equal(("report_server_forbidden", true), (forbidden.Code, forbidden.Message.EndsWith("No publish right.", StringComparison.Ordinal)));
        // The HTML body of more than 400 characters must be shortened, so the message stays under
        // 450 characters.
        var notFound = await Fail(HttpStatusCode.NotFound, "<html>" + new string('x', 400) + "</html>", "text/html");
        Assert.Equal("report_server_not_found", notFound.Code);
        Assert.True(notFound.Message.Length < 450);
        Assert.Equal("report_server_error", (await Fail(HttpStatusCode.InternalServerError, "")).Code);
        // A 200 that carries HTML instead of JSON is still treated as an error.
        Assert.Equal("report_server_unexpected", (await Fail(HttpStatusCode.OK, "<html>portal</html>", "text/html")).Code);
        // A base address without a scheme is rejected when the client is built, before any request
        // is sent.
        Assert.Equal("report_server_url_invalid", Assert.Throws<PowerBiException>(() => new ReportServerClient(new ReportServerConnection("server/reports"))).Code);
    }
}
