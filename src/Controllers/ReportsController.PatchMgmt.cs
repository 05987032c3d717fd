/*
 * Backs the patch-management report screens. PatchMgmt builds the filter form, with a default date
 * range and the dropdown choices. The two table actions return one page of client-wise or
 * patch-wise rows from ReportsDbHelper. The two export actions stream every matching row as a
 * tab-separated attachment. The popup actions show the patch list for one endpoint. The
 * ReportsFilter is posted back on each request, and the server always overwrites its StartIndex
 * and MaxRecords, so paging is decided here rather than by the caller.
 */
using epswebapp.Util;
using epswebapp.ViewModels.Reports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using epswebapp.DBHelpers;
using System.IO;
using epswebapp.Filters;
using epswebapp.Resources;
using epswebapp.Models;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        /// <summary>
        /// Builds the initial ReportsFilter for the report page; every value set here is only a
        /// default that the user can change before posting to the table actions.
        /// </summary>
        public ActionResult PatchMgmt()
        {
            try
            {
                ReportsFilter rf = new ReportsFilter();
                // Going back six days and ending at now gives a seven-day window including today:
                // run on the 10th, it covers the 4th through the 10th.
                rf.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                rf.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);
                rf.GroupList = ReportsDbHelper.GetGroupList();
                List<KeyValuePair<string, int>> patchStatusList = new List<KeyValuePair<string, int>>();
                // The value -1 marks "All" for patch status; both exports turn -1 back into the
                // All label.
                patchStatusList.Add(new KeyValuePair<string, int>(Common.All, -1));
                patchStatusList.Add(new KeyValuePair<string, int>(Common.Missing, (int)Constants.PATCH_STATUS.MISSING));
                // Installed is a literal 1, not a constant; the exports label any status that is
                // neither -1 nor MISSING as Installed, so this value only has to differ from those
                // two.
                patchStatusList.Add(new KeyValuePair<string, int>(Common.Installed, 1));
                rf.PatchStatusList = patchStatusList;
                List<KeyValuePair<string, int>> severityList = new List<KeyValuePair<string, int>>();
                severityList.Add(new KeyValuePair<string, int>(Common.All, -1));
                severityList.Add(new KeyValuePair<string, int>(Common.Critical, (int)Constants.SEVERITY.CRITICAL));
                severityList.Add(new KeyValuePair<string, int>(Common.Important, (int)Constants.SEVERITY.IMPORTANT));
                severityList.Add(new KeyValuePair<string, int>(Common.Moderate, (int)Constants.SEVERITY.MODERATE));
                severityList.Add(new KeyValuePair<string, int>(Common.Low, (int)Constants.SEVERITY.LOW));
                // Unspecified is a literal 4; the exports label any severity that is not -1 or one
                // of the four named constants as Unspecified.
                severityList.Add(new KeyValuePair<string, int>(Common.Unspecified, 4));
                rf.SeverityList = severityList;
                List<KeyValuePair<string, int>> reportTypeList = new List<KeyValuePair<string, int>>();
                // Report type uses 0, not -1, for All; the exports check 0, then 1, and treat
                // every other value as PatchWise.
                reportTypeList.Add(new KeyValuePair<string, int>(Common.All, 0));
                reportTypeList.Add(new KeyValuePair<string, int>(Common.ClientWise, 1));
                reportTypeList.Add(new KeyValuePair<string, int>(Common.PatchWise, 2));
                rf.ReportTypeList = reportTypeList;
                return View(rf);
            }
            catch (Exception ex)
            {
                // Any failure while building the lists is logged, and MyFormat turns it into an
                // error response instead of rendering the view.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        [HttpPost]
        public ActionResult PMClientWiseTable(ReportsFilter reportFilter)
        {
            try
            {
                Int32 recCount = 0;
                // The total is only counted when the caller asks through GetCount; otherwise
                // ViewBag.TotalRecordCount is 0, so later page requests can skip the count query.
                if (reportFilter.GetCount)
                {
                    recCount = ReportsDbHelper.GetPMClientWiseCount(reportFilter);
                }
                // StartIndex comes from the requested PageNumber and MaxRecords is fixed to
                // RecordsPerPage, so a client cannot request a larger page by posting its own
                // values.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recCount;
                return View(ReportsDbHelper.GetPMClientWiseTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Writes the client-wise report straight to Response and returns nothing. A header block
        /// of filter labels goes first, then one tab-separated row per endpoint, fetched in
        /// batches.
        /// </summary>
        public void PMClientWiseTableExportCSV(ReportsFilter reportFilter)
        {
            Int32 totalRecordCount = 0;
            string groupName = "";
            string endpointName = "";
            string patchStatus = "";
            string severity="";
            string reportType="";
            // The row count is taken from the posted filter rather than counted again. It sets
            // both the RecordsFound line and the number of batches fetched below.
            totalRecordCount=reportFilter.RecordCount;
            reportFilter.StartIndex = 0; //Go from first record
            // This MaxRecords value is replaced by CSVRecordsPerBatch before any query runs.
            reportFilter.MaxRecords = totalRecordCount;

            StringWriter swOutputText = new StringWriter();

            string strReportCSVName = "PatchManagement.csv";
            string attachment = "attachment; filename=" + strReportCSVName;
            // Clearing any buffered output and headers first means the attachment holds only the
            // text written below.
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            // Every field is wrapped in double quotes, separated by tabs, with embedded quotes
            // doubled, so a value may contain tabs or quotes without breaking columns.
            swOutputText.WriteLine("\uFEFF" + String.Format("\"{0}\"", Common.PatchManagementReport)); //Adding Byte Order Mark

            string productName = Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            // LoggedInUser must not be null, because Replace is called on it directly.
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            // GroupId 0 stands for all groups, so the label is fixed rather than taken from
            // GroupName.
            if (reportFilter.GroupId == 0)
                groupName = Common.All;
            else
                groupName = reportFilter.GroupName;
            // An empty or null computer name means no endpoint filter, so the label becomes All.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                endpointName = Common.All;
            else
                endpointName = reportFilter.ComputerName;
            // The null-coalescing guard covers a non-zero GroupId posted without a GroupName.
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, endpointName.Replace("\"", "\"\"")));
            // Only -1 and MISSING are matched exactly; any other status is labelled Installed,
            // matching the choices offered in PatchMgmt.
            if (-1 == reportFilter.PatchStatus)
                patchStatus = Common.All;
            else if (reportFilter.PatchStatus == (int)Constants.PATCH_STATUS.MISSING)
                patchStatus = Common.Missing;
            else
                patchStatus = Common.Installed;
            // A SeverityId of 4, or any unknown value, falls through every check to Unspecified.
            if (-1 == reportFilter.SeverityId)
                severity = Common.All;
            else if (reportFilter.SeverityId == (int)Constants.SEVERITY.LOW)
                severity = Common.Low; 
            else if ((int)Constants.SEVERITY.MODERATE == reportFilter.SeverityId)
                severity = Common.Moderate; 
            else if ((int)Constants.SEVERITY.IMPORTANT == reportFilter.SeverityId)
                severity = Common.Important; 
            else if ((int)Constants.SEVERITY.CRITICAL == reportFilter.SeverityId)
                severity = Common.Critical;
            else
                severity = Common.Unspecified;
            if (reportFilter.ReportType == 0)
                reportType = Common.All;
            else if (1 == reportFilter.ReportType)
                reportType = Common.ClientWise;
            else
                reportType = Common.PatchWise;
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.PatchStatus, patchStatus.Replace("\"", "\"\"")));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Severity, severity.Replace("\"", "\"\"")));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportType, reportType.Replace("\"", "\"\"")));
            // RecordsFound echoes the posted count, even if the database now returns a different
            // number of rows.
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, totalRecordCount));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            // Column headings for the six fields written per endpoint in the loop below.
            swOutputText.WriteLine("\"" + Common.EndpointName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.MissingPatches + "\"\t\"" + Common.PatchDownloaded + "\"\t\"" + Common.InstalledPatches + "\"\t\"" + Common.InstallationFailed + "\"");
            // The header block is sent and flushed before any data query, so the download begins
            // even when the batches take a while.
            Response.Write(swOutputText.ToString());
            Response.Flush();

            List<PMClintWiseTable> pmCWTAll;

            reportFilter.StartIndex = 0;
            // The number of batches is the count divided by the batch size, rounded up: 2500
            // records with a batch of 1000 gives 3 passes, at StartIndex 0, 1000 and 2000. A count
            // of 0 runs no pass, so only the header block is sent.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(totalRecordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                pmCWTAll = ReportsDbHelper.GetPMClientWiseTable(reportFilter); 

                foreach (PMClintWiseTable pcwt in pmCWTAll)
                {
                    // The writer's buffer still holds all text written so far. Emptying it before
                    // each row makes ToString return only the new line, so earlier output is not
                    // sent again.
                    StringBuilder sb = swOutputText.GetStringBuilder();
                    sb.Remove(0, sb.Length); //Clear Buffer
                    // ComputerName and DomainName are escaped with Replace, so both must be
                    // non-null for every row.
                    swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"", pcwt.Client.ComputerName.Replace("\"", "\"\""), pcwt.Client.DomainName.Replace("\"", "\"\""), pcwt.MissingPatchesCount, pcwt.DownloadedPatchCount, pcwt.InstalledPatchesCount, pcwt.InstallationFailedCount));
                    Response.Write(swOutputText.ToString());
                    Response.Flush();
                }
                // Advances by the batch size, so the next call fetches the rows right after the
                // ones just written.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Ends the response after the last batch, so nothing else is appended to the file.
            Response.End();
        }

        /// <summary>
        /// Same paging pattern as PMClientWiseTable, but the count and rows come from the
        /// patch-wise queries.
        /// </summary>
        [HttpPost]
        public ActionResult PMPatchWiseTable(ReportsFilter reportFilter)
        {
            try
            {
                Int32 recCount = 0;
                if (reportFilter.GetCount)
                {
                    recCount = ReportsDbHelper.GetPMPatchWiseCount(reportFilter);
                }
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recCount;
                return View(ReportsDbHelper.GetPMPatchWiseTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Streams the patch-wise report using the same header block, escaping, batching and buffer
        /// reuse as the client-wise export. Only the column headings and the row source differ.
        /// </summary>
        public void PMPatchWiseTableExportCSV(ReportsFilter reportFilter)
        {
            Int32 totalRecordCount = 0;
            string groupName = "";
            string endpointName = "";
            string patchStatus = "";
            string severity = "";
            string reportType = "";
            totalRecordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0; //Go from first record
            reportFilter.MaxRecords = totalRecordCount;
            StringWriter swOutputText = new StringWriter();

            // Uses the same download name as the client-wise export, so both reports save as
            // PatchManagement.csv.
            string strReportCSVName = "PatchManagement.csv";
            string attachment = "attachment; filename=" + strReportCSVName;
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            swOutputText.WriteLine("\uFEFF" + String.Format("\"{0}\"", Common.PatchManagementReport)); //Adding Byte Order Mark

            string productName = Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            if (reportFilter.GroupId == 0)
                groupName = Common.All;
            else
                groupName = reportFilter.GroupName;
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                endpointName = Common.All;
            else
                endpointName = reportFilter.ComputerName;
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, endpointName.Replace("\"", "\"\"")));
            if (-1 == reportFilter.PatchStatus)
                patchStatus = Common.All;
            else if (reportFilter.PatchStatus == (int)Constants.PATCH_STATUS.MISSING)
                patchStatus = Common.Missing;
            else
                patchStatus = Common.Installed;
            if (-1 == reportFilter.SeverityId)
                severity = Common.All;
            else if (reportFilter.SeverityId == (int)Constants.SEVERITY.LOW)
                severity = Common.Low;
            else if ((int)Constants.SEVERITY.MODERATE == reportFilter.SeverityId)
                severity = Common.Moderate;
            else if ((int)Constants.SEVERITY.IMPORTANT == reportFilter.SeverityId)
                severity = Common.Important;
            else if ((int)Constants.SEVERITY.CRITICAL == reportFilter.SeverityId)
                severity = Common.Critical;
            else
                severity = Common.Unspecified;
            if (reportFilter.ReportType == 0)
                reportType = Common.All;
            else if (1 == reportFilter.ReportType)
                reportType = Common.ClientWise;
            else
                reportType = Common.PatchWise;
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.PatchStatus, patchStatus.Replace("\"", "\"\"")));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Severity, severity.Replace("\"", "\"\"")));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportType, reportType.Replace("\"", "\"\"")));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, totalRecordCount));
            swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            // Four columns; the two counts in each row are written as numbers and not escaped.
            swOutputText.WriteLine("\"" + Common.PatchTitle + "\"\t\"" + Common.Severity + "\"\t\"" + Common.ScannedOnEndpoints + "\"\t\"" + Common.InstalledOnEndpoints + "\"");
            Response.Write(swOutputText.ToString());
            Response.Flush();

            List<PMPatchWiseTable> pmPWTAll;
            reportFilter.StartIndex = 0;
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(totalRecordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                pmPWTAll = ReportsDbHelper.GetPMPatchWiseTable(reportFilter);
            
                foreach (PMPatchWiseTable pmwt in pmPWTAll)
                {
                    StringBuilder sb = swOutputText.GetStringBuilder();
                    sb.Remove(0, sb.Length); //Clear Buffer
                    // Patch.Severity is a string here and is escaped like the title, so both must
                    // be non-null for every patch row.
                    swOutputText.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"", pmwt.Patch.PatchTitle.Replace("\"", "\"\""), pmwt.Patch.Severity.Replace("\"", "\"\""), pmwt.PatchesMissingOnEndpoints, pmwt.PatchesInstalledOnEndpoints));
                    Response.Write(swOutputText.ToString());
                    Response.Flush();
                }
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            Response.End();
        }
        
        /// <summary>
        /// Only passes the query values to the popup view through ViewBag, with no database call;
        /// the rows are loaded afterwards by PMPatchListPopupTable.
        /// </summary>
        [HttpGet]
        public ActionResult PMPatchListPopup(int patchStatus, int clientId, string endpointName, int recordCount)
        {
            try
            {
                ViewBag.clientId = clientId;
                ViewBag.endpointName = endpointName;
                ViewBag.TotalRecordCount = recordCount;
                ViewBag.PatchStatus = patchStatus;
                return View();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        
        /// <summary>
        /// Unlike the two table actions, this one never counts. It reuses the RecordCount posted by
        /// the popup, which came from the recordCount passed to PMPatchListPopup.
        /// </summary>
        [HttpPost]
        public ActionResult PMPatchListPopupTable(ReportsFilter reportFilter)
        {
            try
            {
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = reportFilter.RecordCount;
                // PatchStatus is passed on so the view can tell whether it is listing missing or
                // installed patches.
                ViewBag.PatchStatus = reportFilter.PatchStatus;
                return View(ReportsDbHelper.GetPMPatchListPopupTable(reportFilter));
            }
            catch (Exception ex)
            {
                // Query failures are logged and returned as an error status, just as the other
                // table actions do.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
    }
}
