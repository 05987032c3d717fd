using epswebapp.Util;
using System;

namespace epswebapp.Models
{
    public class Client
    {
        public int ClientId { get; set; }
        public string ComputerName { get; set; }
        public string DomainName { get; set; }
        public string IPAddress { get; set; }
        public string Username { get; set; }
        public Group Group { get; set; }
        public string OperatingSystem { get; set; }
        public string OSManufacturer { get; set; }
        public string ProcessorName { get; set; }
        public decimal Ram { get; set; }
        public DateTime SystemLastShutDownTime { get; set; }

        /// <summary>
        /// Date only, from SystemLastShutDownTime.
        /// </summary>
        public string GetLocalizedSystemLastShutDownDateOnly()
        {
            return MyFormat.ConvertSystemDateToLocalizedDate(this.SystemLastShutDownTime, false);
        }
    }
}
