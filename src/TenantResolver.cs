/*
 * Turns a typed access code into a tenant by downloading the public tenant list as JSON on every
 * call, deserializing it into TenantResolutionList and looking up the matching access_code. The
 * result is a ResolveResult whose Outcome is UnknownCode, Offline, NoDataRoom or Ready, each with
 * a German message for the user. The only shared state is the static list URL and HttpClient, both
 * set when the type is first used.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlleLor.Installer
{
    /// <summary>
    /// Mandant aus der öffentlichen Tenant-Liste.
    /// </summary>
    public class TenantResolution
    {
        [JsonPropertyName("tenant_id")]   public int TenantId { get; set; }
        [JsonPropertyName("access_code")] public string AccessCode { get; set; } = "";
        [JsonPropertyName("brand")]       public string Brand { get; set; } = "";
        /// <summary>
        /// No default here, so a missing mcp_endpoint leaves this null, and ResolveAsync treats
        /// null or blank as not installable.
        /// </summary>
        [JsonPropertyName("mcp_endpoint")] public string McpEndpoint { get; set; }

        /// <summary>
        /// Arbeitet dieser Mandant schon auf einem eigenen MCP-Server?
        /// Daran erkennt der Installer, ob er installieren kann oder ob
        /// zuerst noch jemand den Datenraum einrichten muss.
        /// </summary>
        [JsonPropertyName("install_ready")] public bool InstallReady { get; set; }

        /// <summary>db_only = nur in der Datenbank angelegt, noch kein Datenraum.</summary>
        [JsonPropertyName("deployment_state")] public string DeploymentState { get; set; } = "db_only";
    }

    public class TenantResolutionList
    {
        [JsonPropertyName("tenants")] public List<TenantResolution> Tenants { get; set; } = new();
    }

    /// <summary>Ergebnis einer Code-Eingabe: entweder ein einsatzbereiter Mandant oder ein klarer Hinweis.</summary>
    public class ResolveResult
    {
        public ResolveOutcome Outcome { get; init; }
        public TenantResolution Tenant { get; init; }
        public string Message { get; init; } = "";
    }

    /// <summary>
    /// Übersetzt den Zugangscode in einen Mandanten. Die Liste liegt als
    /// statische Datei auf dem Server.
    /// </summary>
    public static class TenantResolver
    {
        /// <summary>
        /// Built once at type initialization, so changing INSTALLER_VENDOR_URL later in the process
        /// has no effect, and the path is appended as is, so a trailing slash in the variable
        /// yields a double slash.
        /// </summary>
        public static readonly string ListUrl = (System.Environment.GetEnvironmentVariable("INSTALLER_VENDOR_URL") ?? "https://vendor.example") + "/installer/tenants_public.json";

        /// <summary>
        /// Shared by all calls; a request running past 12 seconds throws and is reported as
        /// Offline.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(12) };

        public static async System.Threading.Tasks.Task<ResolveResult> ResolveAsync(string code)
        {
            // For example "  AB12 " becomes "ab12"; whitespace-only input counts as empty.
            code = (code ?? "").Trim().ToLowerInvariant();
            if (code.Length == 0)
                return new ResolveResult { Outcome = ResolveOutcome.UnknownCode, Message = "Bitte tragen Sie Ihren Zugangscode ein." };

            TenantResolutionList list;
            try
            {
                var json = await Http.GetStringAsync(ListUrl);
                // Any failure here, including malformed JSON, lands in the catch below as Offline;
                // a literal null document instead yields a null list, which the null-conditional
                // lookup turns into no match.
                list = JsonSerializer.Deserialize<TenantResolutionList>(json);
            }
            catch
            {
                return new ResolveResult
                {
                    Outcome = ResolveOutcome.Offline,
                    Message = "Die Mandanten-Liste ist gerade nicht erreichbar. Bitte pruefen Sie Ihre Internet-Verbindung."
                };
            }

            // The first entry with a matching code wins; a missing tenants array yields no match.
            var tenant = list?.Tenants?.FirstOrDefault(
                t => string.Equals(t.AccessCode, code, System.StringComparison.OrdinalIgnoreCase));

            if (tenant == null)
                return new ResolveResult
                {
                    Outcome = ResolveOutcome.UnknownCode,
                    Message = "Diesen Zugangscode kennen wir nicht. Bitte pruefen Sie die Schreibweise."
                };

            // The tenant is still returned so the caller can show its brand.
            if (!tenant.InstallReady || string.IsNullOrWhiteSpace(tenant.McpEndpoint))
                return new ResolveResult
                {
                    Outcome = ResolveOutcome.NoDataRoom,
                    Tenant = tenant,
                    Message =
                        $"Zugang erkannt: {tenant.Brand}. Ihr eigener Datenraum wird noch eingerichtet — "
                        + "darum gibt es hier im Moment nichts zu installieren. Wir melden uns, sobald er steht."
                };

            return new ResolveResult { Outcome = ResolveOutcome.Ready, Tenant = tenant, Message = $"Zugang erkannt: {tenant.Brand}." };
        }
    }
}
