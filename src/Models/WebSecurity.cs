using epswebapp.Util;
using System;

namespace epswebapp.Models
{
    public class WebSecurity
    {
        public DateTime IncDateTime { get; set; }
        public string Website { get; set; }
        public string Category { get; set; }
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
