/*
 * Serves the per-computer application control report of installed applications. A page action
 * copies its query values into ViewBag. Four POST actions each return one page of rows, and three
 * export actions stream rows as a downloadable file of quoted, tab-separated fields. Every table
 * and export action sends the same ReportsFilter to
 * ReportsDbHelper.GetAppConAppInstalledDetailsReportsTable, steering it only through StartIndex,
 * MaxRecords and the filter's other fields. Each export writes and flushes a block of header
 * lines, then fetches rows in CSVRecordsPerBatch-sized slices by advancing StartIndex, writing and
 * flushing one row at a time before ending the response.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Mvc;
using epswebapp.DBHelpers;
using epswebapp.Filters;
using epswebapp.Models;
using epswebapp.Util;
using epswebapp.ViewModels;
using epswebapp.ViewModels.Reports;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        /// <summary>
        /// Renders the details page without querying anything: the computer, scan identifiers and
        /// the three counts come from the request and are handed to the view through ViewBag, so
        /// the view shows whatever counts the link carried.
        /// </summary>
        public ActionResult AppConAppInstalledDetails(String computerName, String domain, string dateTime, int scanInfoType, string scanInfoId,int authorizedAppCnt,int unAuthorizedAppCnt,int installedAppCnt)
        {
            ViewBag.ComputerName = computerName;
            ViewBag.Domain = domain;
            ViewBag.ScanInfoType = scanInfoType;
            ViewBag.DateTime = dateTime;
            ViewBag.ScanInfoId = scanInfoId;
            ViewBag.AuthorizedAppCnt = authorizedAppCnt;
            ViewBag.UnAuthorizedAppCnt = unAuthorizedAppCnt;
            ViewBag.InstalledAppCnt = installedAppCnt;

            return View();
        }

        /// <summary>
        /// POST-only table action; the rows it returns depend entirely on the fields the client put
        /// in reportFilter.
        /// </summary>
        [HttpPost]
        public ActionResult AppConApplicationInstalledDetailsTable(ReportsFilter reportFilter)
        {
            try
            {
                int resultCount = 0;
                // The count query runs only when the client sets GetCount, so later page requests
                // skip it and report a TotalRecordCount of 0.
                if (reportFilter.GetCount)
                {
                    resultCount = ReportsDbHelper.GetAppConAppInstalledDetailsCount(reportFilter);
                }

                // MyFormat.GetStartIndex turns the page number into a row offset for the fixed
                // page size, and MaxRecords caps the result at one page.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = resultCount;

                return View(ReportsDbHelper.GetAppConAppInstalledDetailsReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into an error status response instead of
                // propagating, so the caller of the table request receives an error result rather
                // than a partial view.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// POST-only table action that shares the page logic of the main table but takes its total
        /// from the client.
        /// </summary>
        [HttpPost]
        public ActionResult AppConAppInstalledDetailsUnauthTable(ReportsFilter reportFilter)
        {
            try
            {
                int resultCount = 0;
                if (reportFilter.GetCount)
                {
                    // No count query here: the total is the RecordCount the client sent, used as
                    // is.
                    resultCount = reportFilter.RecordCount;
                }

                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = resultCount;

                return View(ReportsDbHelper.GetAppConAppInstalledDetailsReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        /// <summary>
        /// Streams the export directly into Response and returns nothing; it has no try/catch, so
        /// an exception propagates after some lines may already have been flushed.
        /// </summary>
        public void AppConAppInstalledDetailsUnauthTableExportCSV(ReportsFilter reportFilter)
        {
            int resultCount = 0;
            string productName = "";

            // The client-supplied RecordCount drives both the count line in the header and the
            // number of batches fetched below.
            resultCount = reportFilter.RecordCount;


            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = resultCount;
                                    
            //Clear Response
            StringWriter stringWrite = new StringWriter();
            string attachment = "attachment; filename=ApplicationControl.csv";
            // Clearing the buffered output and headers before adding the attachment header makes
            // the download contain only what this method writes.
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            // Encoding.Unicode is UTF-16 little-endian, so the U+FEFF written first is emitted as
            // that encoding's byte-order mark.
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // Every field below is wrapped in double quotes and fields are separated by tabs.
            stringWrite.WriteLine("\uFEFF" + String.Format("\"{0}\"", Resources.Common.ApplicationControlApplicationInstalledReport));
            productName = Resources.Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.ProductName, productName));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(System.DateTime.Now, false)));
            // Embedded quotes are doubled so they cannot close the quoted field early, e.g. a"b
            // becomes "a""b"; each text column of the data rows gets the same treatment.
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            // An empty quoted pair acts as a spacer row between header blocks.
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.UnauthorizedCountMsg, resultCount));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

                       
            string header = "\"" + Resources.Common.ApplicationName + "\"\t\"" + Resources.Common.Version + "\"\t\"" + Resources.Common.ApplicationCategory + "\"\t\"" + Resources.Common.ApplicationPath + "\"";

            stringWrite.WriteLine(header);

            //Write Response htead content to file
            Response.Write(stringWrite.ToString());
            // Flushing here sends the header block to the client before any row query runs.
            Response.Flush();

            reportFilter.StartIndex = 0;
            // The batch count is resultCount divided by CSVRecordsPerBatch, rounded up: with 250
            // records and a batch of 100, Ceiling(2.5) gives 3 fetches at StartIndex 0, 100 and
            // 200. A count of 0 skips the loop, leaving only the header lines.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(resultCount) / CSVRecordsPerBatch); i++)
            {
                
                reportFilter.MaxRecords = CSVRecordsPerBatch;

                List<AppConApplicationInstalled> installedApps = ReportsDbHelper.GetAppConAppInstalledDetailsReportsTable(reportFilter);

                StringBuilder sb;
                foreach (var row in installedApps)
                {
                    sb = stringWrite.GetStringBuilder();
                    // Emptying the writer's underlying buffer before each row makes ToString
                    // return just that row; without it every write would resend all earlier lines.
                    sb.Remove(0, sb.Length);
                    stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"", row.ApplicationName.Replace("\"", "\"\""), row.Version.Replace("\"", "\"\""), row.ApplicationCategory.Replace("\"", "\"\""), row.ApplicationPath.Replace("\"", "\"\"")));

                    //Write Response data content to file
                    Response.Write(stringWrite.ToString());
                    Response.Flush();
                }
                // StartIndex moves forward by the batch size. The number of batches is fixed up
                // front from resultCount, so rows beyond that count are not exported even if the
                // helper could return them.
                reportFilter.StartIndex += reportFilter.MaxRecords;
            }
            //End Response
            Response.End();
        }

        /// <summary>
        /// POST-only table action with the same client-supplied count and paging as the
        /// unauthorized table.
        /// </summary>
        [HttpPost]
        public ActionResult AppConAppInstalledDetailsAuthTable(ReportsFilter reportFilter)
        {
            try
            {
                int resultCount = 0;
                if (reportFilter.GetCount)
                {
                    resultCount = reportFilter.RecordCount;
                }

                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = resultCount;

                return View(ReportsDbHelper.GetAppConAppInstalledDetailsReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Writes two sections into one file, first the unauthorized rows and then the authorized
        /// rows, each with its own count line and column header.
        /// </summary>
        public void AppConAppInstalledDetailsAuthUnauthTableExportCSV(ReportsFilter reportFilter)
        {
            int resultCount = 0;
            string productName = "";

            // The first section's total comes from RecordCountUnAuth, not RecordCount.
            resultCount = reportFilter.RecordCountUnAuth;


            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = resultCount;
            // ScanInfoType 1 is set on the filter for the first section and changed to 2 before
            // the second section is fetched.
            reportFilter.ScanInfoType = 1;
            //Clear Response
            StringWriter stringWrite = new StringWriter();
            string attachment = "attachment; filename=ApplicationControl.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            stringWrite.WriteLine("\uFEFF" + String.Format("\"{0}\"", Resources.Common.ApplicationControlApplicationInstalledReport));
            productName = Resources.Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.ProductName, productName));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(System.DateTime.Now, false)));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.UnauthorizedCountMsg, resultCount));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));


            string header = "\"" + Resources.Common.ApplicationName + "\"\t\"" + Resources.Common.Version + "\"\t\"" + Resources.Common.ApplicationCategory + "\"\t\"" + Resources.Common.ApplicationPath + "\"";

            stringWrite.WriteLine(header);

            //Write Response htead content to file
            Response.Write(stringWrite.ToString());
            Response.Flush();

            reportFilter.StartIndex = 0;
            // This builder reference is reused below to clear the buffer between rows and between
            // sections.
            StringBuilder sb = stringWrite.GetStringBuilder();

            // Same rounded-up batch count as the other exports, here based on the unauthorized
            // total.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(resultCount) / CSVRecordsPerBatch); i++)
            {               

                reportFilter.MaxRecords = CSVRecordsPerBatch;

                List<AppConApplicationInstalled> installedApps = ReportsDbHelper.GetAppConAppInstalledDetailsReportsTable(reportFilter);

                
                foreach (var row in installedApps)
                {
                    sb = stringWrite.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"", row.ApplicationName.Replace("\"", "\"\""), row.Version.Replace("\"", "\"\""), row.ApplicationCategory.Replace("\"", "\"\""), row.ApplicationPath.Replace("\"", "\"\"")));

                    //Write Response data content to file
                    Response.Write(stringWrite.ToString());
                    Response.Flush();
                }
                reportFilter.StartIndex += reportFilter.MaxRecords;
            }

            //Authorized
            resultCount = reportFilter.RecordCountAuth;
            // Switching to ScanInfoType 2 and taking the total from RecordCountAuth starts the
            // authorized section. StartIndex restarts at 0 so that section pages from its own
            // first row.
            reportFilter.ScanInfoType = 2;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = resultCount;
            sb = stringWrite.GetStringBuilder();
            // The writer still holds the last line already sent: the final unauthorized row, or
            // the header block if there were none. Clearing it keeps that line from being written
            // a second time.
            sb.Remove(0, sb.Length);
                        
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.AuthorizedCountMsg, resultCount));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            // The second section repeats the same column header as the first.
            stringWrite.WriteLine(header);
            // This section header is written without its own Flush and goes out together with
            // later writes.
            Response.Write(stringWrite.ToString());

            reportFilter.StartIndex = 0;
            // The batch count for the authorized section is derived from RecordCountAuth in the
            // same rounded-up way.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(resultCount) / CSVRecordsPerBatch); i++)
            {                
                reportFilter.MaxRecords = CSVRecordsPerBatch;

                List<AppConApplicationInstalled> installedApps = ReportsDbHelper.GetAppConAppInstalledDetailsReportsTable(reportFilter);


                foreach (var row in installedApps)
                {
                    sb = stringWrite.GetStringBuilder();
                    // Clearing the buffer before each row is what keeps ToString limited to that
                    // row in this section too.
                    sb.Remove(0, sb.Length);                                       
                    stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"", row.ApplicationName.Replace("\"", "\"\""), row.Version.Replace("\"", "\"\""), row.ApplicationCategory.Replace("\"", "\"\""), row.ApplicationPath.Replace("\"", "\"\"")));

                    //Write Response data content to file
                    Response.Write(stringWrite.ToString());
                    Response.Flush();                    
                }
                reportFilter.StartIndex += reportFilter.MaxRecords;
            }

            
            //End Response
            Response.End();
        }

      
        /// <summary>
        /// POST-only table action; like the other tables it takes its total from the client's
        /// RecordCount.
        /// </summary>
        [HttpPost]
        public ActionResult AppConAppInstalledDetailsInstalledTable(ReportsFilter reportFilter)
        {
            try
            {
                int resultCount = 0;
                if (reportFilter.GetCount)
                {
                    resultCount = reportFilter.RecordCount;
                }

                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = resultCount;

                return View(ReportsDbHelper.GetAppConAppInstalledDetailsReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        /// <summary>
        /// Same streaming scheme as the unauthorized export, but the columns are name, version,
        /// install date and publisher instead of category and path.
        /// </summary>
        public void AppConAppInstalledDetailsInstalledTableExportCSV(ReportsFilter reportFilter)
        {
            int resultCount = 0;
            string productName = "";

            // The client-supplied RecordCount sets both the installed count line and the number of
            // batches.
            resultCount = reportFilter.RecordCount;


            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = resultCount;

            //Clear Response
            StringWriter stringWrite = new StringWriter();
            string attachment = "attachment; filename=ApplicationControl.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            stringWrite.WriteLine("\uFEFF" + String.Format("\"{0}\"", Resources.Common.ApplicationControlApplicationInstalledReport));
            productName = Resources.Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.ProductName, productName));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(System.DateTime.Now, false)));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            // This export labels its total with the installed-count message rather than the
            // unauthorized one.
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Resources.Common.InstalledCountMsg, resultCount));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));


            // This header must match the column order of the row format below: install date third
            // and publisher fourth.
            string header = "\"" + Resources.Common.ApplicationName + "\"\t\"" + Resources.Common.Version + "\"\t\"" + Resources.Common.InstalledOn + "\"\t\"" + Resources.Common.Publisher + "\"";

            stringWrite.WriteLine(header);

            //Write Response htead content to file
            Response.Write(stringWrite.ToString());
            Response.Flush();

            reportFilter.StartIndex = 0;
            // A total of 0 skips the loop, so the file then holds only the header block.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(resultCount) / CSVRecordsPerBatch); i++)
            {                
                reportFilter.MaxRecords = CSVRecordsPerBatch;

                List<AppConApplicationInstalled> installedApps = ReportsDbHelper.GetAppConAppInstalledDetailsReportsTable(reportFilter);

                StringBuilder sb;
                foreach (var row in installedApps)
                {
                    sb = stringWrite.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    // The date column comes from GetLocalizedIncidentDate and is written without
                    // quote doubling, unlike the three text columns.
                    stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"", row.ApplicationName.Replace("\"", "\"\""), row.Version.Replace("\"", "\"\""), row.GetLocalizedIncidentDate(), row.Publisher.Replace("\"", "\"\"")));

                    //Write Response data content to file
                    Response.Write(stringWrite.ToString());
                    Response.Flush();
                }
                // Advancing by the batch size lines each fetch up with the next slice of rows.
                reportFilter.StartIndex += reportFilter.MaxRecords;
            }
            //End Response
            Response.End();
        }
    }
}
