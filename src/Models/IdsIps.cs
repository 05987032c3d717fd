using epswebapp.Util;
using System;

namespace epswebapp.Models
{
    public class IdsIps
    {
        public DateTime IncDateTime { get; set; }
        public string VulnerabilityDetected { get; set; }
        public string ActionTaken { get; set; }
        public string RuleDescription { get; set; }
        public string RuleReference { get; set; }
        public string AttackerIP { get; set; }
        public string AttackerMacAddress { get; set; }
        public string ScannedPorts { get; set; }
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
