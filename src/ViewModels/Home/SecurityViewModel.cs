using System.Collections.Generic;

namespace epswebapp.ViewModels.Home
{
    public class SecurityViewModel
    {
        public int VirProtNotEnabledEndpoints { get; set; }
        public int BrowProtNotEnabledEndpoints { get; set; }
        public int PhishProtNotEnabledEndpoints { get; set; }

        public List<DashboardChart> WebSecurityChart { get; set; }
        public List<DashboardChartSummary> WebSecurityChartSummary { get; set; }

        public List<DashboardChart> DlpChart { get; set; }
        public List<DashboardChartSummary> DlpChartSummary { get; set; }

        public int AffectedEndpoints { get; set; }
        public int TotalEndpoints { get; set; }
        public List<DashboardChart> VulnerabilityChart { get; set; }
        public List<DashboardChartSummary> VulnerabilityChartSummary { get; set; }
    }
}
