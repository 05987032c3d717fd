/*
 * Builds DLP report output for the web UI. Two export actions stream tab-separated, quote-wrapped
 * text files straight into the HTTP response. One action adds an "Other" remainder entry to
 * on-demand scan chart data. Two actions serve a per-user incident details view and its paged
 * table. Each export writes a byte order mark and a metadata header block into a StringWriter and
 * flushes it. It then pages through ReportsDbHelper by moving StartIndex and MaxRecords on the
 * caller's ReportsFilter, reuses the writer's buffer for one row at a time, and ends the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Mvc;
using epswebapp.Models;
using epswebapp.ViewModels.Reports;
using epswebapp.DBHelpers;
using epswebapp.Util;
using epswebapp.Filters;
using epswebapp.Resources;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        /// <summary>
        /// Writes the file directly to Response and returns nothing. The row total comes from
        /// reportFilter.RecordCount as sent by the caller and is not recounted here, so it alone
        /// decides how many batches are fetched.
        /// </summary>
        public void DlpOnDemandScanTableExportCSV(ReportsFilter reportFilter)
        {
            int totalrecords = 0;
            string grp = "";
            string endpoint = "";
            string uname = "";

            totalrecords = reportFilter.RecordCount;
            reportFilter.StartIndex = 0; 
            reportFilter.MaxRecords = totalrecords; 


            // Acts as a reusable text buffer: the header block builds up in it and is sent once,
            // then it is emptied before each data row so only that row is written out.
            StringWriter sw = new StringWriter();

            //headers..
            string attach = "attachment; filename=DataAtRestScan.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attach);
            Response.ContentType = "text/csv";
            // UTF-16 output, combined with the U+FEFF character written first, makes the response
            // start with a byte order mark. Fields are separated by tabs even though the file is
            // named .csv and typed text/csv.
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            //end headers

            sw.WriteLine("\uFEFF" + "\"" + Common.DataAtRestScanReport + "\"");
            string productName = Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            sw.WriteLine("\"" + Common.ProductName + "\"" + "\t" + "\"" + productName + "\"");
            sw.WriteLine("\"" + Common.Generatedon + "\"" + "\t" + "\"" + MyFormat.ConvertSystemDateToLocalizedDate(System.DateTime.Now, false) + "\"");
            // LoggedInUser must be non-null because Replace is called on it. Doubling embedded
            // quotes keeps a value containing a quote inside its quoted field.
            sw.WriteLine("\"" + Common.Generatedby + "\"" + "\t" + "\"" + reportFilter.LoggedInUser.Replace("\"", "\"\"") + "\"");
            sw.WriteLine("\"\"" + "\t" + "\"\"");
            sw.WriteLine("\"" + Common.ReportSummary + "\"" + "\t" + "\"" + Common.DataAtRestScan + "\"");
            // Start and end dates are joined with a plain hyphen in whatever string form the
            // filter holds.
            sw.WriteLine("\"" + Common.DateRange + "\"" + "\t" + "\"" + reportFilter.StartDate + "-" + reportFilter.EndDate + "\"");

            // A GroupId of 0 is reported as the localized "All" label. Otherwise GroupName is
            // used, and a null name is turned into an empty string when written.
            if (reportFilter.GroupId == 0)
                grp = Common.All;
            else
                grp = reportFilter.GroupName;

            // An empty or null computer name means no endpoint filter, so the "All" label is shown
            // instead.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                endpoint = Common.All;
            else
                endpoint = reportFilter.ComputerName;

            // Same substitution for the user name, so the Replace calls below always get a
            // non-null string.
            if (reportFilter.UserName == "" || reportFilter.UserName == null)
                uname = Common.All;
            else
                uname = reportFilter.UserName;

            sw.WriteLine("\"" + Common.Group + "\"" + "\t" + "\"" + (grp ?? "").Replace("\"", "\"\"") + "\"");
            sw.WriteLine("\"" + Common.EndpointName + "\"" + "\t" + "\"" + endpoint.Replace("\"", "\"\"") + "\"");
            sw.WriteLine("\"" + Common.UserName + "\"" + "\t" + "\"" + uname.Replace("\"", "\"\"") + "\"");
            sw.WriteLine("\"" + Common.RecordsFound + "\"" + "\t" + "\"" + totalrecords + "\"");
            sw.WriteLine("\"\"" + "\t" + "\"\"");


            // ContentTypeId chooses the column layout. ConfidentialData adds only the confidential
            // incident count, UserDefinedDict adds only the dictionary count, and any other value,
            // including 0, adds both columns.
            if (reportFilter.ContentTypeId == (int)Constants.EnumProtectionType.ConfidentialData)       //CD
            {
                sw.WriteLine("\"" + Common.DateAndTime + "\"" + "\t" + "\"" + Common.EndpointName + "\"" + "\t" + "\"" + Common.UserName + "\"" + "\t" + "\"" + Common.Domain + "\"" + "\t" + "\"" + Common.IPAddress + "\"" + "\t" + "\"" + Common.ScanType + "\"" + "\t" + "\"" + Common.ConfidentialDataIncidents + "\"");
                // The header block is sent and flushed before the first database call, so the
                // client starts receiving the download while batches are still being queried.
                Response.Write(sw.ToString());
                Response.Flush();

                reportFilter.StartIndex = 0;
                // Batch count is the ceiling of total / CSVRecordsPerBatch. For example, 2,350
                // records in batches of 1,000 gives 3 passes with StartIndex 0, 1000 and 2000. A
                // total of 0 skips the loop and leaves only the header.
                for (int k = 0; k < Math.Ceiling((Convert.ToDouble(totalrecords) / Convert.ToDouble(CSVRecordsPerBatch))); k++)
                {
                    reportFilter.MaxRecords = CSVRecordsPerBatch;

                    // Each call returns at most one batch, starting at StartIndex, under the same
                    // date, group, endpoint and user filters used for the header.
                    List<DataLossPrev> incidents = ReportsDbHelper.GetDlpOnDemandScanTable(reportFilter);

                    foreach (DataLossPrev d in incidents)
                    {
                        // Emptying the underlying StringBuilder before each row is what keeps
                        // ToString limited to the current line. Without it, every Write would
                        // resend the header and all earlier rows.
                        StringBuilder sb = sw.GetStringBuilder();
                        sb.Remove(0, sb.Length);

                        // Client and every string field used here must be non-null, since each
                        // goes through Replace. The incident count is written as is, without quote
                        // doubling.
                        sw.WriteLine("\"" + d.GetLocalizedIncidentDate() + "\"" + "\t" + "\"" + d.Client.ComputerName.Replace("\"", "\"\"") + "\"" + "\t" +
                            "\"" + d.Username.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.Client.DomainName.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.Client.IPAddress.Replace("\"", "\"\"") + "\"" + "\t" +
                            "\"" + d.ScanType.Replace("\"", "\"\"") + "\"" + "\t\"" + d.ConfidentialDataIncidents + "\"");
                        Response.Write(sw.ToString());
                        Response.Flush();
                    }
                    // The offset moves by the batch size, not by the number of rows actually
                    // returned.
                    reportFilter.StartIndex += reportFilter.MaxRecords;
                }
            }
            else if (reportFilter.ContentTypeId == (int)Constants.EnumProtectionType.UserDefinedDict)      //DICT
            {
                sw.WriteLine("\"" + Common.DateAndTime + "\"" + "\t" + "\"" + Common.EndpointName + "\"" + "\t" + "\"" + Common.UserName + "\"" + "\t" + "\"" + Common.Domain + "\"" + "\t" + "\"" + Common.IPAddress + "\"" + "\t" + "\"" + Common.ScanType + "\"" + "\t" + "\"" + Common.DataDictionaryIncidents + "\"");
                Response.Write(sw.ToString());
                Response.Flush();

                reportFilter.StartIndex = 0;
                for (int k = 0; k < Math.Ceiling((Convert.ToDouble(totalrecords) / Convert.ToDouble(CSVRecordsPerBatch))); k++)
                {
                    reportFilter.MaxRecords = CSVRecordsPerBatch;

                    List<DataLossPrev> incidents = ReportsDbHelper.GetDlpOnDemandScanTable(reportFilter);

                    foreach (DataLossPrev d in incidents)
                    {
                        StringBuilder sb = sw.GetStringBuilder();
                        sb.Remove(0, sb.Length);

                        sw.WriteLine("\"" + d.GetLocalizedIncidentDate() + "\"" + "\t" + "\"" + d.Client.ComputerName.Replace("\"", "\"\"") + "\"" + "\t" +
                            "\"" + d.Username.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.Client.DomainName.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.Client.IPAddress.Replace("\"", "\"\"") + "\"" + "\t" +
                            "\"" + d.ScanType.Replace("\"", "\"\"") + "\"" + "\t\"" + d.DataDictionaryIncidents + "\"");
                        Response.Write(sw.ToString());
                        Response.Flush();
                    }
                    reportFilter.StartIndex += reportFilter.MaxRecords;
                }

            }
            else        //ALL 
            {
                sw.WriteLine("\"" + Common.DateAndTime + "\"" + "\t" + "\"" + Common.EndpointName + "\"" + "\t" + "\"" + Common.UserName + "\"" + "\t" + "\"" + Common.Domain + "\"" + "\t" + "\"" + Common.IPAddress + "\"" + "\t" + "\"" + Common.ScanType + "\"" + "\t" + "\"" + Common.ConfidentialDataIncidents + "\"" + "\t" + "\"" + Common.DataDictionaryIncidents + "\"");
                Response.Write(sw.ToString());
                Response.Flush();

                reportFilter.StartIndex = 0;
                for (int k = 0; k < Math.Ceiling((Convert.ToDouble(totalrecords) / Convert.ToDouble(CSVRecordsPerBatch))); k++)
                {
                    reportFilter.MaxRecords = CSVRecordsPerBatch;

                    List<DataLossPrev> incidents = ReportsDbHelper.GetDlpOnDemandScanTable(reportFilter);

                    foreach (DataLossPrev d in incidents)
                    {
                        StringBuilder sb = sw.GetStringBuilder();
                        sb.Remove(0, sb.Length);

                        sw.WriteLine("\"" + d.GetLocalizedIncidentDate() + "\"" + "\t" + "\"" + d.Client.ComputerName.Replace("\"", "\"\"") + "\"" + "\t" +
                            "\"" + d.Username.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.Client.DomainName.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.Client.IPAddress.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.ScanType.Replace("\"", "\"\"") + "\"" + "\t" +
                            "\"" + d.ConfidentialDataIncidents + "\"" + "\t\"" + d.DataDictionaryIncidents + "\"");
                        Response.Write(sw.ToString());
                        Response.Flush();
                    }
                    reportFilter.StartIndex += reportFilter.MaxRecords;
                }
            }

            // Ends the response after the last batch, so no view or further output follows this
            // action.
            Response.End();
        }
        
        /// <summary>
        /// Fetches chart data, then adds an "Other" entry for each content type in scope covering
        /// incidents not already in the returned lists. A ContentTypeId of 0 processes both the
        /// confidential and dictionary sections.
        /// </summary>
        [HttpPost]
        public ActionResult DlpOnDemandScanChart(ReportsFilter reportFilter)
        {
            try
            {
                // The view reads this to decide which chart sections to render.
                ViewBag.ContentTypeId = reportFilter.ContentTypeId;
                DlpOnDemandChart chartData = ReportsDbHelper.GetOnDemandChart(reportFilter);

                var Other = new KeyValuePair<string, int>();
                // totalCount and Otheritems are shared by both sections and must be reset before
                // the second one, as done in the dictionary block.
                int totalCount = 0;
                string Otheritems = "0";

                // For Confidential Data
                if (reportFilter.ContentTypeId == (int)Constants.EnumProtectionType.ConfidentialData || reportFilter.ContentTypeId == 0)
                {
                    int ConDataIncidents = 0;   //get all confidential incidents
                    // Fetches the full incident count for confidential data under the same filter.
                    // Subtracting the sum of the listed entries gives the remainder. For example,
                    // a total of 120 with listed values 50, 30 and 15 leaves 25 for "Other".
                    ConDataIncidents = ReportsDbHelper.GetDlpOnDemandScanCount_forOther(reportFilter, (int)Constants.EnumProtectionType.ConfidentialData);
                    foreach (var item in chartData.keyValuePairListForConfData)
                    {
                        totalCount += item.Value;
                    }
                    ConDataIncidents -= totalCount;     //remaining incidents..

                    // No "Other" slice or summary row is added when the listed entries already
                    // account for every incident.
                    if (ConDataIncidents != 0)
                    {
                        Other = new KeyValuePair<string, int>(Common.Other, ConDataIncidents);
                        chartData.keyValuePairListForConfData.Add(Other);

                        // Collects the ids of the listed items into a comma-separated string that
                        // starts with "0", for example "0,4,7,9". This gives the summary row a
                        // record of which items the remainder excludes.
                        foreach (var item in chartData.dlpConfDataSummary)
                        {
                            Otheritems = Otheritems + "," + item.MatchedItemId;
                        }

                        ReportChartSummary s = new ReportChartSummary();
                        // Uses -1 as the id so the summary row can be told apart from real matched
                        // items. The real ids travel in OtherItemIds instead.
                        s.MatchedItemId = -1;                                    //A dummy item
                        s.MatchedItem = Common.Other;
                        s.Count = ConDataIncidents;
                        s.OtherItemIds = Otheritems;
                        chartData.dlpConfDataSummary.Add(s);
                    }
                }


                // For User Defined Dictionary
                if (reportFilter.ContentTypeId == (int)Constants.EnumProtectionType.UserDefinedDict || reportFilter.ContentTypeId == 0)
                {
                    int dataDictIncidents = 0;
                    // Same remainder calculation as the confidential section, this time against
                    // the user-defined dictionary total.
                    dataDictIncidents = ReportsDbHelper.GetDlpOnDemandScanCount_forOther(reportFilter, (int)Constants.EnumProtectionType.UserDefinedDict);
                    // Resetting here prevents the confidential sums and ids from leaking into the
                    // dictionary remainder when both sections run.
                    totalCount = 0;
                    Otheritems = "0";

                    foreach (var item in chartData.keyValuePairListForUserDefinedDict)
                    {
                        totalCount += item.Value;
                    }
                    dataDictIncidents -= totalCount;

                    if (dataDictIncidents != 0)
                    {

                        Other = new KeyValuePair<string, int>(Common.Other, dataDictIncidents);
                        chartData.keyValuePairListForUserDefinedDict.Add(Other);

                        foreach (var item in chartData.dlpUserDefinedDictSummary)
                        {
                            Otheritems = Otheritems + "," + item.MatchedItemId;
                        }

                        ReportChartSummary s = new ReportChartSummary();
                        s.MatchedItemId = -1;                                    //A dummy item
                        s.MatchedItem = Common.Other;
                        s.Count = dataDictIncidents;
                        s.OtherItemIds = Otheritems;
                        chartData.dlpUserDefinedDictSummary.Add(s);
                    }
                }

                return View(chartData);
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into an error status response instead of a
                // view.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Performs no data access. It only passes the selected user, endpoint and record count
        /// through ViewBag to the shared DlpOnAccessDetails view, tagged with Type "TOP_USERS". The
        /// view then requests its table separately.
        /// </summary>
        [HttpGet]
        public ActionResult DlpOATopUserDetails(int userId, int clientId, string userName, string endpointName, string ipAddress, int recordCount)
        {
            ViewBag.UserId = userId;
            ViewBag.ClientId = clientId;
            ViewBag.UserName = userName;
            ViewBag.EndpointName = endpointName;
            ViewBag.IPAddress = ipAddress;
            ViewBag.RecordCount = recordCount;
            ViewBag.Type = "TOP_USERS";

            return View("DlpOnAccessDetails");
        }

        [HttpPost]
        public ActionResult DlpOATopUsersTable(ReportsFilter reportFilter, int recordCount)
        {
            try
            {
                // Converts the requested page number into a starting offset with a window of
                // RecordsPerPage rows, so only one page is loaded per request.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                // The total comes from the caller rather than a fresh count, so the pager shows
                // whatever count the details view was opened with.
                ViewBag.TotalRecordCount = recordCount;

                return View(ReportsDbHelper.GetDlpOATopUsersTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Streams the per-user incident list in the same header-then-batched-rows way as the scan
        /// export, but with a single fixed column layout and rows from GetDlpOATopUsersTable.
        /// </summary>
        public void DlpOATopUsersTableExportCSV(ReportsFilter reportFilter)
        {
            int totalrecords = 0;
            string grp = "";
            string endpoint = "";

            totalrecords = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = totalrecords;


            StringWriter sw = new StringWriter();

            //headers..
            string attach = "attachment; filename=DataLossPrevention.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attach);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            //end headers

            sw.WriteLine("\uFEFF" + "\"" + Common.DataLossPreventionReport + "\"");
            string productName = Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            sw.WriteLine("\"" + Common.ProductName + "\"" + "\t" + "\"" + productName + "\"");
            sw.WriteLine("\"" + Common.Generatedon + "\"" + "\t" + "\"" + MyFormat.ConvertSystemDateToLocalizedDate(System.DateTime.Now, false) + "\"");
            sw.WriteLine("\"" + Common.Generatedby + "\"" + "\t" + "\"" + reportFilter.LoggedInUser.Replace("\"", "\"\"") + "\"");
            sw.WriteLine("\"\"" + "\t" + "\"\"");
            sw.WriteLine("\"" + Common.ReportSummary + "\"" + "\t" + "\"" + Common.DataLossPrevention + "\"");
            sw.WriteLine("\"" + Common.DateRange + "\"" + "\t" + "\"" + reportFilter.StartDate + "-" + reportFilter.EndDate + "\"");

            if (reportFilter.GroupId == 0)
                grp = Common.All;
            else
                grp = reportFilter.GroupName;

            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                endpoint = Common.All;
            else
                endpoint = reportFilter.ComputerName;

            sw.WriteLine("\"" + Common.Group + "\"" + "\t" + "\"" + (grp ?? "").Replace("\"", "\"\"") + "\"");
            sw.WriteLine("\"" + Common.EndpointName + "\"" + "\t" + "\"" + endpoint.Replace("\"", "\"\"") + "\"");
            // Unlike the group and endpoint values, UserName and IPAddress are written without an
            // "All" substitution, so both must be non-null when this export is requested.
            sw.WriteLine("\"" + Common.UserName + "\"" + "\t" + "\"" + reportFilter.UserName.Replace("\"", "\"\"") + "\"");
            sw.WriteLine("\"" + Common.IPAddress + "\"" + "\t" + "\"" + reportFilter.IPAddress.Replace("\"", "\"\"") + "\"");
            sw.WriteLine("\"" + Common.RecordsFound + "\"" + "\t" + "\"" + totalrecords + "\"");
            sw.WriteLine("\"\"" + "\t" + "\"\"");
            // Eleven column headings. Each data row written below must produce fields in exactly
            // this order.
            sw.WriteLine("\"" + Common.DateAndTime + "\"" + "\t" + "\"" + Common.Domain + "\"" + "\t" + "\"" + Common.Source + "\"" + "\t" + "\"" + Common.ContentType + "\"" + "\t" + "\"" + Common.MatchedItem + "\"" + "\t" + "\"" + Common.Channel + "\"" + "\t" + "\"" + Common.ChannelDetails + "\"" + "\t" + "\"" + Common.Sender + "\"" + "\t" + "\"" + Common.Receiver + "\"" + "\t" + "\"" + Common.Subject + "\"" + "\t" + "\"" + Common.ActionTaken + "\"");
            Response.Write(sw.ToString());
            Response.Flush(); 

            reportFilter.StartIndex = 0;
            // Same ceiling-based batching as the scan export, driven by RecordCount and
            // CSVRecordsPerBatch.
            for (int k = 0; k < Math.Ceiling((Convert.ToDouble(totalrecords) / Convert.ToDouble(CSVRecordsPerBatch))); k++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;

                List<DataLossPrev> incidents = ReportsDbHelper.GetDlpOATopUsersTable(reportFilter);

                foreach (DataLossPrev d in incidents)
                {
                    // Clears the buffer so each Write sends only the current row.
                    StringBuilder sb = sw.GetStringBuilder();
                    sb.Remove(0, sb.Length);

                    // FilePath fills the Source column, and ChannelType fills Channel. Every
                    // string field here must be non-null, because Replace is applied to each one.
                    sw.WriteLine("\"" + d.GetLocalizedIncidentDate() + "\"" + "\t" + "\"" + d.Client.DomainName.Replace("\"", "\"\"") + "\"" + "\t" + 
                        "\"" + d.FilePath.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.ContentType.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.MatchedItem.Replace("\"", "\"\"") + "\"" + "\t" + 
                        "\"" + d.ChannelType.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.ChannelDetails.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.Sender.Replace("\"", "\"\"") + "\"" + "\t" + 
                        "\"" + d.Receiver.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.Subject.Replace("\"", "\"\"") + "\"" + "\t" + "\"" + d.ActionTaken.Replace("\"", "\"\"") + "\"");
                    Response.Write(sw.ToString());
                    Response.Flush();
                }
                // Advances the offset by one full batch for the next query.
                reportFilter.StartIndex += reportFilter.MaxRecords;
            }
            

            // Ends the response once every batch has been written.
            Response.End();
        }
    }
}
