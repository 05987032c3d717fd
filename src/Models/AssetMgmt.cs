using epswebapp.Util;
using System;

namespace epswebapp.Models
{
    public class AssetMgmt
    {
        public DateTime IncDateTime { get; set; }
        public string DeviceName { get; set; }
        public string SoftwareName { get; set; }
        public string Details { get; set; }
        public string Activity { get; set; }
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
