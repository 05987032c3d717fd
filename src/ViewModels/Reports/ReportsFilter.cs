/*
 * Holds the criteria and option lists for report queries, plus paging and count fields, as
 * settable properties. Dates stay as the strings that were entered, and the Get...DateTime methods
 * convert them through MyFormat on every call, so no parsed value is cached. Each option list
 * holds key-value pairs whose value type matches the property beside it: int-valued lists sit next
 * to int ids, and string-valued lists sit next to string properties.
 */
using System;
using System.Collections.Generic;
using System.Web;
using epswebapp.Models;
using epswebapp.Util;

namespace epswebapp.ViewModels.Reports
{
    public class ReportsFilter
    {
        public String StartDate { get; set; }
        public String EndDate { get; set; }

        /// <summary>
        /// Calls the converter on each use, and whatever StartDate holds, including null, goes
        /// straight to MyFormat with no check here.
        /// </summary>
        public DateTime GetStartDateTime()
        {
            return MyFormat.ConvertLocalizedDateToSystemDate(StartDate);
        }

        /// <summary>
        /// Same conversion as GetStartDateTime, applied to EndDate.
        /// </summary>
        public DateTime GetEndDateTime()
        {
            return MyFormat.ConvertLocalizedDateToSystemDate(EndDate);
        }

        public int GroupId { get; set; }
        /// <summary>
        /// GroupList holds Group model objects rather than key-value pairs, unlike the other option
        /// lists.
        /// </summary>
        public List<Group> GroupList { get; set; }

        public int DeviceTypeId { get; set; }
        public List<KeyValuePair<string, int>> DeviceTypeList { get; set; }

        public List<KeyValuePair<string, int>> ReportForList { get; set; }
        public int ReportFor { get; set; }

        public string ComputerName { get; set; }

        public List<KeyValuePair<string, int>> ReportTypeList { get; set; }
        public int ReportType { get; set; }

        // FAM Related
        public List<KeyValuePair<string, int>> FamEventList { get; set; }
        public int EventId { get; set; }
        public List<KeyValuePair<string, int>> FamLocationList { get; set; }
        public int LocationId { get; set; }
        public List<KeyValuePair<string, int>> CategoryList { get; set; }
        public int CategoryId { get; set; }
        public List<KeyValuePair<string, int>> SeverityList { get; set; }
        public int SeverityId { get; set; }
        public List<KeyValuePair<string, int>> VendorList { get; set; }
        public int VendorId { get; set; }

        public List<KeyValuePair<string, int>> ChannelList { get; set; }
        public int ChannelId { get; set; }
        public List<KeyValuePair<string, int>> ContentTypeList { get; set; }
        public int ContentTypeId { get; set; }

        public String Channel { get; set; }
        public int applicationId { get; set; }
        public int MatchedItemId { get; set; }
        public int ClientId { get; set; }


        public int UserId { get; set; }

        public string IPAddress { get; set; }

        public Boolean GetCount { get; set; }
        
        // Pagination
        public int PageNumber { get; set; }
        public int StartIndex { get; set; }
        public int MaxRecords { get; set; }

        public int ActionId { get; set; }
        public String UserName { get; set; }
        public String LoggedInUser { get; set; }
        public int ProductType { get; set; }

 
        public String ScanInfoId { get; set; }
        public int ScanInfoType { get; set; }

        public int RecordCount { get; set; }
        public int RecordCountAuth { get; set; }
        public int RecordCountUnAuth { get; set; }
        public int RowId { get; set; }
        public String GroupName { get; set; }
        public int SessionId { get; set; }
        public String OtherItemIds { get; set; }

        // PM related
        public string PatchTitle { get; set; }
        public int PatchId { get; set; }

        public List<KeyValuePair<string, int>> PatchStatusList { get; set; }
        public int PatchStatus { get; set; }

        /// <summary>
        /// Its pairs carry string values, which match the string AssetOperatingSystem beside it,
        /// unlike int-valued lists such as RAMList.
        /// </summary>
        public List<KeyValuePair<string, string>> assetOperatingSystemList { get; set; }
        public String AssetOperatingSystem { get; set; }
        public String AssetOperatingSystemName { get; set; }

        public List<KeyValuePair<string, string>> ApplicationList { get; set; }
        public String ApplicationName { get; set; }

        public List<KeyValuePair<string, string>> SystemManufacturerList { get; set; }
        public String SystemManufacturer { get; set; }

        public List<KeyValuePair<string, int>> RAMList { get; set; }
        public int RAM { get; set; }
        
        public List<KeyValuePair<string, string>> ProcessorList { get; set; }
        public String ProcessorName { get; set; }

        public String LastShutdownBefore { get; set; }
        /// <summary>
        /// Converts LastShutdownBefore the same way as the start and end dates, with no null or
        /// format check in this class.
        /// </summary>
        public DateTime GetLastShutdownBeforeDateTime()
        {
            return MyFormat.ConvertLocalizedDateToSystemDate(LastShutdownBefore);
        }

    }
}
