/*
 * Holds report settings for a form: auto-delete and auto-email day choices, an email address, day,
 * time and month selections, and one integer flag per report kind. Each selection pairs an id
 * property with a key-value list of options, and the lists stay null until a caller assigns them.
 */
using System.Collections.Generic;
using System.Web;

using epswebapp.Controllers;
using epswebapp.Util;

namespace epswebapp.Models
{
    public class ReportSetting
    {
        public int AutoDeleteReportDaysId { get; set; }
        public int AutoDeleteReportDay { get; set; }
        public int ChkAutoDeleteReport { get; set; }
        public int AutoEmailReportsDaysId { get; set; }
        public int AutoEmailReportsDay { get; set; }
        public int ChkAutoEmailReports { get; set; }
        /// <summary>
        /// Both auto lists pair an int key with an int value, while DaysList, TimeList and
        /// MonthList use a string key.
        /// </summary>
        public List<KeyValuePair<int, int>> AutoDeleteReportDaysList { get; set; }
        public List<KeyValuePair<int, int>> AutoEmailReportsDaysList { get; set; }
        public string EmailAddress { get; set; }
        public int DaysId { get; set; }
        public List<KeyValuePair<string, int>> DaysList { get; set; }
        public int TimeId { get; set; }
        public List<KeyValuePair<string, int>> TimeList { get; set; }
        public int MonthId { get; set; }
        public List<KeyValuePair<string, int>> MonthList { get; set; }

        /// <summary>
        /// These integers, one per report kind from server and client reports through patch
        /// management, carry no logic in this class.
        /// </summary>
        public int ServerReport { get; set; }
        public int ClientReport { get; set; }
        public int VirusScan { get; set; }
        public int AntiMalware { get; set; }
        public int WebSecurity { get; set; }
        public int TuneUp { get; set; }
        public int DeviceControl { get; set; }
        public int DLP { get; set; }
        public int DataAtRestScan { get; set; }
        public int ApplicationControl { get; set; }
        public int IdsIps { get; set; }
        public int Firewall { get; set; }
        public int VulnScan { get; set; }
        public int FAM { get; set; }
        public int AssetMgmt { get; set; }
        public int PatchMgmt { get; set; }

        public int SessionId { get; set; }
        public double RandomNumber { get; set; }
    }
}
