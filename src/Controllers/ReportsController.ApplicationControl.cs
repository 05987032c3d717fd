/*
 * Serves report pages and exports for endpoint asset status and application-control events. Page
 * actions build a ReportsFilter with default dates and a group list for their forms. POST actions
 * fetch one page of rows, and a total count when asked, through ReportsDbHelper, and a chart
 * action returns JSON. The three CSV exports write straight into Response instead of returning a
 * result: first a quoted, tab-separated summary of the active filters, which is flushed, then rows
 * read in CSVRecordsPerBatch chunks by advancing reportFilter.StartIndex. In each export the
 * caller-supplied RecordCount alone decides how many batches are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using epswebapp.DBHelpers;
using epswebapp.Filters;
using epswebapp.Models;
using epswebapp.Util;
using epswebapp.ViewModels.Reports;
using epswebapp.Resources;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using epswebapp.Enums;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        /// <summary>
        /// Streams the current asset status report as a downloadable file. The row count is taken
        /// from reportFilter.RecordCount as sent by the caller, not recounted, so it fixes both the
        /// records-found line and the number of batches; with a count of 0 only the header block is
        /// sent.
        /// </summary>
        public void AssetsCurrentStatusTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string subHeaderString = "";
            recordCount = reportFilter.RecordCount;
            // Nothing reads these two values before they are set again: StartIndex after the
            // header is flushed, and MaxRecords inside the batch loop.
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCount;
            StringWriter csvData = new StringWriter();
            string attachment = "attachment; filename=AssetCurrentStatus.csv";
            // Content and headers already buffered are discarded first, so only the CSV and the
            // headers added below reach the client.
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            csvData.WriteLine("\ufeff" + string.Format("\"{0}\"", Common.AssetManagementReport));
            subHeaderString = Common.EndpointSecurity;
            subHeaderString = subHeaderString + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, subHeaderString));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            // Every field is wrapped in double quotes and any quote inside a value is doubled, so
            // a user name a"b is written as "a""b" and the quoting stays balanced.
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            // A pair of empty quoted fields serves as a blank separator line.
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.CurrentAssets));

            // The operating system filter counts as unset when its value is the string "-1,-1" or
            // no display name came with it. In either case All is printed; otherwise the name, not
            // the value, is written.
            if (reportFilter.AssetOperatingSystem != "-1,-1" && reportFilter.AssetOperatingSystemName != null)
            {
                csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.OperatingSystem, reportFilter.AssetOperatingSystemName.Replace("\"", "\"\"")));
            }
            else
            {
                csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.OperatingSystem, Common.All));
            }
            // Empty and null strings are treated alike here and in the filters below: both print
            // All.
            if (reportFilter.SystemManufacturer != "" && reportFilter.SystemManufacturer != null)
            {
                csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.SystemManufacturer, reportFilter.SystemManufacturer.Replace("\"", "\"\"")));
            }
            else
            {
                csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.SystemManufacturer, Common.All));
            }
            if (reportFilter.ProcessorName != "" && reportFilter.ProcessorName != null)
            {
                csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Processor, reportFilter.ProcessorName.Replace("\"", "\"\"")));
            }
            else
            {
                csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Processor, Common.All));
            }
            // Unlike the other filters, nothing is written at all when this one is unset.
            if (reportFilter.LastShutdownBefore != "" && reportFilter.LastShutdownBefore != null)
            {
                csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.LastShutDownBefore, reportFilter.LastShutdownBefore.Replace("\"", "\"\"")));
            }
            // RAM -1 means no filter. The value 9 is printed as "> 8 GB", and any other value n as
            // an upper bound, so 4 gives "≤ 4 GB".
            if (reportFilter.RAM != -1)
            {
                if (reportFilter.RAM == 9)
                {
                    csvData.WriteLine(string.Format("\"{0}\"\t\"> 8 GB\"", Common.RAM));
                }
                else
                {
                    csvData.WriteLine(string.Format("\"{0}\"\t\"≤ {1} GB\"", Common.RAM, reportFilter.RAM));
                }
            }
            else
            {
                csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RAM, Common.All));
            }
            if (reportFilter.ApplicationName != "" && reportFilter.ApplicationName != null)
            {
                csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ApplicationName, reportFilter.ApplicationName.Replace("\"", "\"\"")));
            }
            else
            {
                csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ApplicationName, Common.All));
            }
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // Column order here must match the placeholders in the row format inside the batch
            // loop.
            csvData.WriteLine("\"" + Common.EndpointName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.IPAddress + "\"\t\"" + Common.OperatingSystem + "\"\t\"" + Common.SystemManufacturer + "\"\t\"" + Common.Processor + "\"\t\"" + Common.LastShutDownBefore + "\"\t\"" + Common.RAM + "\"");
            // The header block is sent before any database query runs, so the download begins even
            // if a later batch fails.
            Response.Write(csvData.ToString());
            Response.Flush();
            reportFilter.StartIndex = 0;

            // An exception from any batch or row is caught below. The file then ends after the
            // rows already flushed.
            try
            {
                // Dividing as double and rounding up gives the batch count. With 2,500 records and
                // a batch size of 1,000, 2.5 rounds to 3 batches, starting at 0, 1000 and 2000.
                // Integer division would give 2 and drop the last 500.
                for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / CSVRecordsPerBatch); i++)
                {
                    // This replaces the MaxRecords = recordCount set earlier, so every query asks
                    // for one batch.
                    reportFilter.MaxRecords = CSVRecordsPerBatch;
                    List<Client> pagedReports = ReportsDbHelper.GetCurrentAssetReportsTable(reportFilter);
                    foreach (Client clt in pagedReports)
                    {
                        // The StringWriter is reused for every row: its StringBuilder is emptied
                        // first, so csvData.ToString() holds only this row. Without this, each
                        // write would resend the header block and all earlier rows.
                        StringBuilder sb = csvData.GetStringBuilder();
                        sb.Remove(0, sb.Length);
                        // The shutdown date and RAM are written without quote doubling, and RAM
                        // gets a GB suffix inside its quotes.
                        csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7} GB\"",
                            clt.ComputerName.Replace("\"", "\"\""),
                            clt.DomainName.Replace("\"", "\"\""),
                            clt.IPAddress.Replace("\"", "\"\""),
                            clt.OperatingSystem.Replace("\"", "\"\""),
                            clt.OSManufacturer.Replace("\"", "\"\""),
                            clt.ProcessorName.Replace("\"", "\"\""),
                            clt.GetLocalizedSystemLastShutDownDateOnly(),
                            clt.Ram
                            ));
                        // Each row is written and flushed as soon as it is formatted, so the whole
                        // export is never held in memory.
                        Response.Write(csvData.ToString());
                        Response.Flush();
                    }
                    // StartIndex moves forward by the batch size, giving the offsets 0, 1000 and
                    // 2000 from the example above.
                    reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. The client keeps whatever was already flushed, with
                // no error marker in the file.
                Log.Error("AssetsCurrentStatusTableExportCSV -> Error: " + ex.Message);
            }
            // Response.End finishes the response once all batches, or the failing one, are done.
            Response.End();
        }

        public ActionResult ApplicationControl()
        {
            return View();
        }

        /// <summary>
        /// Fills the form defaults: a seven-day window from six days ago through today, as
        /// localized date strings, the group list, and a choice of chart or tabular output keyed by
        /// display text with the e_ReportType values. Any failure is logged and turned into an
        /// error status result.
        /// </summary>
        public ActionResult ApplicationControlOnAccessScan()
        {
            try
            {
                ReportsFilter reportFilter = new ReportsFilter();
                reportFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                reportFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);
                reportFilter.GroupList = ReportsDbHelper.GetGroupList();
                List<KeyValuePair<string, int>> ReportList = new List<KeyValuePair<string, int>>();
                ReportList.Add(new KeyValuePair<string, int>(Common.Chart, (int)e_ReportType.CHART));
                ReportList.Add(new KeyValuePair<string, int>(Common.Tabular, (int)e_ReportType.TABULAR));
                reportFilter.ReportTypeList = ReportList;
                return View(reportFilter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Same date window and group list as the on-access scan page, but with no report type
        /// list.
        /// </summary>
        public ActionResult ApplicationControlApplicationInstalled()
        {
            try
            {
                ReportsFilter reportFilter = new ReportsFilter();
                reportFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                reportFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);
                reportFilter.GroupList = ReportsDbHelper.GetGroupList();
                return View(reportFilter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Returns the chart data as JSON. On failure the response status is set from the
        /// exception, and the body is the number 500 serialized as JSON, not chart data.
        /// </summary>
        [HttpPost]
        public JsonResult AppConOnAcessScanChart(ReportsFilter reportsFilter)
        {
            try
            {
                return Json(ReportsDbHelper.GetAppConOnAccessScanReportsChart(reportsFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MyFormat.SetErrorResponseStatus(ex, Response);
                return Json(500, JsonRequestBehavior.AllowGet);
            }
        }

        //
        // POST: /Reports/
        [HttpPost]
        public ActionResult AppConOnAcessScanTable(ReportsFilter reportFilter)
        {
            // The total is counted only when the client sets GetCount; otherwise TotalRecordCount
            // is 0. The start index comes from PageNumber and RecordsPerPage, and MaxRecords
            // limits the query to one page.
            try
            {
                int totalRecords = 0;
                if (reportFilter.GetCount)
                {
                    totalRecords = ReportsDbHelper.GetAppConOnAccessScanReportsCount(reportFilter);
                }
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = totalRecords;
                return View(ReportsDbHelper.GetAppConOnAccessScanReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Uses the same streaming scheme as the asset export, for blocked application events. This
        /// export has no try/catch, so an exception during a batch leaves the action after part of
        /// the file has been flushed.
        /// </summary>
        public void AppConOnAcessTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string subHeaderString = "";
            string grp = "";
            string compName = "";
            string usrName = "";
            recordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCount;
            StringWriter csvData = new StringWriter();
            string attachment = "attachment; filename=ApplicationControl.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            csvData.WriteLine("\ufeff" + string.Format("\"{0}\"", Common.ApplicationControlOnAccessScanReport));
            subHeaderString = Common.EndpointSecurity;
            subHeaderString = subHeaderString + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, subHeaderString));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.ApplicationControlOnAccessScan));
            // The date range is printed exactly as the two strings came in, joined by a hyphen.
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            // GroupId 0 selects all groups. Any other id prints the GroupName that came with the
            // filter, which may be null; the ?? below writes an empty value in that case.
            if (reportFilter.GroupId == 0)
            {
                grp = Common.All;
            }
            else
            {
                grp = reportFilter.GroupName;
            }
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                compName = Common.All;
            }
            else
            {
                compName = reportFilter.ComputerName;
            }
            if (reportFilter.UserName == "" || reportFilter.UserName == null)
            {
                usrName = Common.All;
            }
            else
            {
                usrName = reportFilter.UserName;
            }
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (grp ?? "").Replace("\"", "\"\"")));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, compName.Replace("\"", "\"\"")));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.UserName, usrName.Replace("\"", "\"\"")));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // Eight columns, in the same order as the eight placeholders in each row below.
            csvData.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.UserName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.BlockedApplication + "\"\t\"" + Common.ApplicationVersion + "\"\t\"" + Common.ApplicationCategory + "\"\t\"" + Common.ApplicationPath + "\"");
            Response.Write(csvData.ToString());
            Response.Flush();
            reportFilter.StartIndex = 0;

            // The batch count is rounded up as in the asset export, so a final partial batch is
            // still read.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<AppConOnAccessScan> pagedReports = ReportsDbHelper.GetAppConOnAccessScanReportsTable(reportFilter);
                foreach (AppConOnAccessScan report in pagedReports)
                {
                    // The buffer is emptied before each row, as in the asset export, so only the
                    // new row is sent.
                    StringBuilder sb = csvData.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    // The incident date is formatted by the report object and is not
                    // quote-doubled. Endpoint and domain come from the nested Client.
                    csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7}\"",
                        report.GetLocalizedIncidentDate(),
                        report.Client.ComputerName.Replace("\"", "\"\""),
                        report.UserName.Replace("\"", "\"\""),
                        report.Client.DomainName.Replace("\"", "\"\""),
                        report.BlockedApplication.Replace("\"", "\"\""),
                        report.ApplicationVersion.Replace("\"", "\"\""),
                        report.ApplicationCategory.Replace("\"", "\"\""),
                        report.ApplicationPath.Replace("\"", "\"\"")
                        ));
                    Response.Write(csvData.ToString());
                    Response.Flush();
                }
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            Response.End();
        }


        /// <summary>
        /// Works like the on-access table action: an optional total count, then one page at the
        /// index derived from PageNumber.
        /// </summary>
        [HttpPost]
        public ActionResult AppConApplicationInstalledTable(ReportsFilter reportFilter)
        {
            try
            {
                int totalRecords = 0;
                if (reportFilter.GetCount)
                {
                    totalRecords = ReportsDbHelper.GetAppConApplicationInstalledReportsCount(reportFilter);
                }
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = totalRecords;
                return View(ReportsDbHelper.GetAppConApplicationInstalledReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Exports installed-application events. It uses the same file name,
        /// ApplicationControl.csv, as the on-access export and has no user filter line.
        /// </summary>
        public void AppConApplicationInstalledTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string subHeaderString = "";
            string groupName = "";
            string compName = "";
            recordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCount;
            StringWriter csvData = new StringWriter();
            string attachment = "attachment; filename=ApplicationControl.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            csvData.WriteLine("\ufeff" + string.Format("\"{0}\"", Common.ApplicationControlApplicationInstalledReport));
            subHeaderString = Common.EndpointSecurity;
            subHeaderString = subHeaderString + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, subHeaderString));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.ApplicationControlApplicationInstalled));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            // As in the on-access export, GroupId 0 prints All and any other id prints the
            // supplied GroupName.
            if (reportFilter.GroupId == 0)
            {
                groupName = Common.All;
            }
            else
            {
                groupName = reportFilter.GroupName;
            }
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                compName = Common.All;
            }
            else
            {
                compName = reportFilter.ComputerName;
            }
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, compName.Replace("\"", "\"\"")));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));
            csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // Six columns, matching the six placeholders in each row below.
            csvData.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.GroupName + "\"\t\"" + Common.ModuleName + "\"\t\"" + Common.Summary + "\"");
            Response.Write(csvData.ToString());
            Response.Flush();
            reportFilter.StartIndex = 0;

            // recordCount comes from the caller, so it alone sets how many batches are requested.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<AppConApplicationInstalled> pagedReports = ReportsDbHelper.GetAppConApplicationInstalledReportsTable(reportFilter);
                foreach (AppConApplicationInstalled report in pagedReports)
                {
                    StringBuilder sb = csvData.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    // The group name is read through the row's Client and its Group.
                    csvData.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"",
                        report.GetLocalizedIncidentDate(),
                        report.Client.ComputerName.Replace("\"", "\"\""),
                        report.Client.DomainName.Replace("\"", "\"\""),
                        report.Client.Group.Name.Replace("\"", "\"\""),
                        report.ModuleName.Replace("\"", "\"\""),
                        report.Summary.Replace("\"", "\"\"")
                        ));
                    Response.Write(csvData.ToString());
                    Response.Flush();
                }
                // Offsets advance by CSVRecordsPerBatch after each batch.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // The response ends after the last batch, and nothing else is written.
            Response.End();
        }
    }
}
