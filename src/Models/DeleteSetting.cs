using System.Collections.Generic;

namespace epswebapp.Models
{
    public class DeleteSetting
    {
        public bool DeleteAllReports { get; set; }
        public bool DeleteServerReports { get; set; }
        public bool DeleteClientReports { get; set; }
        public int DeleteReportDays { get; set; }
        public List<KeyValuePair<int, int>> DeleteReportDaysList { get; set; }
        public string UserName { get; set; }
    }
}
