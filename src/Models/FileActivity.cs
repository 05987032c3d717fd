/*
 * Describes one file event: the file name and extension, event details, the user by name and id,
 * the owning Client and the incident time. Location text is computed from LocationId on each read,
 * and the two date methods pass IncDateTime to MyFormat, differing only in the boolean flag.
 */
using epswebapp.Resources;
using epswebapp.Util;
using System;
using System.Web;

namespace epswebapp.Models
{
    public class FileActivity
    {

        public int LocationId { get; set; }
        public string Location
                    {
                        get
                        {
                            string returnString = "";
                            // Ids 1, 2 and 3 map to the local, removable and network drive
                            // resource strings; any other value, such as an unset 0, gives the
                            // empty string.
                            switch (this.LocationId)
                            {
                                case 1: returnString = Common.LocalDrive; break;
                                case 2: returnString = Common.RemovableDrive; break;
                                case 3: returnString = Common.NetworkDrive; break;
                            }
                            return returnString;
                        }
                    }
        public int EventId { get; set; }        
        public string FileName { get; set; }
        public string FileExtention { get; set; }
        public string EventDetails { get; set; }
        public string Username { get; set; }
        public int UserId { get; set; }

        public Client Client { get; set; }

        public int IncidentDate { get; set; }
        public DateTime IncDateTime { get; set; }

        public string GetLocalizedIncidentDate()
        {
            return MyFormat.ConvertSystemDateToLocalizedDate(this.IncDateTime,true);
        }

        public string GetLocalizedIncidentDateOnly()
        {
            return MyFormat.ConvertSystemDateToLocalizedDate(this.IncDateTime,false);
        }
    }
}
