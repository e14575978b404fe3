/*
 * Plain data holders: a registry wrapping a list of tenant records with snake_case property names,
 * and a labelled link.
 */
using System.Collections.Generic;

namespace AlleLor.Installer
{
    public class TenantInfo
    {
        public string key { get; set; } = "";
        public string brand { get; set; } = "";
        public string contact { get; set; } = "";
        public string service_tier { get; set; } = "";
        public string mcp_endpoint { get; set; } = "";
        public List<string> active_modules { get; set; } = new();
    }

    public class TenantRegistry
    {
        public List<TenantInfo> tenants { get; set; } = new();
    }

    /// <summary>Ein Link, der nach der Installation nützlich ist.</summary>
    public class LinkVM
    {
        public string Label { get; set; } = "";
        public string Url { get; set; } = "";
        /// <summary>
        /// Parsed anew on every read, so an empty or relative Url makes this getter throw.
        /// </summary>
        public System.Uri Uri => new System.Uri(Url);
    }
}
