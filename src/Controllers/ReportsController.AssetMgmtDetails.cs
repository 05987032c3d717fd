/*
 * Serves the asset-management reports: a chart drill-down page, paged tables and tab-separated CSV
 * exports of software and hardware change records, and the filter pages for asset incidents and
 * current asset status. The drill-down page only puts its query values into ViewBag, and its view
 * then posts a ReportsFilter to the table actions. The table actions turn PageNumber into
 * StartIndex and MaxRecords from RecordsPerPage and pass the filter to ReportsDbHelper. The export
 * actions write a header block straight to Response, then fetch rows in batches of
 * CSVRecordsPerBatch, moving StartIndex forward after each batch. Except for the exports, actions
 * log any exception and return the status result built by
 * MyFormat.SetAndReturnErrorResponseStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using epswebapp.Filters;
using epswebapp.ViewModels;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using epswebapp.Resources;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Mail;
using epswebapp.DBHelpers;
using epswebapp.ViewModels.Reports;
using epswebapp.Util;
using epswebapp.ViewModels.Home;
using epswebapp.Models;
using System.Text;
using System.Text.RegularExpressions;
using epswebapp.Enums;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        #region Asset 
        /// <summary>
        /// Fills ViewBag from the query string for the drill-down view; count is passed on as
        /// TotalRecordCount as given and is not checked against the database.
        /// </summary>
        [HttpGet]
        public ActionResult AssetMgmtChartDetails(string computerName, string computerId, int categoryId, int count)
        {           
            ViewBag.computerName = computerName;
            ViewBag.ComputerId = computerId;
            ViewBag.categoryId = categoryId;
            ViewBag.TotalRecordCount = count;

            // Category 2 is hardware and any other value, 1 included, gets the software label;
            // these ids match CategoryList in AssetIncidents.
            if (categoryId == 2)
                ViewBag.categoryName = Common.HardwareChanges;
            else
                ViewBag.categoryName = Common.SoftwareChanges;

            return View();
        }

        /// <summary>
        /// Returns one page of software-change rows for the drill-down table.
        /// </summary>
        [HttpPost]
        public ActionResult SoftChartDetailsTable( ReportsFilter reportFilter)
        {
            try
            {
                int totalRecords = 0;
                // The total is not queried here; it is the RecordCount the client sent, used only
                // when GetCount is set, and otherwise ViewBag gets 0.
                if (reportFilter.GetCount)
                    totalRecords = reportFilter.RecordCount;

                // MyFormat.GetStartIndex turns the page number into the row offset for a page of
                // RecordsPerPage rows.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = totalRecords;
                return View(ReportsDbHelper.GetAssetMgmtReportsChartTable(reportFilter));
            }
            catch (Exception ex)
            {
                // Logged before the error result is built, so the exception is kept even though
                // the client gets only a status.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }


        /// <summary>
        /// Streams software-change rows as a download; it returns nothing because it writes to
        /// Response itself and ends it, and it has no try/catch, so a failure midway leaves a
        /// partial file.
        /// </summary>
        public void SoftChartDetailsTableExportCSV(ReportsFilter reportFilter)
        {
            int totalRecords = 0;
            string group = "";
            string endpoint = "";
            string user = "";
            string product = "";

            // The client-sent RecordCount sets both the "records found" line and how many batches
            // are read; with 0, only the header block is written.
            totalRecords = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = totalRecords;

            var builder = new System.IO.StringWriter();

            // Clearing the buffered output and headers first keeps anything already queued out of
            // the file.
            string attachment = "attachment; filename=AssetManagement.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            // Encoding.Unicode is UTF-16; fields are quoted and tab-separated even though the name
            // says csv.
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // The leading U+FEFF is a byte order mark at the very start of the body, so
            // spreadsheet tools read the text as Unicode.
            builder.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.AssetManagementReport));
            product = Common.EndpointSecurity;
            product += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, product));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            // Embedded quotes are doubled so each value stays inside its quoted field;
            // LoggedInUser must not be null or Replace throws.
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));         
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.AssetManagement));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            // GroupId 0 means no group filter, so the report shows All.
            if (reportFilter.GroupId == 0)
                group = Common.All;
            else
                group = reportFilter.GroupName;
            // An empty or null endpoint or user filter is shown as All, so endpoint and user are
            // never null when escaped below.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                endpoint = Common.All;
            else
                endpoint = reportFilter.ComputerName;
            if (reportFilter.UserName == "" || reportFilter.UserName == null)
                user = Common.All;
            else
                user = reportFilter.UserName;
            // GroupName can still be null for a nonzero GroupId, so it falls back to an empty
            // string before escaping.
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (group ?? "").Replace("\"", "\"\"")));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, endpoint.Replace("\"", "\"\"")));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.UserName, user.Replace("\"", "\"\"")));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, totalRecords));   
            
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Category, Common.SoftwareChanges));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));


            // Column titles; their order must match the four fields written per row below.
            builder.WriteLine("\"" + Common.DateAndTime + "\"" + "\t" + "\"" + Common.UserName + "\"" + "\t" + "\"" + Common.SoftwareNames + "\"" + "\t" + "\"" + Common.Activity + "\"");

            // The header is sent before any data query, so the download begins before the rows are
            // fetched.
            Response.Write(builder.ToString());
            Response.Flush();
            reportFilter.StartIndex = 0;

            // The loop runs ceil(total / batch size) times; with 2500 records and a batch size of
            // 1000, Ceiling(2.5) gives 3 batches, read at StartIndex 0, 1000 and 2000.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(totalRecords) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<AssetMgmt> lstRes = ReportsDbHelper.GetAssetMgmtReportsChartTable(reportFilter);
                foreach (AssetMgmt res in lstRes)
                {
                    // Emptying the writer's buffer before each row makes every Response.Write send
                    // only that row; without it each write would resend all earlier rows.
                    StringBuilder sb = builder.GetStringBuilder();
                    sb.Remove(0, sb.Length);

                    // UserName, SoftwareName and Activity must be non-null or Replace throws after
                    // part of the file has been sent.
                    builder.WriteLine(string.Format("\"{0}\"" + "\t" + "\"{1}\"" + "\t" + "\"{2}\"" + "\t" + "\"{3}\""
                        , res.GetLocalizedIncidentDate()
                        , res.UserName.Replace("\"", "\"\"")
                        , res.SoftwareName.Replace("\"", "\"\"")
                        , res.Activity.Replace("\"", "\"\"")
                        ));
                    Response.Write(builder.ToString());
                    Response.Flush();
                }
                // Moves forward by the batch size, so the next query reads the rows right after
                // this batch.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Ends the response so nothing more is written after the CSV.
            Response.End();
        }

        
        /// <summary>
        /// Same paging as SoftChartDetailsTable through the same helper, for the hardware-change
        /// table.
        /// </summary>
        [HttpPost]
        public ActionResult HardChartDetailsTable(ReportsFilter reportFilter)
        {
            try
            {
                int totalRecords = 0;
                if (reportFilter.GetCount)
                    totalRecords = reportFilter.RecordCount;

                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = totalRecords;
                return View(ReportsDbHelper.GetAssetMgmtReportsChartTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }


        /// <summary>
        /// Same streaming export as the software version, with the hardware category and three
        /// columns: date, device name and details.
        /// </summary>
        public void HardChartDetailsTableExportCSV(ReportsFilter reportFilter)
        {
            int totalRecords = 0;
            string group = "";
            string endpoint = "";
            string user = "";
            string product = "";

            // As in the software export, the client-sent count sets the number of batches and the
            // reported total.
            totalRecords = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = totalRecords;

            var builder = new System.IO.StringWriter();

            string attachment = "attachment; filename=AssetManagement.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            builder.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.AssetManagementReport));
            product = Common.EndpointSecurity;
            product += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, product));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.AssetManagement));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            if (reportFilter.GroupId == 0)
                group = Common.All;
            else
                group = reportFilter.GroupName;
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                endpoint = Common.All;
            else
                endpoint = reportFilter.ComputerName;
            if (reportFilter.UserName == "" || reportFilter.UserName == null)
                user = Common.All;
            else
                user = reportFilter.UserName;
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (group ?? "").Replace("\"", "\"\"")));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, endpoint.Replace("\"", "\"\"")));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.UserName, user.Replace("\"", "\"\"")));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, totalRecords));


            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // This category line is the only header row that differs from the software export.
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Category, Common.HardwareChanges));
            builder.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));

            // Three column titles, matching the three fields written per row below.
            builder.WriteLine("\"" + Common.DateAndTime + "\"" + "\t" + "\"" + Common.DeviceName + "\"" + "\t" + "\"" + Common.Details + "\"" );

            Response.Write(builder.ToString());
            Response.Flush();
            reportFilter.StartIndex = 0;

            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(totalRecords) / CSVRecordsPerBatch); i++)
            {
                
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<AssetMgmt> lstRes = ReportsDbHelper.GetAssetMgmtReportsChartTable(reportFilter);
                foreach (AssetMgmt res in lstRes)
                {
                    // The buffer is emptied before each row for the same reason as in the software
                    // export: each write then holds one row.
                    StringBuilder sb = builder.GetStringBuilder();
                    sb.Remove(0, sb.Length);

                    // DeviceName and Details must be non-null or the escaping throws partway
                    // through the download.
                    builder.WriteLine(string.Format("\"{0}\"" + "\t" + "\"{1}\"" + "\t" + "\"{2}\""
                        , res.GetLocalizedIncidentDate()
                        , res.DeviceName.Replace("\"", "\"\"")
                        , res.Details.Replace("\"", "\"\"")
                        ));
                    Response.Write(builder.ToString());
                    Response.Flush();
                }
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            Response.End();
        }






        /// <summary>
        /// Builds the filter page for asset incidents with default dates, group list, report types
        /// and categories.
        /// </summary>
        public ActionResult AssetIncidents()
        {
            try
            {
                ReportsFilter reportFilter = new ReportsFilter();
                // Start is six days before now, so the default range covers seven days including
                // today.
                reportFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                reportFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);
                reportFilter.GroupList = ReportsDbHelper.GetGroupList();

                List<KeyValuePair<string, int>> ReportTypeList = new List<KeyValuePair<string, int>>();
                // Each option pairs a label with its e_ReportType value cast to int, the value the
                // view posts back.
                ReportTypeList.Add(new KeyValuePair<string, int>(Common.Chart, (int)e_ReportType.CHART));
                ReportTypeList.Add(new KeyValuePair<string, int>(Common.Tabular, (int)e_ReportType.TABULAR));
                reportFilter.ReportTypeList = ReportTypeList;

                List<KeyValuePair<string, int>> CategoryList = new List<KeyValuePair<string, int>>();
                // Hardware is 2 and software is 1, the ids that AssetMgmtChartDetails checks.
                CategoryList.Add(new KeyValuePair<string, int>(Common.HardwareChanges, 2));
                CategoryList.Add(new KeyValuePair<string, int>(Common.SoftwareChanges, 1));
                reportFilter.CategoryList = CategoryList;

                return View(reportFilter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        /// <summary>
        /// Builds the current-status filter page, loading operating system, application,
        /// manufacturer and processor lists from the database.
        /// </summary>
        public ActionResult AssetCurrentStatus()
        {
            try
            {
                ReportsFilter reportFilter = new ReportsFilter();
                reportFilter.assetOperatingSystemList = ReportsDbHelper.GetAssetOperatingSystemList();
                reportFilter.ApplicationList = ReportsDbHelper.GetAssetApplicationList();
                reportFilter.SystemManufacturerList = ReportsDbHelper.GetAssetSystemManufacturerList();
                List<KeyValuePair<string, int>> RAMList = new List<KeyValuePair<string, int>>();
                // RAM filter values: -1 is All, 1, 2, 4 and 8 are "at most" sizes in GB, and 9
                // stands for the "> 8 GB" option.
                RAMList.Add(new KeyValuePair<string, int>(Common.All, -1));
                RAMList.Add(new KeyValuePair<string, int>("≤ 1 GB", 1));
                RAMList.Add(new KeyValuePair<string, int>("≤ 2 GB", 2));
                RAMList.Add(new KeyValuePair<string, int>("≤ 4 GB", 4));
                RAMList.Add(new KeyValuePair<string, int>("≤ 8 GB", 8));
                RAMList.Add(new KeyValuePair<string, int>("> 8 GB", 9));
                reportFilter.RAMList = RAMList;
                reportFilter.ProcessorList = ReportsDbHelper.GetAssetProcessorList();
                // The last-shutdown filter starts at the current date, localized like the other
                // report dates.
                reportFilter.LastShutdownBefore = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);
                return View(reportFilter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        /// <summary>
        /// Pages the current-status table; unlike the change tables, its total comes from a
        /// database count query, not from the client.
        /// </summary>
        public ActionResult AssetsCurrentStatusTable(ReportsFilter reportFilter)
        {
            try
            {
                int totalRecords = 0;
                // The count query runs only when GetCount is set, so later page requests skip it
                // and ViewBag gets 0.
                if (reportFilter.GetCount)
                    totalRecords = ReportsDbHelper.GetCurrentAssetReportsCount(reportFilter);

                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = totalRecords;
                return View(ReportsDbHelper.GetCurrentAssetReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        #endregion
    }
}
