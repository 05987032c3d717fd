/*
 * Carries settings for one patch management server: its identity, port and SSL flag, parent
 * server, patch download and severity options, status and the proxy used to reach it. It has no
 * logic, so callers fill and read the properties directly.
 */
using System.Web;

namespace epswebapp.Models
{
    public class PMServerInfo
    {
        public string PMServerGuid { get; set; }
        public string PMServer { get; set; }
        public string PMServerName { get; set; }
        public int? Port { get; set; }
        public int? SslEnabled { get; set; }
        public int ParentServerType { get; set; }
        public string ParentServer { get; set; }
        public int DownloadPatch { get; set; }
        public int PatchSeverity { get; set; }
        public string Anchor { get; set; }
        public int Status { get; set; }
        public int ProxyStatus { get; set; }
        public string ProxyServer { get; set; }
        public int ProxyPort { get; set; }
        public int ProxyAuthentication { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
    }
}
