using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Text;
using epswebapp.DBHelpers;
using epswebapp.Util;
using epswebapp.Models;
using epswebapp.Filters;
using epswebapp.ViewModels.Reports;
using epswebapp.Enums;
using System.Web.Mvc;
using epswebapp.Resources;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        /// <summary>
        /// Page size for the on-screen tables. GetStartIndex uses it to turn a page number into a
        /// row offset.
        /// </summary>
        private const int RecordsPerPage = 20;
        /// <summary>
        /// Maximum rows fetched per query during an export, which bounds the size of each result
        /// list held in memory.
        /// </summary>
        private const int CSVRecordsPerBatch = 100000;

        public ActionResult VulnScan()
        {
            try
            {
                ReportsFilter vulnerabilityScanReportsFilter = new ReportsFilter();
                // The default range covers seven days including today: now minus 6 days through
                // now.
                vulnerabilityScanReportsFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6));
                vulnerabilityScanReportsFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now);
                vulnerabilityScanReportsFilter.GroupList = ReportsDbHelper.GetGroupList();
                List<KeyValuePair<string, int>> list_ReportTypeList = new List<KeyValuePair<string, int>>();
                // The numeric values are the e_ReportType ids that the form posts back.
                list_ReportTypeList.Add(new KeyValuePair<string, int>(Resources.Common.Chart, (int)e_ReportType.CHART));
                list_ReportTypeList.Add(new KeyValuePair<string, int>(Resources.Common.Tabular, (int)e_ReportType.TABULAR));
                vulnerabilityScanReportsFilter.ReportTypeList = list_ReportTypeList;
                List<KeyValuePair<string, int>> listCategory = new List<KeyValuePair<string, int>>();
                // Category ids 0–3. VulnChart matches 1 and 2 against e_ReportCategory and sends
                // everything else to the top chart.
                listCategory.Add(new KeyValuePair<string, int>(Resources.Common.AllVulnerability, 0));
                listCategory.Add(new KeyValuePair<string, int>(Resources.Common.Severity, 1));
                listCategory.Add(new KeyValuePair<string, int>(Resources.Common.Vendor, 2));
                listCategory.Add(new KeyValuePair<string, int>(Resources.Common.TopVulnerability, 3));
                vulnerabilityScanReportsFilter.CategoryList = listCategory;

                List<KeyValuePair<string, int>> listSeverity = new List<KeyValuePair<string, int>>();
                // The severity ids order High as 3 and Low as 1, with 0 meaning all.
                listSeverity.Add(new KeyValuePair<string, int>(Resources.Common.All, 0));
                listSeverity.Add(new KeyValuePair<string, int>(Resources.Common.High, 3));
                listSeverity.Add(new KeyValuePair<string, int>(Resources.Common.Medium, 2));
                listSeverity.Add(new KeyValuePair<string, int>(Resources.Common.Low, 1));
                vulnerabilityScanReportsFilter.SeverityList = listSeverity;

                List<KeyValuePair<string, int>> listVendor = new List<KeyValuePair<string, int>>();
                listVendor.Add(new KeyValuePair<string, int>("All", 0));
                listVendor.Add(new KeyValuePair<string, int>("Google", 1));
                listVendor.Add(new KeyValuePair<string, int>("Microsoft", 2));
                vulnerabilityScanReportsFilter.VendorList = listVendor;

                // The vendor list shown is the one returned by ReportsDbHelper, replacing the list
                // assigned just above.
                vulnerabilityScanReportsFilter.VendorList = ReportsDbHelper.GetVendorList();

                return View(vulnerabilityScanReportsFilter);
            }
            catch (Exception ex)
            {
                //If error write error log and return error
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        [HttpPost]
        public ActionResult VulnTable(ReportsFilter reportFilter)
        {
            try
            {
                int toatlRecordCount = 0;

                // The total is counted only when the page asks for it. Otherwise 0 is put in
                // ViewBag, and the page is expected to keep its earlier total.
                if (reportFilter.GetCount)
                {
                    toatlRecordCount = ReportsDbHelper.GetVulnScanCount(reportFilter);
                }

                // The start index is derived from the page number and the fixed page size of 20
                // rows.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = toatlRecordCount;

                return View(ReportsDbHelper.GetVulnScanTable(reportFilter));
            }
            catch (Exception ex)
            {
                //If error write error log and return error
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        public void VulnTableExportCSV(ReportsFilter reportFilter)
        {
            int toatlRecordCount = 0;
            string severity = "";
            string computername = "";
            string username = "";
            string productType = "";

            //Set recordcount
            toatlRecordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            // This MaxRecords is replaced by the batch size inside the loop before any rows are
            // fetched.
            reportFilter.MaxRecords = toatlRecordCount;

            //Create String Writer with some initial content
            StringWriter sw = new StringWriter();

            string FileName = "attachment; filename=VulnerabilityScan.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", FileName);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            // The file is sent as UTF-16 (Encoding.Unicode) with a leading byte order mark, which
            // lets spreadsheet programs detect the encoding. Fields are tab-separated despite the
            // .csv name, and each one is wrapped in double quotes.
            sw.WriteLine("\uFEFF" + String.Format("\"{0}\"", Common.VulnerabilityScanReport));

            productType = Common.EndpointSecurity;
            productType = productType + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productType));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now)));
            // Embedded double quotes are doubled so that a quoted field stays one cell. Every
            // user-supplied or database text written below follows the same rule.
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.VulnerabilityScan));

            // The date range is printed as the posted start and end strings joined by a hyphen.
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            // GroupId 0 means all groups. The variable named severity holds the group label
            // printed in the Group line.
            if (reportFilter.GroupId == 0)
            {
                severity = Common.All;
            }
            else
            {
                severity = reportFilter.GroupName;
            }

            // A null or empty endpoint or user filter is reported as All.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                computername = Common.All;
            }
            else
            {
                computername = reportFilter.ComputerName;
            }

            if (reportFilter.UserName == "" || reportFilter.UserName == null)
            {
                username = Common.All;
            }
            else
            {
                username = reportFilter.UserName;
            }

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (severity ?? "").Replace("\"", "\"\"")));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, computername.Replace("\"", "\"\"")));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.UserName, username.Replace("\"", "\"\"")));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, toatlRecordCount));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            sw.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.UserName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.VulnerabilityID +
                                                      "\"\t\"" + Common.VulnerabilityTitle + "\"\t\"" + Common.Severity + "\"\t\"" + Common.Vendor + "\"");
            
            // Header lines are flushed first so the download starts before the row queries run.
            Response.Write(sw);
            Response.Flush();

            reportFilter.StartIndex = 0;
            // Batch count is the ceiling of RecordCount / 100000. For example, 250000 records give
            // 3 batches of up to 100000 rows each. With RecordCount 0 no batch runs, and the file
            // holds only the header block. The total comes from the posted filter; it is not
            // counted again here.
            for (int itr = 0; itr < Math.Ceiling(Convert.ToDouble(toatlRecordCount) / CSVRecordsPerBatch); itr++)
            {
                // Each batch asks for at most CSVRecordsPerBatch rows starting at StartIndex.
                reportFilter.MaxRecords = CSVRecordsPerBatch;

                List<Vulnerability> vulnerabilityScanList = ReportsDbHelper.GetVulnScanTable(reportFilter);
                foreach (Vulnerability nextVulnerabilityScan in vulnerabilityScanList)
                {
                    // Empty the shared builder before each row, so that Response.Write(sw) sends
                    // only this row. Without it every write would resend all earlier rows.
                    StringBuilder sb = sw.GetStringBuilder();
                    sb.Remove(0, sb.Length);

                    //Write content row by row
                    sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7}\"", nextVulnerabilityScan.GetLocalizedIncidentDate(),
                                  nextVulnerabilityScan.Client.ComputerName.Replace("\"", "\"\""), nextVulnerabilityScan.UserName.Replace("\"", "\"\""), nextVulnerabilityScan.Client.DomainName.Replace("\"", "\"\""),
                                  nextVulnerabilityScan.CveId.Replace("\"", "\"\""), nextVulnerabilityScan.VulnerabilityTitle.Replace("\"", "\"\""), nextVulnerabilityScan.Severity.Replace("\"", "\"\""), nextVulnerabilityScan.Vendor.Replace("\"", "\"\"")));

                    Response.Write(sw);
                    Response.Flush();
                }

                // Advance the offset by one batch so that the next query continues where this one
                // stopped, e.g. 0, 100000, 200000.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }

            // Response.End stops the request once all batches are written, so no view is rendered
            // after the streamed file. This method has no try/catch. Because output has already
            // been flushed, a failure part way through cannot change the status of the response.
            Response.End();
        }

        [HttpPost]
        public ActionResult VulnTopTable(ReportsFilter reportFilter)
        {
            try
            {
                int toatlRecordCount = 0;

                if (reportFilter.GetCount)
                {
                    // The top table's total also comes from GetVulnScanCount, under the same
                    // GetCount rule as VulnTable.
                    toatlRecordCount = ReportsDbHelper.GetVulnScanCount(reportFilter);
                }

                // Paging uses the same 20-row page size as VulnTable.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = toatlRecordCount;

                return View(ReportsDbHelper.GetTopVulnScanTable(reportFilter));
            }
            catch (Exception ex)
            {
                //If error write error log and return error
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        public void VulnTopTableExportCSV(ReportsFilter reportFilter)
        {
            int toatlRecordCount = 0;
            string severity = "";
            string computername = "";
            string username = "";
            string productType = "";

            //Set recordcount
            toatlRecordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = toatlRecordCount;

            //Create String Writer with some initial content
            StringWriter sw = new StringWriter();

            string FileName = "attachment; filename=VulnerabilityScan.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", FileName);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            sw.WriteLine("\uFEFF" + String.Format("\"{0}\"", Common.VulnerabilityScanReport));

            productType = Common.EndpointSecurity;
            productType = productType + " - " + MyFormat.GetProductType(reportFilter.ProductType); 
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productType));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now)));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.VulnerabilityScan));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            if (reportFilter.GroupId == 0)
            {
                severity = Common.All;
            }
            else
            {
                severity = reportFilter.GroupName;
            }

            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                computername = Common.All;
            }
            else
            {
                computername = reportFilter.ComputerName;
            }

            if (reportFilter.UserName == "" || reportFilter.UserName == null)
            {
                username = Common.All;
            }
            else
            {
                username = reportFilter.UserName;
            }

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (severity ?? "").Replace("\"", "\"\"")));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, computername.Replace("\"", "\"\"")));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.UserName, username.Replace("\"", "\"\"")));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, toatlRecordCount));

            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            // The top table export has one row per vulnerability, with the number of affected
            // clients in the last column.
            sw.WriteLine("\"" + Common.VulnerabilityID + "\"\t\"" + Common.VulnerabilityTitle + "\"\t\"" + Common.Severity + "\"\t\"" + Common.Vendor + "\"\t\"" + Common.Count + "\"");

            Response.Write(sw);
            Response.Flush();

            reportFilter.StartIndex = 0;
            // Same batching as the vulnerability list: ceiling of RecordCount / 100000 queries,
            // each moving StartIndex forward by one batch.
            for (int itr = 0; itr < Math.Ceiling(Convert.ToDouble(toatlRecordCount) / CSVRecordsPerBatch); itr++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;

                List<Vulnerability> vulnerabilityScanList = ReportsDbHelper.GetTopVulnScanTable(reportFilter);
                foreach (Vulnerability nextVulnerabilityScan in vulnerabilityScanList)
                {
                    // Clear the builder so only the current row is written to the response.
                    StringBuilder sb = sw.GetStringBuilder();
                    sb.Remove(0, sb.Length);

                    //Write content row by row
                    sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"", nextVulnerabilityScan.CveId.Replace("\"", "\"\""),
                                  nextVulnerabilityScan.VulnerabilityTitle.Replace("\"", "\"\""), nextVulnerabilityScan.Severity.Replace("\"", "\"\""), nextVulnerabilityScan.Vendor.Replace("\"", "\"\""),
                                  nextVulnerabilityScan.ClientCount));

                    Response.Write(sw);
                    Response.Flush();
                }

                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }

            // End the response after the last batch so nothing else is appended to the file.
            Response.End();
        }

        [HttpPost]
        public JsonResult VulnChart(ReportsFilter reportsFilter)
        {
            try
            {
                // Category ids other than SEVERITY and VENDOR fall through to the
                // top-vulnerability chart. That includes 0 (all vulnerabilities).
                if (((int)e_ReportCategory.SEVERITY) == reportsFilter.CategoryId)
                {
                    return Json(ReportsDbHelper.GetVulnSeverityChart(reportsFilter));
                }
                else if (((int)e_ReportCategory.VENDOR) == reportsFilter.CategoryId)
                {
                    return Json(ReportsDbHelper.GetVulnVendorChart(reportsFilter));
                }
                else
                {
                    return Json(ReportsDbHelper.GetVulnTopChart(reportsFilter));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // Set the error status on the response first. The JSON body then carries only the
                // numeric status code 500.
                MyFormat.SetErrorResponseStatus(ex, Response);
                // AllowGet lets this error result serialize even though the action is POST-only.
                return Json((int)HttpStatusCode.InternalServerError, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpGet]
        public ActionResult VulnDetails(int rowId, int clientId, int userId, int count, string linkName)
        {
            try
            {
                // The ids and the count are passed through to the view for later paging and export
                // requests. The count is taken from the request as given, not recomputed.
                ViewBag.RowId = rowId;
                ViewBag.ClientId = clientId;
                ViewBag.UserId = userId;
                ViewBag.LinkName = linkName;
                ViewBag.TotalRecordCount = count;

                // The details model holds a single vulnerability for the given row, client and
                // user.
                return View(ReportsDbHelper.GetVulnDetails(rowId, clientId, userId));
            }
            catch (Exception ex)
            {
                //If error write error log and return error
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        public void VulnDetailsClientExportCSV(ReportsFilter reportsFilter)
        {
            int toatlRecordCount = 0;
            string productType = "";

            //Set recordcount
            toatlRecordCount = reportsFilter.RecordCount;

            //Create String Writer with some initial content
            StringWriter sw = new StringWriter();
            string FileName = "attachment; filename=VulnerabilityScan.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", FileName);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            //First Part
            sw.WriteLine("\uFEFF" + String.Format("\"{0}\"", Common.VulnerabilityScanReport));
            productType = Common.EndpointSecurity;
            // ProductType 1 is labelled Business; every other value is labelled Total.
            if (reportsFilter.ProductType == 1)
            {
                productType = productType + " - " + Common.Business;
            }
            else
            {
                productType = productType + " - " + Common.Total; 
            }
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productType));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now)));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportsFilter.LoggedInUser.Replace("\"", "\"\"")));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            //Second Part
            sw.WriteLine(String.Format("\"{0}\"", Common.TopVulnerabilitiesVulnerableHost));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            Response.Write(sw);
            Response.Flush();

            // The vulnerability header fields come from the same lookup the details page uses,
            // keyed by row, client and user ids.
            Vulnerability eachVulnerabilty = ReportsDbHelper.GetVulnDetails(reportsFilter.RowId, reportsFilter.ClientId, reportsFilter.UserId);
            StringBuilder sb = sw.GetStringBuilder();
            sb.Remove(0, sb.Length);
            //Write 
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.StartDate, reportsFilter.StartDate));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndDate, reportsFilter.EndDate));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.VulnerabilityID, eachVulnerabilty.CveId.Replace("\"", "\"\"")));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.VulnerabilityTitle, eachVulnerabilty.VulnerabilityTitle.Replace("\"", "\"\"")));
            // These lines are handed to the response before the builder is cleared below. They are
            // flushed together with the affected products block.
            Response.Write(sw);

            // Reset the builder so the already-written ID and title lines are not sent twice.
            sb = sw.GetStringBuilder();
            sb.Remove(0, sb.Length);
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.AffectedProducts, ""));
            foreach (string eachProductName in eachVulnerabilty.AffectedProducts)
            {
                sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", eachProductName.Replace("\"", "\"\"")));
            }
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            sw.WriteLine("\"" + Common.EndpointName + "\"\t\"" + Common.UserName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.OS + "\"");

            Response.Write(sw);
            Response.Flush();

            reportsFilter.StartIndex = 0;
            // Affected hosts are fetched in batches of CSVRecordsPerBatch. The number of batches
            // comes from the posted RecordCount, so a count of 0 writes no host rows.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(toatlRecordCount) / CSVRecordsPerBatch); i++)
            {
                reportsFilter.MaxRecords = CSVRecordsPerBatch;
                List<Vulnerability> vulnerabilityDetails = ReportsDbHelper.GetVulnDetailsClient(reportsFilter, reportsFilter.RowId);
                foreach (Vulnerability eachVulnerabilityDetails in vulnerabilityDetails)
                {
                    // Clear the builder so each write sends only the current host row.
                    sb = sw.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    //Write content row by row
                    sw.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"", eachVulnerabilityDetails.Client.ComputerName.Replace("\"", "\"\""), eachVulnerabilityDetails.UserName.Replace("\"", "\"\""), eachVulnerabilityDetails.Client.DomainName.Replace("\"", "\"\""), eachVulnerabilityDetails.OS.Replace("\"", "\"\"")));

                    Response.Write(sw);
                    Response.Flush();
                }

                reportsFilter.StartIndex = reportsFilter.StartIndex + reportsFilter.MaxRecords;
            }

            // End the response so the streamed file is the whole output.
            Response.End();
        }
    }
}
