/*
 * Builds the patch-management report popups: two actions render paged tables, one passes popup
 * parameters to its view, and two export actions stream tab-separated report files. Each export
 * writes a block of report settings, then a column header row chosen by PatchStatus, then fetches
 * rows from ReportsDbHelper in batches of CSVRecordsPerBatch and flushes each row to the response
 * as it goes. The paged actions compute StartIndex and MaxRecords from PageNumber and
 * RecordsPerPage and hand the filter to the database helper. Both exports trust the RecordCount
 * the caller sends instead of counting again.
 */
using epswebapp.Filters;
using epswebapp.Util;
using epswebapp.ViewModels.Reports;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.Mvc;
using epswebapp.DBHelpers;
using epswebapp.ViewModels;
using System.IO;
using epswebapp.Models;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        #region Patch management report methods

        /// <summary>
        /// Streams the patch list as a downloadable file and ends the request itself, so it returns
        /// nothing and no view is rendered.
        /// </summary>
        public void PMPatchListPopupTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string groupName = "";
            string computerName = "";
            string patchStatus = "";
            string severity = "";
            string patchType = "";

            // The caller's count decides how many batches are fetched and is printed as the
            // records-found value, so a wrong count means rows are dropped or extra empty batches
            // are requested.
            recordCount = reportFilter.RecordCount;

            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCount;

            // The writer is a reusable text buffer: it holds the whole settings block first and
            // later holds one data row at a time.
            StringWriter swReport = new StringWriter();
            string attachmentHeader = "attachment; filename=PatchManagement.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachmentHeader);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            swReport.WriteLine('\uFEFF' + string.Format("\"{0}\"", Resources.Common.PatchManagementReport));
            string productName = Resources.Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ProductName, productName));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now)));
            // Doubling embedded quotes keeps a value inside its quoted field, e.g. a"b is written
            // as "a""b".
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            // A row of two empty quoted fields acts as a blank separator between report sections.
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // The range is the two filter values joined by a hyphen as they stand, with no
            // reformatting.
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            // GroupId 0 stands for every group, so the label reads All instead of a group name.
            if (reportFilter.GroupId == 0)
                groupName = Resources.Common.All;
            else
                groupName = reportFilter.GroupName;

            // An empty or null computer name means no endpoint filter, shown as All.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                computerName = Resources.Common.All;
            else
                computerName = reportFilter.ComputerName;

            // The null-coalesce keeps Replace from failing when GroupName is null.
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.EndpointName, computerName.Replace("\"", "\"\"")));

            // Maps status codes -1 to 3 to labels; any other code leaves patchStatus as an empty
            // string, so that settings row shows an empty value.
            if (-1 == reportFilter.PatchStatus)
            {
                patchStatus = Resources.Common.All;
            }
            else if (0 == reportFilter.PatchStatus)
            {
                patchStatus = Resources.Common.ScannedPatches;
            }
            else if (1 == reportFilter.PatchStatus)
            {
                patchStatus = Resources.Common.Installed;
            }
            else if (2 == reportFilter.PatchStatus)
            {
                patchStatus = Resources.Common.PatchDownloaded;
            }
            else if (3 == reportFilter.PatchStatus)
            {
                patchStatus = Resources.Common.InstallationFailed;
            }

            // Any severity id that matches none of the known SEVERITY values is labelled
            // Unspecified.
            if (-1 == reportFilter.SeverityId)
            {
                severity = Resources.Common.All;
            }
            else if ((int)Constants.SEVERITY.LOW == reportFilter.SeverityId)
            {
                severity = Resources.Common.Low;
            }
            else if ((int)Constants.SEVERITY.MODERATE == reportFilter.SeverityId)
            {
                severity = Resources.Common.Moderate;
            }
            else if ((int)Constants.SEVERITY.IMPORTANT == reportFilter.SeverityId)
            {
                severity = Resources.Common.Important;
            }
            else if ((int)Constants.SEVERITY.CRITICAL == reportFilter.SeverityId)
            {
                severity = Resources.Common.Critical;

            }
            else
            {
                severity = Resources.Common.Unspecified;
            }
            // ReportType 0 is All and 1 is ClientWise; every other value is treated as PatchWise.
            if (0 == reportFilter.ReportType)
            {
                patchType = Resources.Common.All;

            }
            else if (1 == reportFilter.ReportType)
            {
                patchType = Resources.Common.ClientWise;
            }
            else
            {
                patchType = Resources.Common.PatchWise;
            }

            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.PatchStatus, patchStatus.Replace("\"", "\"\"")));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Severity, severity.Replace("\"", "\"\"")));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ReportType, patchType.Replace("\"", "\"\"")));
            // This prints the caller-supplied count, not the number of rows actually written.
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.RecordsFound, recordCount));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));

            // The column layout depends on status: 0 and 2 get four columns, 1 adds date first and
            // scan type last, and every other status, including -1 and 3, adds date and error
            // message; the row branches below use the same split so columns line up.
            if (reportFilter.PatchStatus == 0)
            {
                swReport.WriteLine("\"" + Resources.Common.PatchTitle + "\"\t\"" + Resources.Common.Severity + "\"\t\"" + Resources.Common.Application + "\"\t\"" + Resources.Common.Category + "\"");
            }
            else if (1 == reportFilter.PatchStatus)
            {
                swReport.WriteLine("\"" + Resources.Common.DateAndTime + "\"\t\"" + Resources.Common.PatchTitle + "\"\t\"" + Resources.Common.Severity + "\"\t\"" + Resources.Common.Application + "\"\t\"" + Resources.Common.Category + "\"\t\"" + Resources.Common.ScanType + "\"");
            }
            else if (2 == reportFilter.PatchStatus)
            {
                swReport.WriteLine("\"" + Resources.Common.PatchTitle + "\"\t\"" + Resources.Common.Severity + "\"\t\"" + Resources.Common.Application + "\"\t\"" + Resources.Common.Category + "\"");
            }
            else
            {
                swReport.WriteLine("\"" + Resources.Common.DateAndTime + "\"\t\"" + Resources.Common.PatchTitle + "\"\t\"" + Resources.Common.Severity + "\"\t\"" + Resources.Common.Application + "\"\t\"" + Resources.Common.Category + "\"\t\"" + Resources.Common.ErrorMessage + "\"");
            }

            // Sending the header before any query lets the download start while the batches are
            // still being read.
            Response.Write(swReport.ToString());
            Response.Flush();

            reportFilter.StartIndex = 0;
            // The batch count is the ceiling of records over batch size, e.g. 2500 records at 1000
            // per batch give Ceiling(2.5) = 3 batches starting at 0, 1000 and 2000; converting to
            // double avoids integer division, which would give 2 and lose the last partial batch.
            // A count of 0 runs no batches, so the file holds only the header.
            for (int batchCount = 0; batchCount < Math.Ceiling(Convert.ToDouble(recordCount) / CSVRecordsPerBatch); batchCount++)
            {
                // MaxRecords is reset every pass because the StartIndex step at the end of the
                // loop adds it to move to the next page.
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                // StartIndex has already moved forward from the previous pass, so each call
                // returns the next slice of the same filtered result.
                List<PMPatchWisePopupTable> csvDataList = ReportsDbHelper.GetPMPatchListPopupTable(reportFilter);
                foreach (PMPatchWisePopupTable csvData in csvDataList)
                {
                    // Emptying the buffer before each row means the write below sends only the
                    // current row rather than everything written so far.
                    var sb = swReport.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    if (reportFilter.PatchStatus == 0)
                    {
                        // Status 0 rows carry title, severity, application and category, all
                        // quote-escaped to match the four-column header.
                        swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"", csvData.Patch.PatchTitle.Replace("\"", "\"\""),
                            csvData.Patch.Severity.Replace("\"", "\"\""), csvData.Patch.Application.Replace("\"", "\"\""), csvData.Patch.Category.Replace("\"", "\"\"")));
                    }
                    else if (1 == reportFilter.PatchStatus)
                    {
                        // Status 1 rows put the localized incident date first and end with the
                        // scan type, matching the six-column header.
                        swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"",
                            csvData.GetLocalizedIncidentDate(), csvData.Patch.PatchTitle.Replace("\"", "\"\""),
                            csvData.Patch.Severity.Replace("\"", "\"\""), csvData.Patch.Application.Replace("\"", "\"\""), csvData.Patch.Category.Replace("\"", "\"\""), csvData.ScanTypeString.Replace("\"", "\"\"")));
                    }
                    else if (2 == reportFilter.PatchStatus)
                    {
                        swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"", csvData.Patch.PatchTitle.Replace("\"", "\"\""),
                            csvData.Patch.Severity.Replace("\"", "\"\""), csvData.Patch.Application.Replace("\"", "\"\""), csvData.Patch.Category.Replace("\"", "\"\"")));
                    }
                    else
                    {
                        swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"",
                        csvData.GetLocalizedIncidentDate(), csvData.Patch.PatchTitle.Replace("\"", "\"\""),
                        csvData.Patch.Severity.Replace("\"", "\"\""), csvData.Patch.Application.Replace("\"", "\"\""), csvData.Patch.Category.Replace("\"", "\"\""),
                        csvData.GetInstallationErrorMessage().Replace("\"", "\"\"")));
                    }
                    // Each row is written and flushed as soon as it is formatted, so memory use
                    // stays near one batch instead of the whole report.
                    Response.Write(swReport.ToString());
                    Response.Flush();
                }

                //Update Page index 
                reportFilter.StartIndex += reportFilter.MaxRecords;

            }
            // Response.End stops the rest of the pipeline so nothing is appended after the file
            // contents.
            Response.End();
        }

        /// <summary>
        /// Only copies the query values into ViewBag for the popup view; the rows themselves are
        /// loaded through the table action below.
        /// </summary>
        [HttpGet]
        public ActionResult PMClientListPopup(int patchStatus, int patchId, string patchTitle, int recordCount)
        {
            try
            {

                ViewBag.PatchId = patchId;
                ViewBag.PatchTitle = patchTitle;
                ViewBag.TotalRecordCount = recordCount;
                ViewBag.PatchStatus = patchStatus;

                return View();
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into an error status result instead of propagating.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Returns one page of endpoints for a patch; the total count comes from the caller and is
        /// not recomputed here.
        /// </summary>
        [HttpPost]
        public ActionResult PMClientListPopupTable(ReportsFilter reportFilter)
        {
            try
            {
                int recordCount = reportFilter.RecordCount;

                // StartIndex and MaxRecords are derived from the requested page so the helper
                // returns only RecordsPerPage rows.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recordCount;
                ViewBag.PatchStatus = reportFilter.PatchStatus;
                // The view gets the page of rows plus the total and status in ViewBag for paging
                // and column choice.
                return View(ReportsDbHelper.GetPMClientListPopupTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Streams the endpoint list for one patch in the same way as the patch list export, with a
        /// patch title settings row and endpoint columns.
        /// </summary>
        public void PMClientListPopupTableExportCSV(ReportsFilter reportFilter)
        {

            int recordCount = 0;
            string groupName = "";
            string computerName = "";
            string patchStatus = "";
            string severity = "";
            string patchType = "";

            recordCount = reportFilter.RecordCount;

            // These starting values are replaced before the first batch query further down.
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCount;

            StringWriter swReport = new StringWriter();
            string attachmentHeader = "attachment; filename=PatchManagement.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachmentHeader);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // The byte order mark goes at the very start of the stream, ahead of the report title.
            swReport.WriteLine('\uFEFF' + string.Format("\"{0}\"", Resources.Common.PatchManagementReport));
            string productName = Resources.Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ProductName, productName));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now)));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            if (reportFilter.GroupId == 0)
                groupName = Resources.Common.All;
            else
                groupName = reportFilter.GroupName;
            // Both empty and null computer names are shown as All.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                computerName = Resources.Common.All;
            else
                computerName = reportFilter.ComputerName;
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.EndpointName, computerName.Replace("\"", "\"\"")));

            // This mapping has only three outcomes: -1 is All, 0 is scanned patches, and any other
            // code is labelled Installed.
            if (-1 == reportFilter.PatchStatus)
            {
                patchStatus = Resources.Common.All;
            }
            else if (0 == reportFilter.PatchStatus)
            {
                patchStatus = Resources.Common.ScannedPatches;
            }
            else
            {
                patchStatus = Resources.Common.Installed;
            }

            // Severity labels follow the same rules as the patch list export, with unknown ids
            // shown as Unspecified.
            if (-1 == reportFilter.SeverityId)
            {
                severity = Resources.Common.All;
            }
            else if ((int)Constants.SEVERITY.LOW == reportFilter.SeverityId)
            {
                severity = Resources.Common.Low;
            }
            else if ((int)Constants.SEVERITY.MODERATE == reportFilter.SeverityId)
            {
                severity = Resources.Common.Moderate;
            }
            else if ((int)Constants.SEVERITY.IMPORTANT == reportFilter.SeverityId)
            {
                severity = Resources.Common.Important;
            }
            else if ((int)Constants.SEVERITY.CRITICAL == reportFilter.SeverityId)
            {
                severity = Resources.Common.Critical;
            }
            else
            {
                severity = Resources.Common.Unspecified;
            }
            // ReportType 0 is All, 1 is ClientWise, and every other value is PatchWise.
            if (0 == reportFilter.ReportType)
            {
                patchType = Resources.Common.All;

            }
            else if (1 == reportFilter.ReportType)
            {
                patchType = Resources.Common.ClientWise;
            }
            else
            {
                patchType = Resources.Common.PatchWise;
            }

            // The patch title row identifies which patch the endpoint list belongs to; its quotes
            // are doubled like the other values.
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.PatchTitle, reportFilter.PatchTitle.Replace("\"", "\"\"")));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.PatchStatus, patchStatus.Replace("\"", "\"\"")));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Severity, severity.Replace("\"", "\"\"")));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ReportType, patchType.Replace("\"", "\"\"")));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.RecordsFound, recordCount));
            swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // Status 0 gets four endpoint columns; every other status adds a date column first and
            // a scan type column last.
            if (reportFilter.PatchStatus == 0)
            {
                swReport.WriteLine("\"" + Resources.Common.EndpointName + "\"\t\"" + Resources.Common.Domain + "\"\t\"" + Resources.Common.Group + "\"\t\"" + Resources.Common.IPAddress + "\"");
            }
            else
            {
                swReport.WriteLine("\"" + Resources.Common.DateAndTime + "\"\t\"" + Resources.Common.EndpointName + "\"\t\"" + Resources.Common.Domain +
                    "\"\t\"" + Resources.Common.Group + "\"\t\"" + Resources.Common.IPAddress + "\"\t\"" + Resources.Common.ScanType + "\"");
            }

            Response.Write(swReport.ToString());
            Response.Flush();

            reportFilter.StartIndex = 0;
            // The batch loop works like the patch list export: ceiling of count over batch size,
            // with StartIndex moved forward after each batch.
            for (int batchCount = 0; batchCount < Math.Ceiling(Convert.ToDouble(recordCount) / CSVRecordsPerBatch); batchCount++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                // Each call returns at most CSVRecordsPerBatch endpoints starting at the current
                // StartIndex.
                List<PMClientWisePopupTable> csvDataList = ReportsDbHelper.GetPMClientListPopupTable(reportFilter);
                foreach (PMClientWisePopupTable csvData in csvDataList)
                {
                    // Clearing the buffer keeps earlier rows from being sent again with the next
                    // write.
                    var sb = swReport.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    if (reportFilter.PatchStatus == 0)
                    {
                        // Status 0 rows hold computer name, domain, group name and IP address,
                        // lining up with the four-column header.
                        swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"", csvData.Client.ComputerName.Replace("\"", "\"\""),
                            csvData.Client.DomainName.Replace("\"", "\"\""), csvData.Client.Group.Name.Replace("\"", "\"\""), csvData.Client.IPAddress));
                    }
                    else
                    {
                        // Other statuses add the localized incident date first and the scan type
                        // last, matching the six-column header.
                        swReport.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"", csvData.GetLocalizedIncidentDate(), csvData.Client.ComputerName.Replace("\"", "\"\""),
                            csvData.Client.DomainName.Replace("\"", "\"\""), csvData.Client.Group.Name.Replace("\"", "\"\""), csvData.Client.IPAddress, csvData.ScanTypeString.Replace("\"", "\"\"")));
                    }
                    // Rows are flushed one at a time so the client receives data while later
                    // batches are still being fetched.
                    Response.Write(swReport.ToString());
                    Response.Flush();
                }

                //Update Page index 
                reportFilter.StartIndex += reportFilter.MaxRecords;

            }
            // Ends the response after the last batch so nothing else is written to the downloaded
            // file.
            Response.End();
        }

        /// <summary>
        /// Returns one page of all patch records and counts them only when the caller asks for it.
        /// </summary>
        [HttpPost]
        public ActionResult PMAllRecordsTable(ReportsFilter reportFilter)
        {
            try
            {
                int recordCount = 0;
                // When GetCount is false the count stays 0, so the view gets a total of 0 and the
                // caller must keep the total from an earlier request.
                if (reportFilter.GetCount)
                {
                    // The count query runs on the filter before StartIndex and MaxRecords are set
                    // for the page.
                    recordCount = ReportsDbHelper.GetPatchAllRecordsCount(reportFilter);
                }

                // Paging values are set only after counting, so the page window applies to the
                // table query alone.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recordCount;
                return View(ReportsDbHelper.GetPatchAllRecordsTable(reportFilter));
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
