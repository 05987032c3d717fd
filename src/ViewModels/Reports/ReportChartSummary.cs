/*
 * Holds one report chart row as plain properties: user, address and computer identity, device
 * type, record and blocked counts, change counts, application, and DLP match fields.
 * DlpOnDemandChart keeps lists of these rows for its summaries.
 */
using System;
using System.Web;

namespace epswebapp.ViewModels.Reports
{
    public class ReportChartSummary
    {
        public string Username { get; set; }
        public string IPAddress { get; set; }
        public int userId { get; set; }
        public int DeviceTypeId { get; set; }
        public string ComputerName { get; set; }
        public int ComputerId { get; set; }
        public string DeviceType { get; set; }
        public int RecordCount { get; set; }
        public int AccessBlockedCount { get; set; }
        public int WriteAccessBlockedCount { get; set; }

        
        public int Changes { get; set; }
        public int Count { get; set; }

        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; }

        // DLP Related
        public string ChannelType { get; set; }
        public string MatchedItem { get; set; }
        public int MatchedItemId { get; set; }
        public string OtherItemIds { get; set; }

    }
}
