/*
 * Describes one patch-record row that pairs a Patch with a Client, and turns its numeric codes
 * into display text. The status and scan-type getters map known codes to Common texts and give an
 * empty string for any other value. The date methods pass IncDateTime to MyFormat with different
 * flags.
 */
using System;
using System.Web;
using epswebapp.Models;
using epswebapp.Resources;

namespace epswebapp.ViewModels.Reports
{
    public class PMAllRecordsTable
    {
        public Patch Patch { get; set; }
        public Client Client { get; set; }
        public int IsInstalled { get; set; } // 1- Installed, 0- Missing

        public string PatchStatusString 
        {
            get
            {
                String patchStatusString = "";
                // Only 0 and 1 map to text, so a value of 2 or -1 shows as an empty string.
                switch (IsInstalled)
                {
                    case 0:
                        patchStatusString = Common.Missing;
                        break;
                    case 1:
                        patchStatusString = Common.Installed;
                        break;
                    default:
                        patchStatusString = "";
                        break;
                }

                return patchStatusString;
            }
        }
        
        public int IncidentDate { get; set; }
        public DateTime IncDateTime { get; set; }

        /// <summary>
        /// Differs from GetLocalizedIncidentDateOnly only in passing true instead of false to the
        /// converter.
        /// </summary>
        public string GetLocalizedIncidentDate()
        {
            return Util.MyFormat.ConvertSystemDateToLocalizedDate(IncDateTime, true);
        }
        public string GetLocalizedIncidentDateOnly()
        {
            return Util.MyFormat.ConvertSystemDateToLocalizedDate(IncDateTime, false);
        }
        public int ScanType { get; set; }
        public string ScanTypeString
        {
            get
            {
                String scanTypeString = "";
                // 1 gives Common.OnDemandScan and 2 gives Common.ScheduledScan, while 0 or any
                // other code yields an empty string.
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
