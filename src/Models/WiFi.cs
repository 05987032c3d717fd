/*
 * Records one Wi-Fi event for a client, with its network, user, physical address, event code and
 * incident time, and formats that time for display.
 */
using System;
using System.Web;

namespace epswebapp.Models
{
    public class WiFi
    {
        public int WiFiId { get; set; }
        public string WiFiName { get; set; }
        public string UserName { get; set; }
        public string PhysicalAddress { get; set; }
        public int Event { get; set; }
        /// <summary>
        /// Only Event 1 maps to WiFiEvent_0; every other value, such as 0 or 2, maps to
        /// WiFiEvent_1.
        /// </summary>
        public string EventDescription
        {
            get
            {
                if (1 == this.Event)
                    return Resources.Common.WiFiEvent_0;
                else
                    return Resources.Common.WiFiEvent_1;
            }
        }
        public Client Client { get; set; }
        public int IncidentDate { get; set; }
        public DateTime IncDateTime { get; set; }
        /// <summary>
        /// Both formatters read IncDateTime, not the integer IncidentDate; this one passes true and
        /// the date-only one passes false.
        /// </summary>
        public string GetLocalizedIncidentDate()
        {
            return Util.MyFormat.ConvertSystemDateToLocalizedDate(IncDateTime, true);
        }
        public string GetLocalizedIncidentDateOnly()
        {
            return Util.MyFormat.ConvertSystemDateToLocalizedDate(IncDateTime, false);
        }
    }
}
