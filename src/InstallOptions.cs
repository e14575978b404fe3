namespace AlleLor.Installer;

/// <summary>
/// What the code check collects for the run. WebsiteUrl and VerwaltungUrl are the vendor's own
/// pages and keep their defaults.
/// </summary>
public class InstallOptions
{
    public string Tenant { get; set; } = "";
    public int TenantId { get; set; }
    public string Scope { get; set; } = "";
    public string McpUrl { get; set; } = "";
    public string ServerKey { get; set; } = "";
    public string DashboardUrl { get; set; } = "";
    public string WebsiteUrl { get; set; } = "https://vendor.example/";
    public string VerwaltungUrl { get; set; } = "https://vendor.example/verwaltung/";
    public bool DryRun { get; set; }
}
