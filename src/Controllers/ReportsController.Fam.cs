/*
 * Serves the file-activity monitor reports: summary charts, a paged event table, a tab-separated
 * download of that table, and a paged drill-down table behind a chart. FamChartSummary fills three
 * ViewBag lists that its view reads side by side. With neither event nor location chosen, those
 * lists come from nine database queries. Otherwise they come from a single query, with the titles
 * and keys picked from the request. FamTable and FamChartDetailsTable share one paging pattern:
 * count only when asked, then fetch one page of RecordsPerPage rows. FamTableExportCSV writes
 * straight to the response, first a header block and then rows fetched in batches of
 * CSVRecordsPerBatch, flushing as it goes.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Web;
using System.Web.Routing;
using System.Web.Security;
using System.Web.Mvc;
using System.Web.UI;
using epswebapp.App_Start;
using epswebapp.ViewModels;
using epswebapp.ViewModels.Reports;
using epswebapp.Models;
using epswebapp.Filters;
using epswebapp.DBHelpers;
using epswebapp.Util;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        /// <summary>
        /// Builds three parallel outputs in which position i of ViewBag.CountList,
        /// SummaryTableTitleList and EventLocationList all describe the same table. A zero EventId
        /// or LocationId counts as not chosen. CountList has two shapes: when both are zero it is a
        /// list of nine result lists, and otherwise it is the single value returned by
        /// GetFamReportsChartSummary. The view must therefore handle both.
        /// </summary>
        [HttpPost]
        public ActionResult FamChartSummary(ReportsFilter reportsFilter)
        {
            try
            {
                // Title and (event, location) key lists are appended in lockstep, so a step that
                // adds to one must add to the other.
                List<string> summaryTableTitleList = new List<string>();
                List<KeyValuePair<int, int>> eventLocationList = new List<KeyValuePair<int, int>>();
                // The query runs against a copy of the request filter (dates, group, computer and
                // user). Its EventId and LocationId are overwritten repeatedly below, and the
                // caller's values must stay intact for the branch tests and for ViewBag.FamEventId
                // and FamLocationId.
                ReportsFilter filter = new ReportsFilter();
                filter.StartDate = reportsFilter.StartDate;
                filter.EndDate = reportsFilter.EndDate;
                filter.GroupId = reportsFilter.GroupId;
                filter.ComputerName = reportsFilter.ComputerName;
                filter.UserName = reportsFilter.UserName;
                filter.EventId = reportsFilter.EventId;
                filter.LocationId = reportsFilter.LocationId;
                
                // Both ids zero: one query per event and location pair, ordered copy, delete,
                // rename, each over local, removable, network. For example, index 4 is delete in
                // removable drives, and index 8 is rename in network drives.
                if (reportsFilter.EventId == 0 && reportsFilter.LocationId == 0)
                {
                    List<List<ChartSummary>> fullListOfChartSummaries = new List<List<ChartSummary>>();
                                        
                    // Both ids are set before every query because the same filter object is
                    // reused. Setting only one would carry over the other from the previous block.
                    filter.EventId = (int)FAMEvent.EventId.copyFile;
                    filter.LocationId = (int)FAMEvent.LocationId.local;
                    fullListOfChartSummaries.Add(ReportsDbHelper.GetFamReportsChartSummary(filter));
                    summaryTableTitleList.Add(Resources.Common.FilesCopiedinLocalDrive);
                    eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.copyFile, (int)FAMEvent.LocationId.local));

                    filter.EventId = (int)FAMEvent.EventId.copyFile;
                    filter.LocationId = (int)FAMEvent.LocationId.removable;
                    fullListOfChartSummaries.Add(ReportsDbHelper.GetFamReportsChartSummary(filter));
                    summaryTableTitleList.Add(Resources.Common.FilesCopiedinRemovableDrive);
                    eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.copyFile, (int)FAMEvent.LocationId.removable));

                    filter.EventId = (int)FAMEvent.EventId.copyFile;
                    filter.LocationId = (int)FAMEvent.LocationId.network;
                    fullListOfChartSummaries.Add(ReportsDbHelper.GetFamReportsChartSummary(filter));
                    summaryTableTitleList.Add(Resources.Common.FilesCopiedinNetworkDrive);
                    eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.copyFile, (int)FAMEvent.LocationId.network));

                    filter.EventId = (int)FAMEvent.EventId.deleteFile;
                    filter.LocationId = (int)FAMEvent.LocationId.local;
                    fullListOfChartSummaries.Add(ReportsDbHelper.GetFamReportsChartSummary(filter));
                    summaryTableTitleList.Add(Resources.Common.FilesDeletedinLocalDrive);
                    eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.deleteFile, (int)FAMEvent.LocationId.local));

                    filter.EventId = (int)FAMEvent.EventId.deleteFile;
                    filter.LocationId = (int)FAMEvent.LocationId.removable;
                    fullListOfChartSummaries.Add(ReportsDbHelper.GetFamReportsChartSummary(filter));
                    summaryTableTitleList.Add(Resources.Common.FilesDeletedinRemovableDrive);
                    eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.deleteFile, (int)FAMEvent.LocationId.removable));

                    filter.EventId = (int)FAMEvent.EventId.deleteFile;
                    filter.LocationId = (int)FAMEvent.LocationId.network;
                    fullListOfChartSummaries.Add(ReportsDbHelper.GetFamReportsChartSummary(filter));
                    summaryTableTitleList.Add(Resources.Common.FilesDeletedinNetworkDrive);
                    eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.deleteFile, (int)FAMEvent.LocationId.network));
                    
                    filter.EventId = (int)FAMEvent.EventId.renameFile;
                    filter.LocationId = (int)FAMEvent.LocationId.local;
                    fullListOfChartSummaries.Add(ReportsDbHelper.GetFamReportsChartSummary(filter));
                    summaryTableTitleList.Add(Resources.Common.FilesRenamedinLocalDrive);
                    eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.renameFile, (int)FAMEvent.LocationId.local));
                    
                    filter.EventId = (int)FAMEvent.EventId.renameFile;
                    filter.LocationId = (int)FAMEvent.LocationId.removable;
                    fullListOfChartSummaries.Add(ReportsDbHelper.GetFamReportsChartSummary(filter));
                    summaryTableTitleList.Add(Resources.Common.FilesRenamedinRemovableDrive);
                    eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.renameFile, (int)FAMEvent.LocationId.removable));

                    filter.EventId = (int)FAMEvent.EventId.renameFile;
                    filter.LocationId = (int)FAMEvent.LocationId.network;
                    fullListOfChartSummaries.Add(ReportsDbHelper.GetFamReportsChartSummary(filter));
                    summaryTableTitleList.Add(Resources.Common.FilesRenamedinNetworkDrive);
                    eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.renameFile, (int)FAMEvent.LocationId.network));

                    // CountList here holds nine entries in the same order as the titles and keys.
                    ViewBag.CountList = fullListOfChartSummaries;
                }
                else
                {
                    // A single query with the caller's own filter, so a zero event or location
                    // goes to the database as sent. The branches below only choose the title and
                    // key; they run no further queries.
                    ViewBag.CountList = ReportsDbHelper.GetFamReportsChartSummary(reportsFilter);

                    // Location chosen, event not. The key carries 0 for the event. Any nonzero
                    // location other than local or removable takes the network title and key.
                    if (reportsFilter.EventId == 0 && reportsFilter.LocationId != 0)
                    {
                        if (reportsFilter.LocationId == (int)FAMEvent.LocationId.local)
                        {
                            summaryTableTitleList.Add(Resources.Common.FileActivityinLocalDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>(0, (int)FAMEvent.LocationId.local));
                        }
                        else if (reportsFilter.LocationId == (int)FAMEvent.LocationId.removable)
                        {
                            summaryTableTitleList.Add(Resources.Common.FileActivityinRemovableDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>(0, (int)FAMEvent.LocationId.removable));
                        }
                        else
                        {
                            summaryTableTitleList.Add(Resources.Common.FileActivityinNetworkDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>(0, (int)FAMEvent.LocationId.network));
                        }
                    }
                    else if (reportsFilter.EventId != 0 && reportsFilter.LocationId == 0)
                    {
                        if (reportsFilter.EventId == (int)FAMEvent.EventId.copyFile)
                        {
                            summaryTableTitleList.Add(Resources.Common.CopyActivityintheNetwork);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.copyFile, 0));
                        }
                        else if (reportsFilter.EventId == (int)FAMEvent.EventId.deleteFile)
                        {
                            summaryTableTitleList.Add(Resources.Common.DeleteActivityintheNetwork);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.deleteFile, 0));
                        }
                        else
                        {
                            summaryTableTitleList.Add(Resources.Common.RenameActivityintheNetwork);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.renameFile, 0));
                        }
                    }
                    else if (reportsFilter.EventId == (int)FAMEvent.EventId.copyFile && reportsFilter.LocationId != 0)
                    {
                        if (reportsFilter.LocationId == (int)FAMEvent.LocationId.local)
                        {
                            summaryTableTitleList.Add(Resources.Common.CopyActivityinLocalDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.copyFile, (int)FAMEvent.LocationId.local));
                        }
                        else if (reportsFilter.LocationId == (int)FAMEvent.LocationId.removable)
                        {
                            summaryTableTitleList.Add(Resources.Common.CopyActivityinRemovableDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.copyFile, (int)FAMEvent.LocationId.removable));
                        }
                        else
                        {
                            summaryTableTitleList.Add(Resources.Common.CopyActivityinNetworkDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.copyFile, (int)FAMEvent.LocationId.network));
                        }
                    }
                    else if (reportsFilter.EventId == (int)FAMEvent.EventId.deleteFile && reportsFilter.LocationId != 0)
                    {
                        if (reportsFilter.LocationId == (int)FAMEvent.LocationId.local)
                        {
                            summaryTableTitleList.Add(Resources.Common.DeleteActivityinLocalDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.deleteFile, (int)FAMEvent.LocationId.local));
                        }
                        else if (reportsFilter.LocationId == (int)FAMEvent.LocationId.removable)
                        {
                            summaryTableTitleList.Add(Resources.Common.DeleteActivityinRemovableDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.deleteFile, (int)FAMEvent.LocationId.removable));
                        }
                        else
                        {
                            summaryTableTitleList.Add(Resources.Common.DeleteActivityinNetworkDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.deleteFile, (int)FAMEvent.LocationId.network));
                        }
                    }
                    else if (reportsFilter.EventId == (int)FAMEvent.EventId.renameFile && reportsFilter.LocationId != 0)
                    {
                        if (reportsFilter.LocationId == (int)FAMEvent.LocationId.local)
                        {
                            summaryTableTitleList.Add(Resources.Common.RenameActivityinLocalDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.renameFile, (int)FAMEvent.LocationId.local));
                        }
                        else if (reportsFilter.LocationId == (int)FAMEvent.LocationId.removable)
                        {
                            summaryTableTitleList.Add(Resources.Common.RenameActivityinRemovableDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.renameFile, (int)FAMEvent.LocationId.removable));
                        }
                        else
                        {
                            summaryTableTitleList.Add(Resources.Common.RenameActivityinNetworkDrives);
                            eventLocationList.Add(new KeyValuePair<int, int>((int)FAMEvent.EventId.renameFile, (int)FAMEvent.LocationId.network));
                        }
                    }
                }

                // Both lists are published in every path, empty or not.
                ViewBag.SummaryTableTitleList = summaryTableTitleList;
                ViewBag.EventLocationList = eventLocationList;
                // The caller's original ids go to the view, not the values last written into the
                // copy, which would always be rename and network after the nine-query branch.
                ViewBag.FamEventId = reportsFilter.EventId;
                ViewBag.FamLocationId = reportsFilter.LocationId;

                return View();
            }
            catch (Exception ex)
            {
                // Any failure, including in the database helper, is logged and turned into an
                // error response; no view is rendered.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }


        /// <summary>
        /// Returns one page of file-activity rows. The total is counted only when GetCount is set,
        /// so ViewBag.TotalRecordCount is 0 on requests without it.
        /// </summary>
        [HttpPost]
        public ActionResult FamTable(ReportsFilter reportFilter)
        {
            try
            {
                int totalRecordCount = 0;

                if (reportFilter.GetCount)
                {
                    // The count runs before StartIndex and MaxRecords are overwritten, so it uses
                    // the filter's paging values as they came in the request.
                    totalRecordCount = ReportsDbHelper.GetFamReportsCount(reportFilter);
                }
                // The page window comes from PageNumber and the controller's RecordsPerPage; any
                // StartIndex or MaxRecords sent by the client is replaced.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = totalRecordCount;

                return View(ReportsDbHelper.GetFamReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Streams the report as a download, with no try/catch and no view. The row total is taken
        /// from the request's RecordCount, not recounted. It sets both the "records found" header
        /// line and how many batches are fetched.
        /// </summary>
        public void FamTableExportCSV(ReportsFilter reportFilter)
        {
            int totalRecordCount = 0;
            string group = "";
            string agent = "";
            string productName = "";
            string user = "";

            totalRecordCount = reportFilter.RecordCount;
            // MaxRecords is replaced by the batch size inside the loop before any query, so this
            // value only lasts until then.
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = totalRecordCount;

            StringWriter sw = new StringWriter();
            // Response state is cleared before the attachment header and content type are set, so
            // only what this method writes reaches the client.
            string attachment = "attachment; filename=FileActivityMonitor.csv";
            this.Response.Clear();
            this.Response.ClearHeaders();
            this.Response.ClearContent();
            this.Response.AddHeader("content-disposition", attachment);
            this.Response.ContentType = "text/csv";
            // Encoding.Unicode is UTF-16 little-endian, the encoding in which every following
            // Response.Write is sent.
            this.Response.ContentEncoding = Encoding.Unicode;
            this.Response.AddHeader("Pragma", "public");

            // The first line starts with U+FEFF, a byte order mark, before the quoted report
            // title.
            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Resources.Common.FileActivityMonitorReport));
            productName = Resources.Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            // Every header line is two quoted fields separated by a tab, the same layout the data
            // rows use.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ProductName, productName));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            // Embedded double quotes are doubled, so a value keeps to its own quoted field.
            // Resource strings are written without this step.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ReportSummary, Resources.Common.FileActivityMonitor));
            // Both dates are joined with a hyphen in their default string form.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.DateRange, (reportFilter.StartDate + "-" + reportFilter.EndDate)));

            // GroupId 0 means every group and is shown as the "All" label; otherwise the
            // client-supplied GroupName is shown.
            if (reportFilter.GroupId == 0)
                group = Resources.Common.All;
            else
                group = reportFilter.GroupName;

            // Empty and null computer or user names are both shown as "All", which also keeps
            // agent and user non-null for the Replace calls below.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                agent = Resources.Common.All;
            else
                agent = reportFilter.ComputerName;

            if (reportFilter.UserName == "" || reportFilter.UserName == null)
                user = Resources.Common.All;
            else
                user = reportFilter.UserName;

            // The ?? guards against a null GroupName when a nonzero GroupId came without one.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Group, (group ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.EndpointName, agent.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.UserName, user.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.RecordsFound, totalRecordCount));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));

            // Column order here must match the seven fields written for each row below.
            sw.WriteLine("\"" + Resources.Common.DateAndTime
                    + "\"\t\"" + Resources.Common.EndpointName
                    + "\"\t\"" + Resources.Common.UserName
                    + "\"\t\"" + Resources.Common.Domain
                    + "\"\t\"" + Resources.Common.FileName
                    + "\"\t\"" + Resources.Common.Location
                    + "\"\t\"" + Resources.Common.Details + "\"");
            // The header block is sent and flushed before the first batch query runs.
            this.Response.Write(sw.ToString());
            this.Response.Flush();

            // Batches are numbered by ceiling division. For example, RecordCount 2500 with a batch
            // size of 1000 gives 3 batches at StartIndex 0, 1000 and 2000. With RecordCount 0 the
            // loop never runs and only the header is sent.
            reportFilter.StartIndex = 0;
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(totalRecordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<FileActivity> results = ReportsDbHelper.GetFamReportsTable(reportFilter);
                // An empty or null batch ends the export early, even if fewer rows arrived than
                // RecordCount promised.
                if (results == null || results.Count == 0)
                    break;

                foreach (var result in results)
                {
                    // The writer's buffer is emptied before each row, so sw.ToString() holds only
                    // that row. Without this, every write would resend the header and all earlier
                    // rows.
                    StringBuilder builder = sw.GetStringBuilder();
                    builder.Remove(0, builder.Length);
                    // Seven quoted, tab-separated fields, with quotes doubled in every text value.
                    // The date comes from GetLocalizedIncidentDate and is written without
                    // doubling.
                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"", result.GetLocalizedIncidentDate(),
                        result.Client.ComputerName.Replace("\"", "\"\""), result.Username.Replace("\"", "\"\""), result.Client.DomainName.Replace("\"", "\"\""), result.FileName.Replace("\"", "\"\""),
                        result.Location.Replace("\"", "\"\""), result.EventDetails.Replace("\"", "\"\"")));
                    // Each row is written and flushed on its own, so the client receives data
                    // while later batches are still being queried.
                    this.Response.Write(sw.ToString());
                    this.Response.Flush();
                }

                // The next batch starts where this one ended, advancing by the batch size held in
                // MaxRecords.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }

            // Ends the response once all batches are written, so nothing else is appended to the
            // file.
            this.Response.End();
        }

        /// <summary>
        /// Runs no query. The two ids go to the view unchanged and unchecked, with 0 passed through
        /// as sent.
        /// </summary>
        [HttpGet]
        public ActionResult FamChartDetails(int eventId, int locationId)
        {
            ViewBag.EventId = eventId;
            ViewBag.LocationId = locationId;
            return View();
        }

        /// <summary>
        /// Same paging pattern as FamTable, but with the chart-details count and query. The count
        /// runs only when GetCount is set, before the page window from PageNumber and
        /// RecordsPerPage is applied.
        /// </summary>
        [HttpPost]
        public ActionResult FamChartDetailsTable(ReportsFilter reportsFilter)
        {
            try
            {
                int totalRecordCount = 0;

                if(reportsFilter.GetCount)
                {
                    totalRecordCount = ReportsDbHelper.GetFamChartDetailsCount(reportsFilter);
                }
                reportsFilter.StartIndex = MyFormat.GetStartIndex(reportsFilter.PageNumber, RecordsPerPage);
                reportsFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = totalRecordCount;

                return View(ReportsDbHelper.GetFamChartDetails(reportsFilter));
            }
            catch (Exception ex)
            {
                // Failures are logged and returned as an error response, as in the other actions.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
    }
}
