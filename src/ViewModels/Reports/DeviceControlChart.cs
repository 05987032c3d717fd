using System.Collections.Generic;

namespace epswebapp.ViewModels.Reports
{
    /// <summary>
    /// The device control chart: counts per day, the top users and the device types.
    /// </summary>
    public class DeviceControlChart
    {
        public List<KeyValuePair<string, int>> keyValuePairList { get; set; }
        public List<ReportChartSummary> topUserTable { get; set; }
        public List<ReportChartSummary> deviceTypeTable { get; set; }
    }
}
