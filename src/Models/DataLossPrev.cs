using epswebapp.Util;
using System;

namespace epswebapp.Models
{
    public class DataLossPrev
    {
        public DateTime IncDateTime { get; set; }
        public string Username { get; set; }
        public string FilePath { get; set; }
        public string FileType { get; set; }
        public string ContentType { get; set; }
        public string MatchedItem { get; set; }
        public string ChannelType { get; set; }
        public string ChannelDetails { get; set; }
        public string Sender { get; set; }
        public string Receiver { get; set; }
        public string Subject { get; set; }
        public string ActionTaken { get; set; }
        public string ScanInfoId { get; set; }
        public string ScanType { get; set; }
        public int ConfidentialDataIncidents { get; set; }
        public int DataDictionaryIncidents { get; set; }
        public string Type { get; set; }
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
