// Stand-in for Power BI Report Server's REST API v2.0, for development and tests; it is not the real server.
// Start it with `dotnet run --project stubs/ReportServer -- --urls http://127.0.0.1:5280` and point the client at
// http://127.0.0.1:5280/reports. Without --urls (or ASPNETCORE_URLS) it listens on http://127.0.0.1:5280.

var app = ReportServerStandIn.Build(args);
app.Run(string.IsNullOrEmpty(app.Configuration["urls"]) ? "http://127.0.0.1:5280" : null);
