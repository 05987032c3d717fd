/*
 * Describes one patch for display: its identity, application, vendor, category, EULA, download,
 * restart, install, severity and error data, plus the group, client and server records it refers
 * to. Numeric or boolean codes sit in settable properties. Read-only properties turn each code
 * into text from the Common resources on every read. Those text properties keep no state of their
 * own, so changing a code property changes its text at once.
 */
using System.Web;
using System.Data.SqlClient;

using epswebapp.Util;

namespace epswebapp.Models
{
    public class Patch
    {
        public int PatchId { get; set; }
        public string PatchGUId { get; set; }
        public int PatchRevision { get; set; }
        public string KBArticleNumber { get; set; }
        public string Application { get; set; }
        public string ApplicationFamily { get; set; }
        public string BulletinId { get; set; }
        public string LocalizationLanguage { get; set; }
        public string Category { get; set; }
        public string Superseded { get; set; }
        public string Superseding { get; set; }
        public string ReferenceLinks { get; set; }
        public string Vendor { get; set; }
        public string Description { get; set; }
        public string PatchTitle { get; set; }
        public int PatchCategoryId { get; set; }
        public string PatchCategory { get; set; }
        public string PatchServer { get; set; }
        public string PatchServerId { get; set; }
        public int EulaStatusId { get; set; }
        /// <summary>
        /// Maps EulaStatusId 1 to the accepted text and 0 to the not-accepted text; any other id,
        /// such as 2, leaves the empty string.
        /// </summary>
        public string EulaStatus
        {
            get
            {
                string eulaStatus = "";
                switch (EulaStatusId)
                {
                    case 1: eulaStatus = Resources.Common.Accepted;    break;
                    case 0: eulaStatus = Resources.Common.NotAccepted; break;
                }
                return eulaStatus;
            }
        }
        public bool EulaAcceptRequired { get; set; }
        public string EulaUrl { get; set; }
        public string EulaAgreement { get; set; }
        public bool EulaDownloaded { get; set; }
        public bool PatchDownloadStatusId { get; set; }
        /// <summary>
        /// Reads the boolean PatchDownloadStatusId: true yields the Yes text and false the No text,
        /// so one of those two texts is always returned.
        /// </summary>
        public string PatchDownloadStatus
        {
            get
            {
                string status = "";
                switch (PatchDownloadStatusId)
                {
                    case false:  
                        status = Resources.Common.No;
                        break;
                    case true:
                        status = Resources.Common.Yes; 
                        break;
                    default:
                        status = Resources.Common.No;
                        break;
                }
                return status;
            }
        }
        public int RestartRequiredId { get; set; }
        /// <summary>
        /// Turns RestartRequiredId into text: 0 is No, 1 is Yes and 2 is the may-require text; any
        /// other value returns an empty string.
        /// </summary>
        public string RestartRequired
        {
            get
            {
                string restartRequired = "";
                switch (RestartRequiredId)
                {
                    case 0: restartRequired = Resources.Common.No; break;
                    case 1: restartRequired = Resources.Common.Yes; break;
                    case 2: restartRequired = Resources.Common.MayRequire; break;
                }
                return restartRequired;
            }
        }
        public long MaxDownloadSize { get; set; }
        public string VulnerabilitiesTargeted { get; set; }
        public int NoOfEndpointsAffected { get; set; }
        public int InstallStatusId { get; set; }
        /// <summary>
        /// Maps InstallStatusId 1 through 8 to the steps of sending notifications, downloading and
        /// installing, where 3 and 7 are the failure states and 4 and 8 the success states; 0 or
        /// any value above 8 returns an empty string.
        /// </summary>
        public string InstallStatus
        {
            get
            {
                string installStatus = "";
                switch (InstallStatusId)
                {
                    case 1: installStatus = Resources.Common.NotificationSending; break;
                    case 2: installStatus = Resources.Common.PatchDownloadNotificationSent; break;
                    case 3: installStatus = Resources.Common.PatchDownloadFailed; break;
                    case 4: installStatus = Resources.Common.PatchDownloadSuccess; break;
                    case 5: installStatus = Resources.Common.PatchInstallNotificationSent; break;
                    case 6: installStatus = Resources.Common.PatchInstallNotificationQueued; break;
                    case 7: installStatus = Resources.Common.PatchInstallFailed; break;
                    case 8: installStatus = Resources.Common.PatchInstallSuccess; break;
                    default: installStatus = ""; break;
                }
                return installStatus;
            }
        }
        /// <summary>
        /// Unlike PatchDownloadStatus, this text is stored as it is set and is not derived from a
        /// code.
        /// </summary>
        public string DownloadStatus { get; set; }
        /// <summary>
        /// Group and Client are object references that stay null until a caller sets them; no
        /// property in this class reads them.
        /// </summary>
        public Group Group { get; set; }
        public Client Client { get; set; }
        public int SeverityId { get; set; }
        /// <summary>
        /// Severity ids run from 0 (low) to 4 (unspecified); a value outside that range, for
        /// example 5 or -1, gives an empty string, which differs from the text for id 4.
        /// </summary>
        public string Severity
        {
            get
            {
                string severity = "";
                switch (SeverityId)
                {
                    case 0: severity = Resources.Common.Low; break;
                    case 1: severity = Resources.Common.Moderate; break;
                    case 2: severity = Resources.Common.Important; break;
                    case 3: severity = Resources.Common.Critical; break;
                    case 4: severity = Resources.Common.Unspecified; break;
                }
                return severity;
            }
        }
        public int SessionId { get; set; }
        public double RandomNumber { get; set; }
        public bool IsExcludedFromPatchInstall { get; set; }
        public bool IsSelectedForPatchInstall { get; set; }
        public int StatusErrorCode { get; set; }
        /// <summary>
        /// Turns StatusErrorCode into a message and, unlike the other text properties, assigns a
        /// resource text for every code. The outer switch handles the codes in the 100s, 3000s and
        /// 5000s, and many of them share the internal failure text.
        /// </summary>
        public string StatusErrorDesc
        {
            get
            {
                string strVal ="";
                switch (StatusErrorCode)
                {
                    case 102: strVal = Resources.Common.InvalidParameters; break;
                    case 110: strVal = Resources.Common.AccessIsDenied; break;
                    case 115: strVal = Resources.Common.InternetIsNotAvailable; break;
                    case 3000: strVal = Resources.Common.NotAbleToStartBITS; break;
                    case 3001:
                    case 3002:
                    case 3003:
                    case 3004:
                    case 3005:
                    case 3006:
                    case 3007:
                    case 3008:
                    case 3009:
                    case 3010:
                    case 3011:
                    case 3012:
                    case 3013:
                    case 3014: strVal = Resources.Common.InternalFailure; break;
                    case 3015: strVal = Resources.Common.FileIsNotFoundOnUpstreamServer; break;
                    case 5000:
                    case 5001:
                    case 5002:
                    case 5003: strVal = Resources.Common.InternalFailure; break;
                    case 5004: strVal = Resources.Common.PatchIsAlreadyInstalled; break;
                    case 5005:
                    case 5006: strVal = Resources.Common.InternalFailure; break;
                    case 5007: strVal = Resources.Common.AbortedPatchScanning; break;
                    case 5008: strVal = Resources.Common.InternalFailure; break;
                    case 5009: strVal = Resources.Common.AbortedPatchInstallation; break;
                    case 5010: strVal = Resources.Common.InternalFailure; break;
                    case 5011: strVal = Resources.Common.PatchScanningIsAlreadyInProgress; break;
                    case 5012:
                    case 5013: strVal = Resources.Common.InternalFailure; break;
                    case 5014:
                    // 5014 and 5016 both mean a reboot is needed, while 5015 between them falls to
                    // internal failure below.
                    case 5016: strVal = Resources.Common.SystemRequiresReboot; break;
                    case 5015:
                    case 5017:
                    case 5018:
                    case 5019:
                    case 5020: strVal = Resources.Common.InternalFailure; break;
                    // 5021 and 5027 to 5029 are not listed, so they reach the default branch and
                    // end with the generic internal error text.
                    case 5022: strVal = Resources.Common.TimeoutIsOccurredByWUA; break;
                    case 5023: strVal = Resources.Common.InsufficientDiskSpaceToInstallThePatch; break;
                    case 5024:
                    case 5025: strVal = Resources.Common.InternalFailure; break;
                    case 5026: strVal = Resources.Common.NotAbleToConnectPatchServer; break;
                    case 5030: strVal = Resources.Common.SystemRebootAndIndividualInstallRequestRequiredToInstallThisUpdate; break;
                    case 5031: strVal = Resources.Common.RetryRequiredToInstallThisUpdate; break;
                    // Codes not matched above get a second check for the patch server state codes
                    // 9 to 12; for example 11 gives the invalid-server text, while 0 or 4000 gives
                    // the generic internal error text.
                    default:
                        {
                            switch (StatusErrorCode)
                            {
                                case 9: strVal = Resources.Common.PMSisnotconfigured; break;
                                case 10: strVal = Resources.Common.PMSisuninstalled; break;
                                case 11: strVal = Resources.Common.PMSisinvalid; break;
                                case 12: strVal = Resources.Common.PMSischanged; break;
                                default: strVal = Resources.Common.InternalErrorIsOccurred; break;
                            }
                        }
                        break;
                }
                return strVal;
            }
        }
        /// <summary>
        /// Holds a full server record alongside the PatchServer and PatchServerId strings; nothing
        /// in this class keeps the two in step.
        /// </summary>
        public PMServerInfo PMServerInfo { get; set; }
    }
}
