/*
 * Holds one logged event: its id, numeric category, message and incident time as an int, as a
 * DateTime and as a separate string. Category text is computed from CategoryId on each read, and
 * the two date methods pass IncDateTime to MyFormat with the flag set to true or false.
 */
using epswebapp.Resources;
using epswebapp.Util;
using System;
using System.Web;

namespace epswebapp.Models
{
    public class EventLog
    {

        public int EventId { get; set; }

        public int CategoryId { get; set; }

        public string Category {
            get
            {
                string returnString = "";
                // Any CategoryId other than 1 or 2, including the default 0, yields the empty
                // string.
                switch (this.CategoryId)
                {
                    case 1: returnString = Common.Information; break;
                    case 2: returnString = Common.Error; break;
                }
                return returnString;
            } 
        }
 
        public string Message { get; set; }

        public int IncidentDate { get; set; }

        public DateTime IncDateTime { get; set; }

        public string GetLocalizedIncidentDate()
        {
            return MyFormat.ConvertSystemDateToLocalizedDate(this.IncDateTime, true);
        }

        public string GetLocalizedIncidentDateOnly()
        {
            return MyFormat.ConvertSystemDateToLocalizedDate(this.IncDateTime, false);
        }

        public string IncDateTimeStr { get; set; }

    }
}
