/*
 * Holds one chart row as plain auto-properties: user and computer identity, a FAM file id and
 * extension, and record counts.
 */
using System.Web;

namespace epswebapp.ViewModels.Reports
{
    public class ChartSummary
    {
        public string Username { get; set; }
        public string ComputerName { get; set; }
        public int UserId { get; set; }
        public int ClientId { get; set; }
        public int CommonRecordCount { get; set; }
        public int FamFileId { get; set; }
        public string FamFileExtention { get; set; }

        public int RecordCount1 { get; set; }
        public int RecordCount2 { get; set; }
        public int RecordCount3 { get; set; }

    }
}
