using System.Text.Json.Nodes;
using Xunit;

namespace AlleLor.Installer.Tests;

/// <summary>
/// The four setup steps, with the application data folder (XDG_CONFIG_HOME) in a temp dir and a
/// Cockpit.exe script beside the test host where a test needs one.
/// </summary>
public class InstallEngineTests : IDisposable, IProgress<StepUpdate>
{
    private readonly string _appData = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The engine looks beside AppContext.BaseDirectory, which here is the test host's folder,
    /// shared by every test.
    /// </summary>
    private readonly string _cockpit = Path.Combine(AppContext.BaseDirectory, "Cockpit.exe");
    private readonly List<StepUpdate> _updates = new();
    private readonly InstallEngine _engine = new();

    public InstallEngineTests()
    {
        // On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, so the engine writes into
        // this temp dir.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);
        Loopback.Files["/mcp"] = "ok";
    }

    void IProgress<StepUpdate>.Report(StepUpdate u) => _updates.Add(u);

    public void Dispose()
    {
        File.Delete(_cockpit);
        Directory.Delete(_appData, true);
    }

    /// <summary>Filled as MainWindow.RunCheckCodeUi fills them for a Ready tenant.</summary>
    private static InstallOptions Options(string mcpUrl, bool dryRun = false) => new()
    {
        Tenant = "Acme GmbH", TenantId = 42, Scope = "acme-7", McpUrl = mcpUrl, ServerKey = "tenant-42",
        DashboardUrl = new Uri(mcpUrl).GetLeftPart(UriPartial.Authority) + "/", DryRun = dryRun,
    };

    private string Started => Path.Combine(_appData, "started");

    private void PutCockpit()
    {
        // Started lies inside _appData, so an unwanted start in a dry run would also fail the
        // empty-folder check.
        File.WriteAllText(_cockpit, $"#!/bin/sh\ntouch '{Started}'\n");
        File.SetUnixFileMode(_cockpit, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private StepStatus[] Final() => _updates.Where(u => u.Status != StepStatus.Running).Select(u => u.Status).ToArray();

    [Fact]
    public async Task RealRun_ChecksRegistersLocksAndStarts_Repeatably()
    {
        PutCockpit();
        var mcp = Loopback.Url + "/mcp";
        var claude = Path.Combine(_appData, "Claude", "claude_desktop_config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(claude)!);
        File.WriteAllText(claude, """{ "theme": "dark", "mcpServers": { "other": { "command": "x" } } }""");

        Assert.True(await _engine.RunAsync(Options(mcp), this, default));

        Assert.Equal(new[] { 0, 0, 1, 1, 2, 2, 3, 3 }, _updates.Select(u => u.Index));
        Assert.Equal(new[] { StepStatus.Ok, StepStatus.Ok, StepStatus.Ok, StepStatus.Ok }, Final());
        Assert.True(_engine.McpOk);
        Assert.Equal(_cockpit, _engine.CockpitExe);
        var config = JsonNode.Parse(File.ReadAllText(claude))!;
        Assert.Equal("dark", (string?)config["theme"]);
        Assert.Equal("x", (string?)config["mcpServers"]!["other"]!["command"]);
        Assert.True(JsonNode.DeepEquals(new JsonObject { ["command"] = "npx", ["args"] = new JsonArray("-y", "mcp-remote", mcp) },
            config["mcpServers"]!["tenant-42"]));
        Assert.Contains("\"theme\"", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(claude)!, "*.bak"))));
        var lockFile = Path.Combine(_appData, "Cockpit", "cockpit.json");
        Assert.True(JsonNode.DeepEquals(new JsonObject
        {
            ["tenant_id"] = 42, ["brand"] = "Acme GmbH", ["scope"] = "acme-7", ["mcp_endpoint"] = mcp,
            ["dashboard_url"] = Loopback.Url + "/", ["verwaltung_url"] = "https://vendor.example/verwaltung/",
        }, JsonNode.Parse(File.ReadAllText(lockFile))));
        // The script runs detached; wait up to 50 × 100 ms = 5 s for its marker.
        for (var i = 0; i < 50 && !File.Exists(Started); i++) await Task.Delay(100);
        Assert.True(File.Exists(Started));

        // A second run must leave identical text, so the entry is replaced, not appended.
        var (first, firstLock) = (File.ReadAllText(claude), File.ReadAllText(lockFile));
        await _engine.RunAsync(Options(mcp), this, default);
        Assert.Equal((first, firstLock), (File.ReadAllText(claude), File.ReadAllText(lockFile)));
    }

    [Fact]
    public async Task UnreachableDataRoom_WarnsAndGoesOn_WithoutCockpit()
    {
        // Nothing listens on the free port, so step 0 takes the exception path; with no
        // Cockpit.exe, step 3 warns too.
        Assert.False(await _engine.RunAsync(Options($"http://127.0.0.1:{Loopback.FreePort()}/mcp"), this, default));

        Assert.Equal(new[] { StepStatus.Warn, StepStatus.Ok, StepStatus.Ok, StepStatus.Warn }, Final());
        Assert.False(_engine.McpOk);
        Assert.Null(_engine.CockpitExe);
        Assert.True(File.Exists(Path.Combine(_appData, "Cockpit", "cockpit.json")));
    }

    [Fact]
    public async Task ErrorStatus_IsWarn()
    {
        // The server answers with an error status, so Warn comes from the HTTP branch, not the
        // catch.
        await _engine.RunAsync(Options(Loopback.Url + "/missing"), this, default);
        Assert.Equal(StepStatus.Warn, Final()[0]);
        Assert.False(_engine.McpOk);
    }

    [Fact]
    public async Task DryRun_WritesAndStartsNothing()
    {
        PutCockpit();
        Assert.True(await _engine.RunAsync(Options(Loopback.Url + "/mcp", dryRun: true), this, default));

        Assert.True(_engine.McpOk);
        Assert.Equal(_cockpit, _engine.CockpitExe);
        // Gives a wrongly started script time to leave its marker before the folder is checked.
        await Task.Delay(500);
        Assert.Empty(Directory.GetFileSystemEntries(_appData));
    }
}
