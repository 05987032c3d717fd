/*
 * Static helpers for dates, option lists, id-to-name lookups, chart data, text escaping, error
 * status codes and calls to a PM server. Dates go to and from a "day month-name year" text whose
 * month names come from the Common strings, and the month list is what links the two directions.
 * The three PM server calls build a URL from host, port and SSL flag, send an HTTP request and
 * return the URL-decoded body. Each of the three logs any exception and returns an empty string.
 * The class holds no state, and every list is built fresh on each call.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Web;
using System.Web.Mvc;
using epswebapp.DBHelpers;
using epswebapp.Filters;
using epswebapp.Models;
using epswebapp.Resources;
using epswebapp.ViewModels.Home;

namespace epswebapp.Util
{
    public static class MyFormat
    {
        /// <summary>
        /// Zero-based offset of the first record on a one-based page: page 3 with 20 per page gives
        /// (3 - 1) * 20 = 40. Page 0 or lower gives a negative offset, which is not checked here.
        /// </summary>
        public static int GetStartIndex(int pageNumber, int recordsPerPage)
        {
            return (pageNumber - 1) * recordsPerPage;
        }

        /// <summary>
        /// Parses the text made by ConvertSystemDateToLocalizedDate back to a DateTime at midnight.
        /// A null input yields the current date and time, not an error.
        /// </summary>
        public static DateTime ConvertLocalizedDateToSystemDate(string locDate)
        {
            if (locDate == null)
                return DateTime.Now;

            //day-mon-year : 13 Apr 2019
            string[] arr = locDate.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            // The month name becomes its number through the month list, so "13 " + April's name +
            // " 2019" becomes "13-04-2019" for ParseExact. An unknown name gives -1, formatted as
            // "-01", and ParseExact throws. Fewer than three words throw IndexOutOfRangeException,
            // and a trailing time part from the withTime format is a fourth word and is ignored.
            // The null provider means the current culture is used.
            return DateTime.ParseExact(arr[0] + "-" + GetMonthNumberByLocalizedName(arr[1]).ToString("00") + "-" + arr[2], "d-MM-yyyy", null);
        }

        public static string ConvertSystemDateToLocalizedDate(DateTime systemDate)
        {
            // Date only, as in "05 " + month name + " 2019".
            return ConvertSystemDateToLocalizedDate(systemDate, false);
        }

        /// <summary>
        /// Builds day, localized month name and year. For example, 5 April 2019 14:03:09 gives "05
        /// " + April's name + " 2019", or with withTime "... 2019 (14:03:09)" on a 24-hour clock.
        /// DateTime.MinValue stands for no date and gives an empty string.
        /// </summary>
        public static string ConvertSystemDateToLocalizedDate(DateTime systemDate, bool withTime)
        {
            if (systemDate == DateTime.MinValue)
                return "";

            string locDate = "";
            if (withTime)
            {
                locDate = systemDate.ToString("dd ") + GetMonthLocalizedNameByNumber(systemDate.Month) + systemDate.ToString(" yyyy (HH:mm:ss)");
            }
            else
            {
                locDate = systemDate.ToString("dd ") + GetMonthLocalizedNameByNumber(systemDate.Month) + systemDate.ToString(" yyyy");
            }
            return locDate;
        }

        /// <summary>
        /// Day and month name only, e.g. "05 " + April's name. Unlike
        /// ConvertSystemDateToLocalizedDate, it has no DateTime.MinValue check, so an unset date
        /// prints as day 01 of month 1.
        /// </summary>
        public static string ConvertSystemDateToLocalizedShortDate(DateTime systemDate)
        {
            return systemDate.ToString("dd ") + GetMonthLocalizedNameByNumber(systemDate.Month);
        }

        /// <summary>
        /// Inverse of GetMonthLocalizedNameByNumber: the position in the month list is the month
        /// number, 1 to 12. The match is exact and case-sensitive. A name not in the list returns
        /// -1, and null returns 0.
        /// </summary>
        public static int GetMonthNumberByLocalizedName(string locName)
        {
            if (locName == null)
                return 0;

            List<string> monthNames = GetMonthLocalizedNameList();
            return monthNames.IndexOf(locName);
        }

        /// <summary>
        /// Indexes the month list directly, so 1 to 12 give names and 0 gives an empty string. Any
        /// other number, negative or above 12, throws ArgumentOutOfRangeException.
        /// </summary>
        public static string GetMonthLocalizedNameByNumber(int monthNumber)
        {
            if (monthNumber == 0)
                return "";

            List<string> monthNames = GetMonthLocalizedNameList();
            return monthNames[monthNumber];
        }

        /// <summary>
        /// Index 0 holds an empty entry so that each month name sits at its own month number. The
        /// list is rebuilt from the Common strings on every call, so a caller may change it without
        /// affecting other callers.
        /// </summary>
        public static List<string> GetMonthLocalizedNameList()
        {
            return new List<string>() {"", Common.Month_1, Common.Month_2, Common.Month_3, Common.Month_4,
        Common.Month_5, Common.Month_6, Common.Month_7, Common.Month_8, Common.Month_9, Common.Month_10, Common.Month_11, Common.Month_12};
        }

        /// <summary>
        /// Pairs a display name with a day number running from Sunday 0 to Saturday 6, the same
        /// numbering as System.DayOfWeek.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetWeekLocalizedNameList()
        {
            return new List<KeyValuePair<string, int>>() {
            new KeyValuePair<string, int>(Common.Sunday, 0),
            new KeyValuePair<string, int>(Common.Monday, 1),
            new KeyValuePair<string, int>(Common.Tuesday, 2),
            new KeyValuePair<string, int>(Common.Wednesday, 3),
            new KeyValuePair<string, int>(Common.Thursday, 4),
            new KeyValuePair<string, int>(Common.Friday, 5),
            new KeyValuePair<string, int>(Common.Saturday, 6)
            };
        }

        /// <summary>
        /// Key and value are the same number, so the text shown and the value stored match: 60, 120
        /// or 180.
        /// </summary>
        public static List<KeyValuePair<int, int>> GetDeleteDaysList()
        {
            return new List<KeyValuePair<int, int>>() {
            new KeyValuePair<int, int>(60, 60),
            new KeyValuePair<int, int>(120, 120),
            new KeyValuePair<int, int>(180, 180)
            };
        }

        /// <summary>
        /// Same shape as GetDeleteDaysList, with 1, 7 or 14 as both text and value.
        /// </summary>
        public static List<KeyValuePair<int, int>> GetEmailDaysList()
        {
            return new List<KeyValuePair<int, int>>() {
            new KeyValuePair<int, int>(1, 1),
            new KeyValuePair<int, int>(7, 7),
            new KeyValuePair<int, int>(14, 14)
            };
        }

        /// <summary>
        /// Twenty-four entries pairing an "HH:00" label with its hour, from 0 to 23.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetTimeHourList()
        {
            return new List<KeyValuePair<string, int>>() {
            new KeyValuePair<string, int>("00:00", 0),
            new KeyValuePair<string, int>("01:00", 1),
            new KeyValuePair<string, int>("02:00", 2),
            new KeyValuePair<string, int>("03:00", 3),
            new KeyValuePair<string, int>("04:00", 4),
            new KeyValuePair<string, int>("05:00", 5),
            new KeyValuePair<string, int>("06:00", 6),
            new KeyValuePair<string, int>("07:00", 7),
            new KeyValuePair<string, int>("08:00", 8),
            new KeyValuePair<string, int>("09:00", 9),
            new KeyValuePair<string, int>("10:00", 10),
            new KeyValuePair<string, int>("11:00", 11),
            new KeyValuePair<string, int>("12:00", 12),
            new KeyValuePair<string, int>("13:00", 13),
            new KeyValuePair<string, int>("14:00", 14),
            new KeyValuePair<string, int>("15:00", 15),
            new KeyValuePair<string, int>("16:00", 16),
            new KeyValuePair<string, int>("17:00", 17),
            new KeyValuePair<string, int>("18:00", 18),
            new KeyValuePair<string, int>("19:00", 19),
            new KeyValuePair<string, int>("20:00", 20),
            new KeyValuePair<string, int>("21:00", 21),
            new KeyValuePair<string, int>("22:00", 22),
            new KeyValuePair<string, int>("23:00", 23)
            };
        }

        /// <summary>
        /// The order fixes the positions for any caller that indexes this list: All at 0, then Low,
        /// Medium and High at 1 to 3.
        /// </summary>
        public static List<string> GetSeverityText()
        {
            return new List<string>
        {
            Common.All,
            Common.Low,
            Common.Medium,
            Common.High
        };
        }

        /// <summary>
        /// Ids 3, 4 and 5 have no entry, so the list holds 27 types: 1, 2 and 6 to 30.
        /// GetDeviceTypeName covers the same ids and has to be kept in step with this list.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetDeviceTypeList()
        {
            return new List<KeyValuePair<string, int>>() {
            new KeyValuePair<string, int>(Common.DeviceType_1, 1),
            new KeyValuePair<string, int>(Common.DeviceType_2, 2),
            new KeyValuePair<string, int>(Common.DeviceType_6, 6),
            new KeyValuePair<string, int>(Common.DeviceType_7, 7),
            new KeyValuePair<string, int>(Common.DeviceType_8, 8),
            new KeyValuePair<string, int>(Common.DeviceType_9, 9),
            new KeyValuePair<string, int>(Common.DeviceType_10, 10),
            new KeyValuePair<string, int>(Common.DeviceType_11, 11),
            new KeyValuePair<string, int>(Common.DeviceType_12, 12),
            new KeyValuePair<string, int>(Common.DeviceType_13, 13),
            new KeyValuePair<string, int>(Common.DeviceType_14, 14),
            new KeyValuePair<string, int>(Common.DeviceType_15, 15),
            new KeyValuePair<string, int>(Common.DeviceType_16, 16),
            new KeyValuePair<string, int>(Common.DeviceType_17, 17),
            new KeyValuePair<string, int>(Common.DeviceType_18, 18),
            new KeyValuePair<string, int>(Common.DeviceType_19, 19),
            new KeyValuePair<string, int>(Common.DeviceType_20, 20),
            new KeyValuePair<string, int>(Common.DeviceType_21, 21),
            new KeyValuePair<string, int>(Common.DeviceType_22, 22),
            new KeyValuePair<string, int>(Common.DeviceType_23, 23),
            new KeyValuePair<string, int>(Common.DeviceType_24, 24),
            new KeyValuePair<string, int>(Common.DeviceType_25, 25),
            new KeyValuePair<string, int>(Common.DeviceType_26, 26),
            new KeyValuePair<string, int>(Common.DeviceType_27, 27),
            new KeyValuePair<string, int>(Common.DeviceType_28, 28),
            new KeyValuePair<string, int>(Common.DeviceType_29, 29),
            new KeyValuePair<string, int>(Common.DeviceType_30, 30)
            };
        }

        /// <summary>
        /// Turns a tune-up status into text. The four named cases compare TypeId with
        /// TuneUpInfoType values, and any other value is taken as a count of days, e.g. 5 gives "5
        /// " + the days-ago text. A null TypeId also falls to the default and, because null
        /// concatenates as empty, gives " " + the days-ago text.
        /// </summary>
        public static string GetTuneUpInfo(int? TypeId)
        {
            string days = "";
            switch (TypeId)
            {
                case (int)Enums.TuneUpInfoType.Today: days = Common.Today;
                    break;
                case (int)Enums.TuneUpInfoType.Yesterday: days = Common.Yesterday;
                    break;
                case (int)Enums.TuneUpInfoType.never: days = Common.NotTuned;
                    break;
                case (int)Enums.TuneUpInfoType.tunedUp: days = Common.Tuned;
                    break;
                default: days = TypeId + " " + Common.daysago;
                    break;
            }

            return days;
        }

        /// <summary>
        /// Maps the same ids as GetDeviceTypeList to their names. Null returns null, while an id
        /// with no case, such as 3, returns an empty string. A caller that only tests for null will
        /// not catch the second case.
        /// </summary>
        public static string GetDeviceTypeName(int? deviceTypeId)
        {
            if (!deviceTypeId.HasValue)
                return null;

            string name = "";
            switch (deviceTypeId)
            {
                case 1: name = Common.DeviceType_1; break;
                case 2: name = Common.DeviceType_2; break;
                case 6: name = Common.DeviceType_6; break;
                case 7: name = Common.DeviceType_7; break;
                case 8: name = Common.DeviceType_8; break;
                case 9: name = Common.DeviceType_9; break;
                case 10: name = Common.DeviceType_10; break;
                case 11: name = Common.DeviceType_11; break;
                case 12: name = Common.DeviceType_12; break;
                case 13: name = Common.DeviceType_13; break;
                case 14: name = Common.DeviceType_14; break;
                case 15: name = Common.DeviceType_15; break;
                case 16: name = Common.DeviceType_16; break;
                case 17: name = Common.DeviceType_17; break;
                case 18: name = Common.DeviceType_18; break;
                case 19: name = Common.DeviceType_19; break;
                case 20: name = Common.DeviceType_20; break;
                case 21: name = Common.DeviceType_21; break;
                case 22: name = Common.DeviceType_22; break;
                case 23: name = Common.DeviceType_23; break;
                case 24: name = Common.DeviceType_24; break;
                case 25: name = Common.DeviceType_25; break;
                case 26: name = Common.DeviceType_26; break;
                case 27: name = Common.DeviceType_27; break;
                case 28: name = Common.DeviceType_28; break;
                case 29: name = Common.DeviceType_29; break;
                case 30: name = Common.DeviceType_30; break;
            }

            return name;
        }

        /// <summary>
        /// Null returns null, 1 and 2 give their names, and any other id gives an empty string.
        /// </summary>
        public static string GetActionTakenName(int? actionId)
        {
            if (!actionId.HasValue)
                return null;

            string name = "";
            switch (actionId)
            {
                case 1: name = Common.AccessDenied; break;
                case 2: name = Common.WriteAccessDenied; break;

            }

            return name;
        }

        /// <summary>
        /// Same ids and null handling as GetActionTakenName, but it picks the AccessDenied_1 and
        /// WriteAccessDenied_1 strings instead.
        /// </summary>
        public static string GetActionTakenName_Message(int? actionId)
        {
            if (!actionId.HasValue)
                return null;

            string name = "";
            switch (actionId)
            {
                case 1: name = Common.AccessDenied_1; break;
                case 2: name = Common.WriteAccessDenied_1; break;

            }

            return name;
        }

        /// <summary>
        /// Null returns null, 1 to 3 give a category name, and any other id gives an empty string.
        /// </summary>
        public static string GetTuneupCategory(int? categoryId)
        {
            if (!categoryId.HasValue)
                return null;

            string name = "";
            switch (categoryId)
            {
                case 1: name = Common.TuneupCategory1; break;
                case 2: name = Common.TuneupCategory2; break;
                case 3: name = Common.TuneupCategory3; break;
            }
            return name;
        }

        /// <summary>
        /// Null returns null, 1 to 5 give a product name, and any other id gives an empty string.
        /// </summary>
        public static string GetProductType(int? productId)
        {
            if (!productId.HasValue)
                return null;

            string name = "";
            switch (productId)
            {
                case 1: name = Common.Business; break;
                case 2: name = Common.Total; break;
                case 3: name = Common.Sme; break;
                case 4: name = Common.BusinessPlus; break;
                case 5: name = Common.EnterpriseSuite; break;
            }
            return name;
        }

        /// <summary>
        /// Logs the exception and returns a result whose status shows the kind of failure: 555 for
        /// a MySqlException, 500 for anything else. Only the exception's own type is checked, so a
        /// MySqlException wrapped inside another exception yields 500.
        /// </summary>
        public static HttpStatusCodeResult SetAndReturnErrorResponseStatus(Exception ex)
        {
            Log.Error(ex);

            if (ex is MySqlException)
                return new HttpStatusCodeResult(555);   // 555 (Custom) => mysql exception error
            else
                return new HttpStatusCodeResult(500);   // server error code
        }

        /// <summary>
        /// Same logging and code mapping as SetAndReturnErrorResponseStatus, but it sets the code
        /// on a response the caller already holds. The two have to use the same codes so clients
        /// see one scheme.
        /// </summary>
        public static void SetErrorResponseStatus(Exception ex, HttpResponseBase response)
        {
            Log.Error(ex);

            if (ex is MySqlException)
                response.StatusCode = 555;   // 555 (Custom) => mysql exception error
            else
                response.StatusCode = 500;   // server error code
        }

        /// <summary>
        /// Escapes the five XML special characters and passes null through unchanged. For example,
        /// a&lt;b &amp; "c" becomes a&amp;lt;b &amp;amp; &amp;quot;c&amp;quot;.
        /// </summary>
        public static string ReplaceSpecialCharactors(string inStr)
        {
            if (inStr == null)
                return inStr;

            // The ampersand must be replaced first. Otherwise the entities added by the later
            // replacements would be escaped again: "<" must become "&lt;", not "&amp;lt;".
            inStr = inStr.Replace("&", "&amp;");
            inStr = inStr.Replace("<", "&lt;");
            inStr = inStr.Replace(">", "&gt;");
            inStr = inStr.Replace("\"", "&quot;");
            inStr = inStr.Replace("'", "&apos;");

            //& => &amp;, < => &lt;, > => &gt;, " => &quot;,' => &apos;

            return inStr;
        }

        /// <summary>
        /// Undoes ReplaceSpecialCharactors, so a&amp;lt;b &amp;amp; &amp;quot;c&amp;quot; turns
        /// back into a&lt;b &amp; "c". Null is passed through unchanged.
        /// </summary>
        public static string RestoreSpecialCharactors(string inStr)
        {
            if (inStr == null)
                return inStr;

            // Reverses the replacements made by ReplaceSpecialCharactors, one entity per step. The
            // ampersand comes last, so that an escaped "&amp;lt;" gives back "&lt;", not "<".
            inStr = inStr.Replace("&lt;", "<");
            inStr = inStr.Replace("&gt;", ">");
            inStr = inStr.Replace("&quot;", "\"");
            inStr = inStr.Replace("&apos;", "'");
            inStr = inStr.Replace("&amp;", "&");

            //& => &amp;, < => &lt;, > => &gt;, " => &quot;,' => &apos;

            return inStr;
        }

        /// <summary>
        /// Pads a chart list up to maxValues entries with placeholder items that have Key
        /// placeHolder, Value null and Id 0. The list is changed in place, and the same instance is
        /// returned. A null list gives null, an empty list stays empty, and a list already as long
        /// as maxValues or longer is left unchanged.
        /// </summary>
        public static List<DashboardChart> GetFormattedObjectList4Chart(List<DashboardChart> chartList, int maxValues, string placeHolder)
        {
            if (chartList == null)
                return null;

            int listCount = chartList.Count;

            if (listCount == maxValues || listCount == 0)
                return chartList;

            // Example: 3 entries with maxValues 5 get two placeholders added, at indexes 3 and 4.
            for (int i = listCount; i < maxValues; i++)
            {
                chartList.Add(new DashboardChart { Key = placeHolder, Value = null, Id = 0 });
            }
            return chartList;
        }

        /// <summary>
        /// Both values are needed. If either is null, the result is null rather than an empty
        /// string.
        /// </summary>
        public static string GetOsName(int? osPlatform, int? osId)
        {
            if (!osPlatform.HasValue || !osId.HasValue)
                return null;

            string name = "";

            // osPlatform selects which numbering osId uses: -1 gives a generic family, 0, 1 and 2
            // each have their own table. Any other platform, or an id with no case, yields "".
            if (osPlatform == -1 && osPlatform != null)
            {
                switch (osId)
                {
                    case 0: name = Common.Windows; break;
                    case 1: name = Common.Mac; break;
                    case 2: name = Common.Linux; break;
                }
            }
            else if (osPlatform == 0 && osPlatform != null)
            {
                // For platform 0, ids 0 to 11 give Windows names and 100, 102 to 109, 1010 and
                // 1011 give Mac names. Ids 26 to 29 reuse device type names, and 12 to 25 and 101
                // are listed only so that they give an empty string.
                switch (osId)
                {
                    case 12:
                    case 13:
                    case 14:
                    case 15:
                    case 16:
                    case 17:
                    case 18:
                    case 19:
                    case 20:
                    case 21:
                    case 22:
                    case 23:
                    case 24:
                    case 25:
                    case 101: break;
                    case 0: name = Common.Windows; break;
                    case 1: name = Common.Windows1; break;
                    case 2: name = Common.Windows2; break;
                    case 3: name = Common.Windows3; break;
                    case 4: name = Common.Windows4; break;
                    case 5: name = Common.Windows5; break;
                    case 6: name = Common.Windows6; break;
                    case 7: name = Common.Windows7; break;
                    case 8: name = Common.Windows8; break;
                    case 9: name = Common.Windows9; break;
                    case 10: name = Common.Windows10; break;
                    case 11: name = Common.Windows11; break;
                    case 100: name = Common.Mac100; break;
                    case 102: name = Common.Mac102; break;
                    case 103: name = Common.Mac103; break;
                    case 104: name = Common.Mac104; break;
                    case 105: name = Common.Mac105; break;
                    case 106: name = Common.Mac106; break;
                    case 107: name = Common.Mac107; break;
                    case 108: name = Common.Mac108; break;
                    case 109: name = Common.Mac109; break;
                    case 1010: name = Common.Mac1010; break;
                    case 1011: name = Common.Mac1011; break;
                    case 26: name = Common.DeviceType_26; break;
                    case 27: name = Common.DeviceType_27; break;
                    case 28: name = Common.DeviceType_28; break;
                    case 29: name = Common.DeviceType_29; break;


                }
            }
            else if (osPlatform == 1 && osPlatform != null)
            {
                // Platform 1 also knows 1012, which platform 0 does not; here too 101 gives an
                // empty string.
                switch (osId)
                {
                    case 101: break;
                    case 0: name = Common.Mac; break;
                    case 100: name = Common.Mac100; break;
                    case 102: name = Common.Mac102; break;
                    case 103: name = Common.Mac103; break;
                    case 104: name = Common.Mac104; break;
                    case 105: name = Common.Mac105; break;
                    case 106: name = Common.Mac106; break;
                    case 107: name = Common.Mac107; break;
                    case 108: name = Common.Mac108; break;
                    case 109: name = Common.Mac109; break;
                    case 1010: name = Common.Mac1010; break;
                    case 1011: name = Common.Mac1011; break;
                    case 1012: name = Common.Mac1012; break;

                }
            }
            else if (osPlatform == 2 && osPlatform != null)
            {
                // Platform 2: ids 0 to 8 give Linux names, and any other id gives an empty string.
                switch (osId)
                {
                    case 0: name = Common.Linux; break;
                    case 1: name = Common.Linux1; break;
                    case 2: name = Common.Linux2; break;
                    case 3: name = Common.Linux3; break;
                    case 4: name = Common.Linux4; break;
                    case 5: name = Common.Linux5; break;
                    case 6: name = Common.Linux6; break;
                    case 7: name = Common.Linux7; break;
                    case 8: name = Common.Linux8; break;
                }
            }
            return name;
        }

        /// <summary>
        /// Makes sure the chart has an entry for each platform id 0, 1 and 2, appending any missing
        /// one with Value 0. A list of exactly three entries is returned as it is, without checking
        /// its ids. The list is changed in place, and a null list throws.
        /// </summary>
        public static List<DashboardChart> GetAllPlatformsIncluded(List<DashboardChart> chartList)
        {
            if (chartList.Count == 3)
                return chartList;

            // Each Find checks for one id. For example, a list holding only ids 0 and 2 gets a Mac
            // entry with Id 1 appended at its end.
            if (chartList.Find(x => x.Id == 0) == null)
                chartList.Add(new DashboardChart() { Key = Common.Windows, Value = 0 });
            if (chartList.Find(x => x.Id == 1) == null)
                chartList.Add(new DashboardChart() { Id = 1, Key = Common.Mac, Value = 0 });
            if (chartList.Find(x => x.Id == 2) == null)
                chartList.Add(new DashboardChart() { Id = 2, Key = Common.Linux, Value = 0 });
            return chartList;
        }

        /// <summary>
        /// Sends requestData as a JSON POST to the PM server found by pmServerId and returns the
        /// URL-decoded response body. Host, port and SSL flag come from
        /// ApiDbHelper.GetPMServerInfo. A missing or incomplete record, a network error or an error
        /// status all end in an empty string, so callers cannot tell a failure from an empty reply.
        /// </summary>
        public static string PostJsonToPmsWebService(string pmServerId, string partialUrl, string requestData)
        {
            try
            {
                var pmServerInfo = ApiDbHelper.GetPMServerInfo(pmServerId);

                // Incomplete server data stops the call here, before any request is made. An empty
                // host name is turned away by the next check.
                if (pmServerInfo == null || pmServerInfo.PMServer == null || pmServerInfo.SslEnabled == null || pmServerInfo.Port == null)
                {
                    return "";
                }
                else if (pmServerInfo.PMServer == "")
                {
                    return "";
                }

                string urlAddress = string.Format("{0}://{1}:{2}/{3}", (pmServerInfo.SslEnabled == 1)? "https" : "http", pmServerInfo.PMServer, pmServerInfo.Port, partialUrl);

                //request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAddress);

                // The timeout is in milliseconds, so 600000 is ten minutes.
                request.Timeout = 600000;
                request.Method = "POST";
                // A null requestData throws here, and the catch below turns it into an empty
                // string.
                byte[] byteArray = Encoding.UTF8.GetBytes(requestData);

                //put text to request
                request.ContentType = "application/json";
                // The length is taken from the UTF-8 bytes, not the string, because characters
                // outside ASCII take more than one byte. It has to be set before the request
                // stream is opened.
                request.ContentLength = byteArray.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(byteArray, 0, byteArray.Length);
                }

                //output from web service; the using blocks close all instances, also when a read fails
                using (WebResponse serviceRes = request.GetResponse())
                using (StreamReader streamRead = new StreamReader(serviceRes.GetResponseStream()))
                {
                    //readable format
                    string serviceResOutput = HttpUtility.UrlDecode(streamRead.ReadToEnd());

                    // The body was URL-decoded before this return, so percent sequences become
                    // characters and "+" becomes a space, even inside a plain JSON reply.
                    return serviceResOutput;
                }
            }
            catch (Exception ex)
            {
                // Every exception, from the database lookup through the whole HTTP exchange, is
                // logged and turned into an empty string.
                Log.Error(ex);

                return "";
            }
        }

        /// <summary>
        /// Same as PostJsonToPmsWebService, but it sends no body, so the request uses
        /// HttpWebRequest's default method, GET. It keeps the same server lookup, checks,
        /// ten-minute timeout and empty-string failure result.
        /// </summary>
        public static string GetJsonStrFromPmsWebService(string pmServerId, string partialUrl)
        {
            try
            {
                var pmServerInfo = ApiDbHelper.GetPMServerInfo(pmServerId);

                if (pmServerInfo == null || pmServerInfo.PMServer == null || pmServerInfo.SslEnabled == null || pmServerInfo.Port == null)
                {
                    return "";
                }
                else if (pmServerInfo.PMServer == "")
                {
                    return "";
                }

                // Same URL rule as the POST method: only SslEnabled 1 gives https.
                string urlAddress = string.Format("{0}://{1}:{2}/{3}", (pmServerInfo.SslEnabled == 1) ? "https" : "http", pmServerInfo.PMServer, pmServerInfo.Port, partialUrl);

                //request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAddress);
                request.Timeout = 600000;

                //output from web service; the using blocks close all instances, also when a read fails
                using (WebResponse serviceRes = request.GetResponse())
                using (StreamReader streamRead = new StreamReader(serviceRes.GetResponseStream()))
                {
                    //readable format
                    string serviceResOutput = HttpUtility.UrlDecode(streamRead.ReadToEnd());

                    return serviceResOutput;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);

                return "";
            }
        }

        /// <summary>
        /// Fetches a text from the server given in pmserverinfo, keeping only the path of url; its
        /// scheme, host and port are replaced, and its query and fragment are dropped. No timeout
        /// is set, so HttpWebRequest's default applies. A bad url or a null pmserverinfo throws
        /// inside the try and returns an empty string.
        /// </summary>
        public static string GetEulaAgreement(string url, PMServerInfo pmserverinfo)
        {
            try
            {
                var uri = new Uri(url);
                var segments = uri.Segments;

                // Only SslEnabled 0 picks http, and any other value, null included, gives https.
                // This is the reverse default of the two methods above.
                if (pmserverinfo.SslEnabled == 0)
                {
                    url = "http://";
                }
                else
                {
                    url = "https://";
                }

                url = url + pmserverinfo.PMServer + ":" + pmserverinfo.Port + string.Join("", segments);

                //request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";

                //output from web service; the using blocks close all instances, also when a read fails
                using (WebResponse serviceRes = request.GetResponse())
                using (StreamReader streamRead = new StreamReader(serviceRes.GetResponseStream()))
                {
                    //readable format
                    string serviceResOutput = HttpUtility.UrlDecode(streamRead.ReadToEnd());

                    return serviceResOutput;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);

                return "";
            }
        }
        /// <summary>
        /// Scales a byte count by 1024 until it falls below 1024 or TB is reached, then prints it
        /// with up to two decimals. For example, 1536 gives "1.5 KB".
        /// </summary>
        public static String FormatBytes(long bytes)
        {
            try
            {
                String[] Suffix = { "B", "KB", "MB", "GB", "TB" };
            int i;
            double dblBytes = bytes;
            // bytes is divided as an integer each round, while dblBytes keeps the fraction of the
            // last step. For example, 1572864 becomes 1536 after one round and 1.5 after two,
            // giving "1.5 MB". Negative counts skip the loop and print in B.
            for (i = 0; i < Suffix.Length && bytes >= 1024; i++, bytes /= 1024)
            {
                dblBytes = bytes / 1024.0;
            }
            // The decimal separator follows the current culture.
            return String.Format("{0:0.##} {1}", dblBytes, Suffix[i]);
            }
            catch(Exception ex)
            {
                Log.Error(ex);
                return Convert.ToString(bytes);
            }
        }
        /// <summary>
        /// Builds the application's base URL from the UrlScheme, UrlAuthority and UrlDirectory
        /// appSettings. For type "timeouturl" it builds the URL of the timeout page under that base
        /// instead. A blank UrlDirectory is left out, and a missing setting throws on ToString, so
        /// the method returns an empty string.
        /// </summary>
        public static string getUrl(string type)
        {
            try
            {
                if (type == "timeouturl")
                {
                    string requestUrl = "html/pgmain/timeout.htm";

                     if (ConfigurationManager.AppSettings["UrlDirectory"].ToString().Trim() == "")
                    {
                    return string.Format(string.Format("{0}://{1}/{2}", ConfigurationManager.AppSettings["UrlScheme"].ToString(), ConfigurationManager.AppSettings["UrlAuthority"].ToString(), requestUrl));
                    }
                     else
                    {
                        return string.Format(string.Format("{0}://{1}/{2}/{3}", ConfigurationManager.AppSettings["UrlScheme"].ToString(), ConfigurationManager.AppSettings["UrlAuthority"].ToString(), ConfigurationManager.AppSettings["UrlDirectory"].ToString(), requestUrl));

                    }
                }
                else if (ConfigurationManager.AppSettings["UrlDirectory"].ToString().Trim() == "")
                {
                    return string.Format(string.Format("{0}://{1}", ConfigurationManager.AppSettings["UrlScheme"].ToString(), ConfigurationManager.AppSettings["UrlAuthority"].ToString()));
                }
                else
                {
                    return string.Format(string.Format("{0}://{1}/{2}", ConfigurationManager.AppSettings["UrlScheme"].ToString(), ConfigurationManager.AppSettings["UrlAuthority"].ToString(), ConfigurationManager.AppSettings["UrlDirectory"].ToString()));
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex);
                return "";
            }
        
        }
        /// <summary>
        /// Escapes text for a quoted MySQL LIKE pattern. Backslash, single quote and the wildcards
        /// _ and % each get a leading backslash, so that they match literally.
        /// </summary>
        public static string replaceSpecialCharactorsForMySql(string strSearch)
        {
            try
            {
                // The backslash has to go first; done later, it would double the backslashes added
                // by the other steps. Example: 50%_a'b becomes 50\%\_a\'b.
                strSearch = strSearch.Replace(@"\", @"\\");
                strSearch = strSearch.Replace("'", @"\'");
                strSearch = strSearch.Replace("_", @"\_");
                strSearch = strSearch.Replace("%", @"\%");
                return strSearch;
            }
            catch (Exception ex)
            {
                // A null input throws on the first Replace and is returned here as null.
                Log.Error(ex);
                return strSearch;
            }
        }
    }
}
