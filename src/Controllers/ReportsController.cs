/*
 * Serves the report pages for virus scan, web security and file events (Fam). The landing actions
 * build a ReportsFilter with a default seven-day date window, the group list and the Chart/Tabular
 * choices, and pass it to the view. The page then posts that filter back to a chart action, which
 * returns JSON, or to a table action, which returns one page of rows as a view. The CSV exports
 * write a metadata block and a column header, then stream rows in batches of CSVRecordsPerBatch,
 * moving the filter's StartIndex forward after each batch before ending the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using epswebapp.ViewModels;
using epswebapp.Util;
using epswebapp.Models;
using epswebapp.DBHelpers;
using epswebapp.ViewModels.Reports;
using epswebapp.Filters;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using epswebapp.Enums;

namespace epswebapp.Controllers
{
    [EPSTextLog]
    public partial class ReportsController : Controller
    {
        /// <summary>
        /// Returns the fixed text "Done"; MVC writes a string action result straight into the
        /// response body as content.
        /// </summary>
        public string DummyAction()
        {
            return "Done";
        }

        /// <summary>
        /// Sends goToTab and TimeOutUrl to the view through ViewBag and passes no model, so the
        /// view reads both from ViewBag.
        /// </summary>
        public ActionResult ClientReport(string goToTab)
        {
            this.ViewBag.GoToTab = goToTab;
            this.ViewBag.TimeOutUrl = TimeOutUrl;

            return View();
        }

        public ActionResult VirusScan()
        {
            try
            {
                ReportsFilter filter = new ReportsFilter();

                // The default window covers six days back plus today, so seven calendar days: if
                // today is the 10th, StartDate is the 4th and EndDate the 10th. Both are stored as
                // localized date strings, not DateTime values.
                filter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                filter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);

                // The view's group list comes from the database on every page load.
                filter.GroupList = ReportsDbHelper.GetGroupList();

                // Each option pairs the localized label with the integer value of e_ReportType,
                // and the view shows it as the report type choice.
                List<KeyValuePair<string, int>> types = new List<KeyValuePair<string, int>>();
                types.Add(new KeyValuePair<string, int>(Resources.Common.Chart, (int)e_ReportType.CHART));
                types.Add(new KeyValuePair<string, int>(Resources.Common.Tabular, (int)e_ReportType.TABULAR));
                filter.ReportTypeList = types;
                
                return View(filter);
            }
            catch (Exception ex)
            {
                // Any failure while building the filter is logged, and MyFormat then builds the
                // error result that is returned in place of the view.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// The posted filter goes unchanged to the helper, and the result is serialized as JSON.
        /// Because the action only accepts POST, Json needs no AllowGet here.
        /// </summary>
        [HttpPost]
        public JsonResult VirusScanChart(ReportsFilter reportsFilter)
        {
            try
            {
                return Json(ReportsDbHelper.GetVirusScanReportsChart(reportsFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // On failure the error status is set on Response, and the body is the
                // InternalServerError enum value serialized as JSON rather than the chart data.
                MyFormat.SetErrorResponseStatus(ex, Response);
                return Json(HttpStatusCode.InternalServerError, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public ActionResult VirusScanTable(ReportsFilter reportFilter)
        {
            try
            {
                int reportCount = 0;
                // The total is only queried when the client asks for it through GetCount;
                // otherwise TotalRecordCount is sent to the view as 0.
                if (reportFilter.GetCount)
                {
                    reportCount = ReportsDbHelper.GetVirusScanReportsCount(reportFilter);
                }

                // Paging is derived from the posted PageNumber and the fixed page size
                // RecordsPerPage. Any StartIndex or MaxRecords the client posted is overwritten
                // before the query runs.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                this.ViewBag.TotalRecordCount = reportCount;

                return View(ReportsDbHelper.GetVirusScanReportsTable(reportFilter));
            }

            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Streams the virus scan export straight to Response and returns nothing. The row total
        /// comes from the posted RecordCount and is not re-queried, so it sets both the "Records
        /// found" line and the number of batches fetched.
        /// </summary>
        public void VirusScanTableExportCSV(ReportsFilter reportFilter)
        {
            int reportCount = 0;
            string groupName = "";
            string computerName = "";
            string userName = "";
            string selectedProductType = "";
            reportCount = reportFilter.RecordCount;

            // The StringWriter is reused as a one-line buffer: it is cleared before each row and
            // its contents written out, so no more than one row is held in memory.
            StringWriter sw = new StringWriter();
            // The file is named .csv, but every field is double-quoted, fields are separated by
            // tabs, and quotes inside values are doubled.
            string attachment = "attachment; filename=VirusScan.csv";                   
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent(); 
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Resources.Common.VirusScanReport));
            selectedProductType = Resources.Common.EndpointSecurity;
            selectedProductType = selectedProductType + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ProductName, selectedProductType));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            // Two empty quoted fields make a blank separator row between the header block and the
            // filter summary.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ReportSummary, Resources.Common.VirusScan));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            // A GroupId of 0 means no group was chosen, so "All" is shown and GroupName is not
            // used.
            if (reportFilter.GroupId == 0)
            {
                groupName = Resources.Common.All;
            }
            else
            {
                groupName = reportFilter.GroupName;
            }

            // A null or empty computer or user name is shown as "All", which keeps the later
            // Replace calls from running on null.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                computerName = Resources.Common.All;
            }
            else
            {
                computerName = reportFilter.ComputerName;
            }

            if (reportFilter.UserName == "" || reportFilter.UserName == null)
            {
                userName = Resources.Common.All;
            }
            else
            {
                userName = reportFilter.UserName;
            }

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.EndpointName, computerName.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.UserName, userName.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.RecordsFound, reportCount));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // Column header row; its nine columns must stay in the same order as the nine fields
            // written for each row below.
            sw.WriteLine("\"" + Resources.Common.DateAndTime + "\"\t\"" + Resources.Common.EndpointName + "\"\t\"" + Resources.Common.UserName + "\"\t\"" + Resources.Common.Domain + "\"\t\"" + Resources.Common.FilePath + "\"\t\"" + Resources.Common.ModuleName + "\"\t\"" + Resources.Common.VirusName + "\"\t\"" + Resources.Common.SourceofInfection + "\"\t\"" + Resources.Common.ActionTaken + "\"");
            
            // The header block is flushed before any rows are fetched, so the download starts
            // before the batch queries run.
            Response.Write(sw.ToString());
            Response.Flush();
            // Starts from the first record no matter what StartIndex was posted.
            reportFilter.StartIndex = 0;
            // The batch count is the record total divided by the batch size, rounded up. For
            // example, if RecordCount were 2500 and the batch size 1000, Math.Ceiling(2.5) gives
            // three batches at StartIndex 0, 1000 and 2000. A RecordCount of 0 fetches nothing and
            // leaves only the header.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(reportCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<Virus> virusData = ReportsDbHelper.GetVirusScanReportsTable(reportFilter);

                foreach (Virus row in virusData)
                {
                    // Clearing the writer's StringBuilder before each row is needed because the
                    // whole buffer is written out after every row; without it every earlier row
                    // would be sent again.
                    StringBuilder builder = sw.GetStringBuilder();
                    builder.Remove(0, builder.Length);
                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7}\"\t\"{8}\"", row.GetLocalizedIncidentDate(), row.Client.ComputerName.Replace("\"", "\"\""), row.UserName.Replace("\"", "\"\""), row.Client.DomainName.Replace("\"", "\"\""), row.InfectedFile.Replace("\"", "\"\""), row.Module.Replace("\"", "\"\""), row.VirusName.Replace("\"", "\"\""), row.InfectionSource.Replace("\"", "\"\""), row.ActionTaken.Replace("\"", "\"\"")));
                    Response.Write(sw.ToString());
                    Response.Flush();
                }
                // Moves the window forward by one batch size, so the next query returns the
                // following rows.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;

            }
            // Ends the request once all rows are written; the action is void and produces no view.
            Response.End();
        }

		/// <summary>
		/// Builds the same default filter as VirusScan (seven-day window, groups, report types) for
		/// the web security page.
		/// </summary>
		public ActionResult WebSecurity()
        {
            try
            {
                ReportsFilter filter = new ReportsFilter();

                filter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                filter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);

                filter.GroupList = ReportsDbHelper.GetGroupList();

                List<KeyValuePair<string, int>> types = new List<KeyValuePair<string, int>>();
                types.Add(new KeyValuePair<string, int>(Resources.Common.Chart, (int)e_ReportType.CHART));
                types.Add(new KeyValuePair<string, int>(Resources.Common.Tabular, (int)e_ReportType.TABULAR));
                filter.ReportTypeList = types;
                
                return View(filter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        [HttpPost]
        public JsonResult WebSecurityChart(ReportsFilter reportsFilter)
        {
            try
            {
                // Same JSON pattern as VirusScanChart, but reads web security chart data.
                return Json(ReportsDbHelper.GetWebSecurityReportsChart(reportsFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MyFormat.SetErrorResponseStatus(ex, Response);
                return Json(HttpStatusCode.InternalServerError, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public ActionResult WebSecurityTable(ReportsFilter reportFilter)
        {
            try
            {
                int reportCount = 0;
                // As in VirusScanTable, the total is computed only when GetCount is set; paging
                // again comes from PageNumber and RecordsPerPage.
                if (reportFilter.GetCount)
                {
                    reportCount = ReportsDbHelper.GetWebSecurityReportsCount(reportFilter);
                }

                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                this.ViewBag.TotalRecordCount = reportCount;

                return View(ReportsDbHelper.GetWebSecurityReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Same streaming export as the virus scan one, but with six columns: date, endpoint, user,
        /// domain, blocked website and category.
        /// </summary>
        public void WebSecurityTableExportCSV(ReportsFilter reportFilter)
        {
            int reportCount = 0;
            string groupName = "";
            string computerName = "";
            string userName = "";
            string selectedProductType = "";
            reportCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = reportCount;

            StringWriter sw = new StringWriter();

            string attachment = "attachment; filename=WebSecurity.csv";
                     
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent(); 
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

			// The byte order mark is written before the report title so the file starts with it
			// under the UTF-16 encoding set above.
			sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Resources.Common.WebSecurityReport));
            selectedProductType = Resources.Common.EndpointSecurity;
            selectedProductType = selectedProductType + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ProductName, selectedProductType));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
			sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ReportSummary, Resources.Common.WebSecurity));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            if (reportFilter.GroupId == 0)
            {
                groupName = Resources.Common.All;
            }
            else
            {
                groupName = reportFilter.GroupName;
            }

            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                computerName = Resources.Common.All;
            }
            else
            {
                computerName = reportFilter.ComputerName;
            }

            if (reportFilter.UserName == "" || reportFilter.UserName == null)
            {
                userName = Resources.Common.All;
            }
            else
            {
                userName = reportFilter.UserName;
            }

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.EndpointName, computerName.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.UserName, userName.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.RecordsFound, reportCount));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // Six column headers; each row written in the loop below must keep this order.
            sw.WriteLine("\"" + Resources.Common.DateAndTime + "\"\t\"" + Resources.Common.EndpointName + "\"\t\"" + Resources.Common.UserName + "\"\t\"" + Resources.Common.Domain + "\"\t\"" + Resources.Common.BlockedWebsites + "\"\t\"" + Resources.Common.Category + "\"");
            
            Response.Write(sw.ToString());
            Response.Flush();
            // StartIndex is reset here, and MaxRecords is set per batch inside the loop, so these
            // are the values the queries use.
            reportFilter.StartIndex = 0;
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(reportCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<WebSecurity> webSecurityData = ReportsDbHelper.GetWebSecurityReportsTable(reportFilter);

                foreach (WebSecurity row in webSecurityData)
                {
                    // The buffer is emptied before each row so that only that row is written and
                    // flushed.
                    StringBuilder builder = sw.GetStringBuilder();
                    builder.Remove(0, builder.Length);
                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"", row.GetLocalizedIncidentDate(), row.Client.ComputerName.Replace("\"", "\"\""), row.UserName.Replace("\"", "\"\""), row.Client.DomainName.Replace("\"", "\"\""), row.Website.Replace("\"", "\"\""), row.Category.Replace("\"", "\"\"")));
                    Response.Write(sw.ToString());
                    Response.Flush();
                }
                // Each batch starts where the previous one ended, in steps of CSVRecordsPerBatch.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            Response.End();
        }

		/// <summary>
		/// Adds the file-event filters to the usual defaults. In both lists the value 0 stands for
		/// "All", next to the FAMEvent enum values.
		/// </summary>
		public ActionResult Fam()
        {
            try
            {
                ReportsFilter filter = new ReportsFilter();
                filter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                filter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);

                filter.GroupList = ReportsDbHelper.GetGroupList();
                
                List<KeyValuePair<string, int>> types = new List<KeyValuePair<string, int>>();
                types.Add(new KeyValuePair<string, int>(Resources.Common.Chart, (int)e_ReportType.CHART));
                types.Add(new KeyValuePair<string, int>(Resources.Common.Tabular, (int)e_ReportType.TABULAR));
                filter.ReportTypeList = types;

                // The event choices are copy, delete and rename, each paired with its
                // FAMEvent.EventId integer.
                List<KeyValuePair<string, int>> famEvents = new List<KeyValuePair<string, int>>();
                famEvents.Add(new KeyValuePair<string, int>(Resources.Common.All, 0));
                famEvents.Add(new KeyValuePair<string, int>(Resources.Common.Copy, (int)FAMEvent.EventId.copyFile));
                famEvents.Add(new KeyValuePair<string, int>(Resources.Common.Delete, (int)FAMEvent.EventId.deleteFile));
                famEvents.Add(new KeyValuePair<string, int>(Resources.Common.Rename, (int)FAMEvent.EventId.renameFile));
                filter.FamEventList = famEvents;

                // The location choices are local, removable and network drives, each mapped to its
                // FAMEvent.LocationId integer.
                List<KeyValuePair<string, int>> famLocations = new List<KeyValuePair<string, int>>();
                famLocations.Add(new KeyValuePair<string, int>(Resources.Common.AllDrive, 0));
                famLocations.Add(new KeyValuePair<string, int>(Resources.Common.LocalDrive, (int)FAMEvent.LocationId.local));
                famLocations.Add(new KeyValuePair<string, int>(Resources.Common.RemovableDrive, (int)FAMEvent.LocationId.removable));
                famLocations.Add(new KeyValuePair<string, int>(Resources.Common.NetworkDrive, (int)FAMEvent.LocationId.network));
                filter.FamLocationList = famLocations;
                
                return View(filter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Returns a JSON string built by CustomJSon from the chart rows together with the selected
        /// EventId and LocationId, rather than a JsonResult. Exceptions are not caught in this
        /// action.
        /// </summary>
        [HttpPost]
        public string FamChart(ReportsFilter reportsFilter)
        {
            return CustomJSon.getFamChartJSon(ReportsDbHelper.GetFamReportsChart(reportsFilter), reportsFilter.EventId, reportsFilter.LocationId);
        }
    }
}
