using epswebapp.Util;
using System;

namespace epswebapp.Models
{
    public class Virus
    {
        public DateTime IncDateTime { get; set; }
        public string InfectedFile { get; set; }
        public string VirusName { get; set; }
        public string ActionTaken { get; set; }
        public string Module { get; set; }
        public int ModuleId { get; set; }
        public string UserName { get; set; }
        public string Version { get; set; }
        public string InfectionSource { get; set; }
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
