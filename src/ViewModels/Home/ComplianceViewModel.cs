using System.Collections.Generic;

namespace epswebapp.ViewModels.Home
{
    public class ComplianceViewModel
    {
        public List<DashboardChart> DeviceConChart { get; set; }
        public List<DashboardChartSummary> DeviceConChartSummary { get; set; }

        public List<DashboardChart> AppConChart { get; set; }
        public List<DashboardChartSummary> AppConChartSummary { get; set; }
    }
}
