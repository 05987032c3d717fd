/*
 * Defines two client-keyed report rows: one with per-client patch counts, and a popup row with a
 * date and a scan type. The popup row formats its date through MyFormat with the flag set to true.
 * It maps scan type codes the same way as the other patch report rows.
 */
using System;
using System.Web;
using epswebapp.Models;
using epswebapp.Resources;

namespace epswebapp.ViewModels.Reports
{
    public class PMClintWiseTable
    {
        public Client Client { get; set; }
        public int MissingPatchesCount { get; set; }
        public int InstalledPatchesCount { get; set; }
        public int InstallationFailedCount { get; set; }
        public int DownloadedPatchCount { get; set; }
    }

    public class PMClientWisePopupTable
    {
        public Client Client { get; set; }
        public DateTime IncDateTime { get; set; }

        /// <summary>
        /// Always passes true, as GetLocalizedIncidentDate in PMAllRecordsTable does.
        /// </summary>
        public string GetLocalizedIncidentDate()
        {
            return Util.MyFormat.ConvertSystemDateToLocalizedDate(IncDateTime, true);
        }

        public int ScanType { get; set; }
        public string ScanTypeString
        {
            get
            {
                String scanTypeString = "";
                // Codes other than 1 and 2, such as 0, give an empty string.
                switch (ScanType)
                {
                    case 1:
                        scanTypeString = Common.OnDemandScan;
                        break;
                    case 2:
                        scanTypeString = Common.ScheduledScan;
                        break;
                    default:
                        scanTypeString = "";
                        break;
                }

                return scanTypeString;
            }
        }

    }
}
