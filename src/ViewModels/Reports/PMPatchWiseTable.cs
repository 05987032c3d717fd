/*
 * Defines two patch-keyed report rows: one with per-patch missing and installed endpoint counts,
 * and a popup row for one patch event. The popup row turns its date, scan type and installation
 * error code into display text. Its error mapping never returns an empty string, unlike its
 * scan-type mapping, which returns an empty string for unknown codes.
 */
using System;
using System.Web;
using epswebapp.Models;
using epswebapp.Resources;

namespace epswebapp.ViewModels.Reports
{
    public class PMPatchWiseTable
    {
        public Patch Patch { get; set; }
        public int PatchesMissingOnEndpoints { get; set; }
        public int PatchesInstalledOnEndpoints { get; set; }        
    }

    public class PMPatchWisePopupTable
    {
        public Patch Patch { get; set; }
        public DateTime IncDateTime { get; set; }

        /// <summary>
        /// Uses the true flag of MyFormat's converter, like the other popup rows.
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
                // 1 and 2 map to Common scan texts, and any other code gives an empty string.
                String scanTypeString = "";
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

        public int InstallationErrorcode { get; set; }
        public string GetInstallationErrorMessage()
        {
            string strInstallationErrorMessage = "";
            // Code 0 shows as a dash, each listed code has its own Common message, and every other
            // value falls to the general one. For example, 5004 gives PatchError5004, while 5005
            // or -1 gives PatchErrorGeneralInstallation.
            switch (InstallationErrorcode)
            {
                case 0: strInstallationErrorMessage = "-"; break;

                case 5004: strInstallationErrorMessage = Common.PatchError5004; break;
                case 5007: strInstallationErrorMessage = Common.PatchError5007; break;
                case 5009: strInstallationErrorMessage = Common.PatchError5009; break;
                case 5011: strInstallationErrorMessage = Common.PatchError5011; break;
                case 5014: strInstallationErrorMessage = Common.PatchError5014; break;
                case 5016: strInstallationErrorMessage = Common.PatchError5016; break;
                case 5022: strInstallationErrorMessage = Common.PatchError5022; break;
                case 5023: strInstallationErrorMessage = Common.PatchError5023; break;
                case 5026: strInstallationErrorMessage = Common.PatchError5026; break;                
                
                case 5030: strInstallationErrorMessage = Common.PatchError5030; break;
                case 5031: strInstallationErrorMessage = Common.PatchError5031; break;
                case 5035: strInstallationErrorMessage = Common.PatchError5035; break;
                
                default: strInstallationErrorMessage = Common.PatchErrorGeneralInstallation; 
                    break;
            }

            return strInstallationErrorMessage;
        }     
    }
}
