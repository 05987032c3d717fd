using epswebapp.Util;
using System;

namespace epswebapp.Models
{
    public class AppConOnAccessScan
    {
        public DateTime IncDateTime { get; set; }
        public string BlockedApplication { get; set; }
        public string ApplicationVersion { get; set; }
        public string ApplicationCategory { get; set; }
        public string ApplicationPath { get; set; }
        public string UserName { get; set; }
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
