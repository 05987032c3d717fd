/*
 * Serves the asset-management report pages of ReportsController and streams three reports as
 * tab-separated CSV downloads. The table and chart actions take a posted ReportsFilter, optionally
 * fetch a total count, set paging from the page number and pass the ReportsDbHelper rows to a
 * view. Any exception in those actions is logged and turned into an error response. Each export
 * action writes a quoted, tab-delimited preamble describing the filter, then reads ReportsDbHelper
 * in batches of CSVRecordsPerBatch, writing and flushing one row at a time before ending the
 * response. The exports change the passed filter's StartIndex and MaxRecords as they go, and they
 * take the row total from the caller's RecordCount instead of querying it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Text;
using System.Web;
using System.Web.Mvc;
using epswebapp.DBHelpers;
using epswebapp.Filters;
using epswebapp.Models;
using epswebapp.Resources;
using epswebapp.Util;
using epswebapp.ViewModels.Reports;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        /// <summary>
        /// Streams the Ddos records matching the filter as a downloadable file. It relies on
        /// reportFilter.RecordCount already holding the total, which sets both the "records found"
        /// line and the number of batches. LoggedInUser has Replace called on it, so a null value
        /// throws before any row is written.
        /// </summary>
        public void DdosTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string group = "";
            string computerName = "";
            string productName = "";
            StringBuilder rowStringBuilder = null;

            // Get the records count and set the filter attributes accordingly
            recordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;

            // Set the filter attributes
            reportFilter.MaxRecords = recordCount;

            // Generate CSV
            StringWriter csvRowStringWriter = new StringWriter();
            // The response is reset before the download headers are added, so output already
            // buffered for this request is not sent ahead of the file.
            string attachment = "attachment; filename=" + "DDOSAttack" + ".csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // Write headers
            csvRowStringWriter.WriteLine("\ufeff" + String.Format("\"{0}\"", Common.IDSIPSDDOSAttackReport));
            // Every preamble line is two quoted cells separated by a tab. Embedded double quotes
            // in user-supplied values are doubled, the usual escape inside a quoted field.
            productName = Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.IDSIPSDDOSAttack));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            // A GroupId of 0 means no group filter, so the report shows the localized "All" text
            // instead of a group name.
            if (reportFilter.GroupId == 0)
            {
                group = Common.All;
            }
            else
            {
                group = reportFilter.GroupName;
            }
            // Both an empty and a null computer name count as "no filter" and print "All". Any
            // other value is printed as given.
            if ((reportFilter.ComputerName == "") || (reportFilter.ComputerName == null))
            {
                computerName = Common.All;
            }
            else
            {
                computerName = reportFilter.ComputerName;
            }
            // GroupName can still be null when GroupId is non-zero. The ?? guard keeps Replace
            // from throwing in that case.
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (group ?? "").Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, computerName.Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            csvRowStringWriter.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.AttackerIP + "\"\t\"" + Common.AttackerMacAddress + "\"\t\"" + Common.ActionTaken + "\"");
            // The preamble, which ends with the column-title row, is sent and flushed before any
            // database query, so the client starts receiving the file at once.
            Response.Write(csvRowStringWriter.ToString());
            Response.Flush();

            // Rows are paged from index 0 in batches of CSVRecordsPerBatch. The loop runs
            // ceil(RecordCount / batch) times. For example, 2500 records with a batch of 1000 run
            // three passes at StartIndex 0, 1000 and 2000. A RecordCount of 0 runs none, so the
            // file holds only the preamble.
            reportFilter.StartIndex = 0;

            // Query records in batches and then write in CSV
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<IdsIps> idsIps = ReportsDbHelper.GetDdosReportsTable(reportFilter);
                foreach (IdsIps idsIp in idsIps)
                {
                    // The writer's buffer still holds the preamble, or the previous row. Clearing
                    // it first means each Write sends only the row just formatted, not everything
                    // written so far.
                    rowStringBuilder = csvRowStringWriter.GetStringBuilder();
                    rowStringBuilder.Remove(0, rowStringBuilder.Length);
                    // Each value is quoted and has its double quotes doubled, matching the six
                    // column titles written in the preamble.
                    csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"",
                        idsIp.GetLocalizedIncidentDate(), idsIp.Client.ComputerName.Replace("\"", "\"\""), idsIp.Client.DomainName.Replace("\"", "\"\""), idsIp.AttackerIP.Replace("\"", "\"\""), idsIp.AttackerMacAddress.Replace("\"", "\"\""), idsIp.ActionTaken.Replace("\"", "\"\"")));
                    Response.Write(csvRowStringWriter.ToString());
                    // Flushing each row keeps server memory bounded by one row rather than the
                    // whole export.
                    Response.Flush();
                }
                // A batch shorter than a full page means the data ran out, for example when rows
                // were deleted after the count was taken. Stopping here avoids further empty
                // queries.
                if (idsIps == null || idsIps.Count < CSVRecordsPerBatch)
                {
                    break;
                }
                // MaxRecords equals the batch size here, so StartIndex advances by exactly one
                // batch per pass.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Ends the response so that nothing else in the pipeline appends output after the file
            // content.
            Response.End();
        }

        public ActionResult AssetMgmt()
        {
            return View();
        }

        /// <summary>
        /// Returns one page of hardware-change rows for the table view. The total count is queried
        /// only when GetCount is set; otherwise the view receives 0. The count is taken before
        /// StartIndex and MaxRecords are replaced with this page's window.
        /// </summary>
        [HttpPost]
        public ActionResult HardwareChangesTable(ReportsFilter reportFilter)
        {
            try
            {
                int recordCount = 0;
                if (reportFilter.GetCount)
                {
                    recordCount = ReportsDbHelper.GetAssetMgmtReportsCount(reportFilter);
                }
                // MyFormat.GetStartIndex turns the requested page number and the page size
                // RecordsPerPage into the row offset used by the table query.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recordCount;

                return View(ReportsDbHelper.GetAssetMgmtReportsTable(reportFilter));
            }
            catch (Exception e)
            {
                // Errors are logged and converted by MyFormat into an error status response
                // instead of an exception page.
                Log.Error(e);
                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }

        /// <summary>
        /// Streams hardware-change rows as a five-column file named AssetManagement.csv. It follows
        /// the same reset, preamble, batch and flush sequence as the Ddos export, and it adds a
        /// user-name filter line and a category line to the preamble.
        /// </summary>
        public void HardwareChangesTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string group = "";
            string computerName = "";
            string userName = "";
            string productName = "";
            StringBuilder rowStringBuilder = null;

            // Get the records count and set the filter attributes accordingly
            recordCount = reportFilter.RecordCount;
            // The export always starts from the first record, whatever StartIndex the posted
            // filter carried.
            reportFilter.StartIndex = 0;

            // Set the filter attributes
            reportFilter.MaxRecords = recordCount;

            StringWriter csvRowStringWriter = new StringWriter();
            // This file name is shared with the software-change export, so both downloads arrive
            // under the same name.
            string attachment = "attachment; filename=" + "AssetManagement" + ".csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // Write headers
            csvRowStringWriter.WriteLine("\ufeff" + String.Format("\"{0}\"", Common.AssetManagementReport));
            productName = Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.AssetManagement));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            if (reportFilter.GroupId == 0)
            {
                group = Common.All;
            }
            else
            {
                group = reportFilter.GroupName;
            }
            if ((reportFilter.ComputerName == "") || (reportFilter.ComputerName == null))
            {
                computerName = Common.All;
            }
            else
            {
                computerName = reportFilter.ComputerName;
            }
            // An empty or null user name counts as no filter and prints "All", as with the
            // computer name.
            if ((reportFilter.UserName == "") || (reportFilter.UserName == null))
            {
                userName = Common.All;
            }
            else
            {
                userName = reportFilter.UserName;
            }
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (group ?? "").Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, computerName.Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.UserName, userName.Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            // A fixed category line labels the export as hardware changes. It is written between
            // two blank two-cell lines that set it apart from the filter summary and the column
            // titles.
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Category, Common.HardwareChanges));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            csvRowStringWriter.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.UserName + "\"\t\"" + Common.DeviceName + "\"\t\"" + Common.Details + "\"");
            Response.Write(csvRowStringWriter.ToString());
            Response.Flush();

            // Batching works as in the Ddos export. Passes are sized from RecordCount and advance
            // StartIndex by CSVRecordsPerBatch, and the loop exits early on a short batch.
            reportFilter.StartIndex = 0;

            // Query records in batches and then write in CSV
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<AssetMgmt> assetMgmts = ReportsDbHelper.GetAssetMgmtReportsTable(reportFilter);
                foreach (AssetMgmt assetMgmt in assetMgmts)
                {
                    // Clearing the shared builder before each row keeps the preamble and earlier
                    // rows from being sent again.
                    rowStringBuilder = csvRowStringWriter.GetStringBuilder();
                    rowStringBuilder.Remove(0, rowStringBuilder.Length);
                    // The five quoted values are written under the column titles Date and Time,
                    // Endpoint Name, User Name, Device Name and Details.
                    csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"",
                        assetMgmt.GetLocalizedIncidentDate(), assetMgmt.Client.ComputerName.Replace("\"", "\"\""), assetMgmt.UserName.Replace("\"", "\"\""), assetMgmt.DeviceName.Replace("\"", "\"\""), assetMgmt.Details.Replace("\"", "\"\"")));
                    Response.Write(csvRowStringWriter.ToString());
                    Response.Flush();
                }
                // A short or missing batch ends paging before the computed number of passes is
                // reached.
                if (assetMgmts == null || assetMgmts.Count < CSVRecordsPerBatch)
                {
                    break;
                }
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Ends the response after the last batch so nothing follows the file content.
            Response.End();
        }

        /// <summary>
        /// Returns one page of software-change rows. It calls the same count and table helpers,
        /// with the same paging setup, as the hardware table, so any difference in rows comes only
        /// from the filter values posted by the page.
        /// </summary>
        [HttpPost]
        public ActionResult SoftwareChangesTable(ReportsFilter reportFilter)
        {
            try
            {
                int recordCount = 0;
                if (reportFilter.GetCount)
                {
                    recordCount = ReportsDbHelper.GetAssetMgmtReportsCount(reportFilter);
                }
                // The paging window is set after the optional count query, so the count covers the
                // whole filtered set rather than one page.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recordCount;

                return View(ReportsDbHelper.GetAssetMgmtReportsTable(reportFilter));
            }
            catch (Exception e)
            {
                Log.Error(e);
                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }

        /// <summary>
        /// Streams software-change rows as a tab-separated file. It runs the same sequence as the
        /// hardware export, and its fixed category line names software changes.
        /// </summary>
        public void SoftwareChangesTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string group = "";
            string computerName = "";
            string userName = "";
            string productName = "";
            StringBuilder rowStringBuilder = null;

            // Get the records count and set the filter attributes accordingly
            recordCount = reportFilter.RecordCount;
            // Starting from index 0 ensures the whole result set is exported regardless of the
            // page the caller was viewing.
            reportFilter.StartIndex = 0;

            // Set the filter attributes
            reportFilter.MaxRecords = recordCount;

            StringWriter csvRowStringWriter = new StringWriter();
            string attachment = "attachment; filename=" + "AssetManagement" + ".csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // Write headers
            csvRowStringWriter.WriteLine("\ufeff" + String.Format("\"{0}\"", Common.AssetManagementReport));
            productName = Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.AssetManagement));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            if (reportFilter.GroupId == 0)
            {
                group = Common.All;
            }
            else
            {
                group = reportFilter.GroupName;
            }
            if ((reportFilter.ComputerName == "") || (reportFilter.ComputerName == null))
            {
                computerName = Common.All;
            }
            else
            {
                computerName = reportFilter.ComputerName;
            }
            // A missing user name prints as "All" in the preamble.
            if ((reportFilter.UserName == "") || (reportFilter.UserName == null))
            {
                userName = Common.All;
            }
            else
            {
                userName = reportFilter.UserName;
            }
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (group ?? "").Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, computerName.Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.UserName, userName.Replace("\"", "\"\"")));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            // This category line is the only preamble line that differs from the hardware export,
            // apart from the column-title row below it.
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Category, Common.SoftwareChanges));
            csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            csvRowStringWriter.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.UserName + "\"\t\"" + Common.SoftwareNames + "\"\t\"" + Common.Activity + "\"");
            Response.Write(csvRowStringWriter.ToString());
            Response.Flush();

            // The batch count comes from RecordCount, and each pass requests CSVRecordsPerBatch
            // rows starting at the current StartIndex.
            reportFilter.StartIndex = 0;

            // Query records in batches and then write in CSV
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<AssetMgmt> assetMgmts = ReportsDbHelper.GetAssetMgmtReportsTable(reportFilter);
                foreach (AssetMgmt assetMgmt in assetMgmts)
                {
                    // Reset the shared buffer so each Write sends one row only.
                    rowStringBuilder = csvRowStringWriter.GetStringBuilder();
                    rowStringBuilder.Remove(0, rowStringBuilder.Length);
                    // The row values are taken from the same AssetMgmt members as the hardware
                    // export and placed under this export's five column titles.
                    csvRowStringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"",
                        assetMgmt.GetLocalizedIncidentDate(), assetMgmt.Client.ComputerName.Replace("\"", "\"\""), assetMgmt.UserName.Replace("\"", "\"\""), assetMgmt.DeviceName.Replace("\"", "\"\""), assetMgmt.Details.Replace("\"", "\"\"")));
                    Response.Write(csvRowStringWriter.ToString());
                    Response.Flush();
                }
                // A batch smaller than the batch size signals the end of the data.
                if (assetMgmts == null || assetMgmts.Count < CSVRecordsPerBatch)
                {
                    break;
                }
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Ends the response once all batches are sent.
            Response.End();
        }

        /// <summary>
        /// Builds the asset-management chart view. CategoryId is passed to the view unchanged, and
        /// the optional count is exposed as TotalRecordCount. Unlike the table actions, no paging
        /// window is set here, so the chart query receives the StartIndex and MaxRecords values
        /// that came with the posted filter.
        /// </summary>
        [HttpPost]
        public ActionResult AssetMgmtChart(ReportsFilter reportFilter)
        {
            try
            {
                int recordCount = 0;
                ViewBag.categoryId = reportFilter.CategoryId;
                if (reportFilter.GetCount)
                {
                    recordCount = ReportsDbHelper.GetAssetMgmtReportsCount(reportFilter);
                }
                ViewBag.TotalRecordCount = recordCount;
                // A CategoryId of 2 labels the chart as hardware changes. Any other value,
                // including 0, is labelled as software changes.
                if (reportFilter.CategoryId == 2)
                {
                    ViewBag.category = Common.HardwareChange;
                }
                else
                {
                    ViewBag.category = Common.SoftwareChange;
                }
                return View(ReportsDbHelper.GetAssetMgmtReportsChart(reportFilter));
            }
            catch (Exception e)
            {
                // Errors are logged and returned through the same error-status path as the table
                // actions.
                Log.Error(e);
                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }
    }
}
