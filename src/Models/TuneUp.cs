using epswebapp.Util;
using System;

namespace epswebapp.Models
{
    public class TuneUp
    {
        public DateTime IncDateTime { get; set; }
        public string TuneUpStatus { get; set; }
        public string LastPerformed { get; set; }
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
