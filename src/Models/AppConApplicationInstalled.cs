using epswebapp.Util;
using System;

namespace epswebapp.Models
{
    public class AppConApplicationInstalled
    {
        public DateTime IncDateTime { get; set; }
        public string ModuleName { get; set; }
        public string Summary { get; set; }
        public int UnAuthorizedAppCnt { get; set; }
        public int AuthorizedAppCnt { get; set; }
        public int ScanInfoType { get; set; }
        public int InstalledAppCnt { get; set; }
        public string ScanInfoId { get; set; }
        public string ApplicationName { get; set; }
        public string Version { get; set; }
        public string ApplicationCategory { get; set; }
        public string ApplicationPath { get; set; }
        public string Publisher { get; set; }
        public Client Client { get; set; }

        /// <summary>
        /// Formats IncDateTime with time.
        /// </summary>
        public string GetLocalizedIncidentDate()
        {
            return MyFormat.ConvertSystemDateToLocalizedDate(this.IncDateTime, true);
        }
    }
}
