namespace Eltarel.PowerBi.ReportServer;

/// <summary>The Report Service connection one operation uses: which portal, and the optional account it signs in with.</summary>
public sealed record ReportServerConnection(string PortalUrl, string? UserName = null, string? Password = null)
{
}

/// <summary>The credential to store on a data source, for when the workbook's own account does not suit the target portal.</summary>
public sealed record DataSourceCredential(string UserName, string Password, bool WindowsAuthentication)
{
}

/// <summary>The product name and exact version a Report Service portal reports.</summary>
public sealed record ReportServerInfo(string ProductName, string ProductVersion, string PortalUrl)
{
}
