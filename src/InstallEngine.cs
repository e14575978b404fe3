using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AlleLor.Installer;

/// <summary>
/// Runs the four setup steps in the order of MainWindow.InitSteps. Files are only changed after a
/// backup, and a dry run writes and starts nothing.
/// </summary>
public class InstallEngine
{
    /// <summary>
    /// One client serves every run; a request taking over 12 seconds throws and ends in the catch
    /// as a Warn.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    public bool McpOk { get; private set; }
    public string? CockpitExe { get; private set; }

    public async Task<bool> RunAsync(InstallOptions o, IProgress<StepUpdate> progress, CancellationToken ct)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var results = new StepStatus[4];
        // Report also stores the status, so results holds each step's last status for the return
        // value.
        void Report(int i, StepStatus s, string detail) => progress.Report(new StepUpdate(i, results[i] = s, detail));

        // 0: Datenraum
        Report(0, StepStatus.Running, "Pruefe " + o.McpUrl + " …");
        try
        {
            using var resp = await Http.GetAsync(o.McpUrl, ct);
            McpOk = resp.IsSuccessStatusCode;
            Report(0, McpOk ? StepStatus.Ok : StepStatus.Warn, McpOk
                ? "Datenraum antwortet."
                : $"Datenraum antwortet mit HTTP {(int)resp.StatusCode}. Demo-Betrieb moeglich.");
        }
        catch (Exception ex)
        {
            // Any exception, including a cancelled token, lands here; step 0 becomes Warn and the
            // later steps still run.
            McpOk = false;
            Report(0, StepStatus.Warn, $"Keine Antwort ({ex.Message}). Demo-Betrieb moeglich.");
        }

        // 1: Claude Desktop
        Report(1, StepStatus.Running, "");
        var claude = Path.Combine(appData, "Claude", "claude_desktop_config.json");
        // A file whose root is not a JSON object is replaced by an empty object; Save still backs
        // up the old file first.
        var config = File.Exists(claude) ? JsonNode.Parse(File.ReadAllText(claude)) as JsonObject ?? new() : new JsonObject();
        // Other servers and top-level keys stay; only the entry under ServerKey is replaced, so a
        // rerun does not add a second one.
        if (config["mcpServers"] is not JsonObject servers) config["mcpServers"] = servers = new JsonObject();
        servers[o.ServerKey] = new JsonObject { ["command"] = "npx", ["args"] = new JsonArray("-y", "mcp-remote", o.McpUrl) };
        Report(1, StepStatus.Ok, Save(claude, config, o.DryRun, $"MCP-Server {o.ServerKey}"));

        // 2: Cockpit-Sperre
        Report(2, StepStatus.Running, "");
        var lockFile = Path.Combine(appData, "Cockpit", "cockpit.json");
        var tenant = new JsonObject
        {
            ["tenant_id"] = o.TenantId, ["brand"] = o.Tenant, ["scope"] = o.Scope, ["mcp_endpoint"] = o.McpUrl,
            ["dashboard_url"] = o.DashboardUrl, ["verwaltung_url"] = o.VerwaltungUrl,
        };
        Report(2, StepStatus.Ok, Save(lockFile, tenant, o.DryRun, $"Sperre auf {o.Tenant}"));

        // 3: Cockpit starten
        Report(3, StepStatus.Running, "");
        var exe = Path.Combine(AppContext.BaseDirectory, "Cockpit.exe");
        // Set even on a dry run, so callers learn whether a start would have been possible.
        CockpitExe = File.Exists(exe) ? exe : null;
        if (CockpitExe == null) Report(3, StepStatus.Warn, "Cockpit.exe nicht neben dem Installer gefunden.");
        else if (o.DryRun) Report(3, StepStatus.Ok, $"Probelauf: wuerde {exe} starten.");
        else
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            Report(3, StepStatus.Ok, "Cockpit gestartet.");
        }

        // False as soon as any step warns, although the files were still written.
        return Array.TrueForAll(results, s => s == StepStatus.Ok);
    }

    /// <summary>
    /// Writes json indented to path, after a timestamped backup of the old file. Returns the detail.
    /// </summary>
    private static string Save(string path, JsonNode json, bool dryRun, string what)
    {
        // Returns before creating the folder, so a dry run leaves no directory behind.
        if (dryRun) return $"Probelauf: wuerde {what} in {path} schreiben.";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Milliseconds in the name keep two runs within one second apart; overwrite covers a clash
        // inside one millisecond.
        var backup = File.Exists(path) ? $"{path}.{DateTime.Now:yyyyMMdd-HHmmss-fff}.bak" : null;
        if (backup != null) File.Copy(path, backup, true);
        File.WriteAllText(path, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return $"{what} in {path} geschrieben" + (backup != null ? $", Backup: {Path.GetFileName(backup)}." : ".");
    }
}
