/*
 * Carries one firewall record as plain properties: local and remote address and port, protocol,
 * direction, level, protocol type, exception name, the owning Client and the incident time.
 */
using epswebapp.Resources;
using epswebapp.Util;
using System;
using System.Web;

namespace epswebapp.Models
{
    public class Firewall
    {

        public int FirewallId { get; set; }        
        public string LocalIp { get; set; }       
        public string RemoteIp { get; set; }        
        public string Protocol { get; set; }
        public string Direction { get; set; }
        public string FirewallLevel { get; set; }
        public string ProtocolType { get; set; }
        public int LocalPort { get; set; }
        public int RemotePort { get; set; }
        public string ExceptionName { get; set; }

        public Client Client { get; set; }

        public int IncidentDate { get; set; }
        public DateTime IncDateTime { get; set; }

        /// <summary>
        /// Both date methods format IncDateTime through MyFormat; only the boolean flag differs,
        /// true here and false in the date-only variant.
        /// </summary>
        public string GetLocalizedIncidentDate()
        {
            return MyFormat.ConvertSystemDateToLocalizedDate(this.IncDateTime,true);
        }

        public string GetLocalizedIncidentDateOnly()
        {
            return MyFormat.ConvertSystemDateToLocalizedDate(this.IncDateTime, false);
        }
    }
}
