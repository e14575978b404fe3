using Xunit;

namespace AlleLor.Installer.Tests;

/// <summary>The code check (TenantResolver) and the update check (Updater) against the vendor's files.</summary>
public class VendorTests
{
    private const string List = "/installer/tenants_public.json", Feed = "/installer/latest.json";

    public VendorTests()
    {
        Loopback.Files[List] = """
            { "tenants": [
              { "tenant_id": 42, "access_code": "acme-7", "brand": "Acme GmbH", "mcp_endpoint": "http://127.0.0.1:1/mcp", "install_ready": true, "deployment_state": "live" },
              { "tenant_id": 43, "access_code": "nova-1", "brand": "Nova AG", "mcp_endpoint": "", "install_ready": false, "deployment_state": "db_only" } ] }
            """;
    }

    [Fact]
    public async Task ReadyCode_TypedWithOtherCaseAndSpaces_IsReady()
    {
        // Codes are trimmed and matched regardless of case; the stored code comes back as listed.
        var res = await TenantResolver.ResolveAsync("  ACME-7 ");
        Assert.Equal(ResolveOutcome.Ready, res.Outcome);
        Assert.Equal((42, "Acme GmbH", "acme-7", "http://127.0.0.1:1/mcp"),
            (res.Tenant.TenantId, res.Tenant.Brand, res.Tenant.AccessCode, res.Tenant.McpEndpoint));
    }

    [Fact]
    public async Task TenantWithoutDataRoom_IsNoDataRoomWithBrand()
    {
        var res = await TenantResolver.ResolveAsync("nova-1");
        Assert.Equal(ResolveOutcome.NoDataRoom, res.Outcome);
        Assert.Equal("Nova AG", res.Tenant.Brand);
        Assert.Contains("Nova AG", res.Message);
    }

    [Fact]
    public async Task UnknownAndEmptyCode_AreUnknownWithTheirMessages()
    {
        var unknown = await TenantResolver.ResolveAsync("nobody");
        // Whitespace only counts as empty and gets its own message, not the unknown-code one.
        var empty = await TenantResolver.ResolveAsync("   ");
        Assert.Equal((ResolveOutcome.UnknownCode, ResolveOutcome.UnknownCode), (unknown.Outcome, empty.Outcome));
        Assert.Equal("Diesen Zugangscode kennen wir nicht. Bitte pruefen Sie die Schreibweise.", unknown.Message);
        Assert.Equal("Bitte tragen Sie Ihren Zugangscode ein.", empty.Message);
    }

    [Fact]
    public async Task UnreachableList_IsOffline()
    {
        // A missing list means Offline, not UnknownCode, even for a code that would match.
        Loopback.Files.Remove(List);
        Assert.Equal(ResolveOutcome.Offline, (await TenantResolver.ResolveAsync("acme-7")).Outcome);
    }

    [Fact]
    public async Task Feed_NewerVersionIsAvailable_SameIsNot_MissingGivesNull()
    {
        // The "v" prefix and "-beta" suffix are ignored when comparing, so "1.2.0" counts as the
        // same version, while the version is returned as written.
        Loopback.Files[Feed] = """{ "version": "v1.2.0-beta", "url": "https://vendor.example/dl", "notes": "neu" }""";
        var newer = await Updater.CheckAsync("1.1.0");
        Assert.Equal(new UpdateInfo(true, "v1.2.0-beta", "https://vendor.example/dl", "neu"), newer);
        Assert.False((await Updater.CheckAsync("1.2.0"))!.Available);

        Loopback.Files.Remove(Feed);
        // No feed gives null rather than an UpdateInfo with Available false.
        Assert.Null(await Updater.CheckAsync("1.1.0"));
    }
}
