using epswebapp.Util;
using System;

namespace epswebapp.Models
{
    public class DeviceControl
    {
        public DateTime IncDateTime { get; set; }
        public string DeviceName { get; set; }
        public string DeviceTypeName { get; set; }
        public string Manufacturer { get; set; }
        public string SerialNumber { get; set; }
        public string UserName { get; set; }
        public int ActionTakenId { get; set; }

        /// <summary>
        /// Localized name of ActionTakenId.
        /// </summary>
        public string ActionTaken
        {
            get { return MyFormat.GetActionTakenName(this.ActionTakenId); }
        }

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
