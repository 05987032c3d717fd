/*
 * Serves the detail pages behind a data-at-rest scan report in two modes: one scan's results as a
 * table, and a chart drill-down on a matched item. The GET actions only copy their query values
 * into ViewBag and render the shared DlpOnDemandDetails view with a Type of TABLE or CHART. The
 * POST actions take a ReportsFilter, turn its PageNumber into a one-page window and render
 * DlpODDetailsTable from a ReportsDbHelper query. The CSV export skips views entirely and streams
 * a header block and then batched rows straight into the response.
 */
using epswebapp.DBHelpers;
using epswebapp.Filters;
using epswebapp.Models;
using epswebapp.Resources;
using epswebapp.Util;
using epswebapp.ViewModels.Reports;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        #region Data at Rest scan report
        /// <summary>
        /// Query values go into ViewBag unchecked; the TABLE type keeps this page apart from the
        /// chart page that shares the same view.
        /// </summary>
        [HttpGet]
        public ActionResult DlpODTableDetails(string scanInfoId, string scanDateTime, int recordCount, string endpointName, string userName, string ipAddress)
        {
            ViewBag.ScanInfoId = scanInfoId;
            ViewBag.ScanDateTime = scanDateTime;
            ViewBag.RecordCount = recordCount;
            ViewBag.EndpointName = endpointName;
            ViewBag.UserName = userName;
            ViewBag.IPAddress = ipAddress;
            ViewBag.Type = "TABLE";

            return View("DlpOnDemandDetails");
        }

        [HttpPost]
        public ActionResult DlpODTabularDetailsTable(ReportsFilter reportFilter, int recordCount)
        {
            try
            {
                // The start index is derived from the page number by GetStartIndex, and MaxRecords
                // limits the query to RecordsPerPage rows, so only one page is fetched per post.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, ReportsController.RecordsPerPage);
                reportFilter.MaxRecords = ReportsController.RecordsPerPage;

                // The total is taken from the request as given, not counted again here.
                ViewBag.TotalRecordCount = recordCount;
                ViewBag.Type = "TABLE";

                return View("DlpODDetailsTable", ReportsDbHelper.GetDlpODTabularDetailsTable(reportFilter));
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into an error status response instead of being
                // rethrown.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Returns nothing, because all output is written to Response, which is ended at the close.
        /// </summary>
        public void DlpODTabularDetailsTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string group = "";
            string computerName = "";
            string userName = "";
            string ipAddress = "";
            string productName = "";
            // RecordCount sets both the "records found" line and the number of batches fetched
            // below.
            recordCount = reportFilter.RecordCount;

            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCount;

            System.IO.StringWriter stringWrite = new System.IO.StringWriter();
            string attachment = "attachment; filename=DataAtRestScan.csv";

            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            stringWrite.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.DataAtRestScanReport));
            productName = Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));
            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            // Embedded double quotes are doubled so a value cannot close its quoted field early.
            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));

            // A pair of empty quoted fields serves as a blank separator row between header
            // sections.
            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));

            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.DataAtRestScan));
            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            // A GroupId of 0, or a null or empty name, address or user filter, is shown as the
            // "All" text.
            if (reportFilter.GroupId == 0) { group = Common.All; } else { group = reportFilter.GroupName; }
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null) { computerName = Common.All; } else { computerName = reportFilter.ComputerName; }
            if (reportFilter.UserName == "" || reportFilter.UserName == null) { userName = Common.All; } else { userName = reportFilter.UserName; }
            if (reportFilter.IPAddress == "" || reportFilter.IPAddress == null) { ipAddress = Common.All; } else { ipAddress = reportFilter.IPAddress; }

            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (group ?? "").Replace("\"", "\"\"")));
            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, computerName.Replace("\"", "\"\"")));
            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.UserName, userName.Replace("\"", "\"\"")));
            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.IPAddress, ipAddress.Replace("\"", "\"\"")));
            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));

            stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));

            stringWrite.WriteLine("\""
                                  + Common.ScanDateAndTime + "\"\t\""
                                  + Common.FileType + "\"\t\""
                                  + Common.FilePath + "\"\t\""
                                  + Common.ContentType + "\"\t\""
                                  + Common.Type + "\"\t\""
                                  + Common.MatchedItem + "\"");

            // The header is sent and flushed before any row query runs.
            Response.Write(stringWrite.ToString());
            Response.Flush();

            reportFilter.StartIndex = 0;

            // Batch count is the ceiling of records over batch size; for example, 1200 records
            // with batches of 500 gives ceil(2.4) = 3 queries.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = ReportsController.CSVRecordsPerBatch;

                List<DataLossPrev> objDLP = ReportsDbHelper.GetDlpODTabularDetailsTable(reportFilter);

                System.Text.StringBuilder sb;

                foreach (DataLossPrev row in objDLP)
                {
                    // The writer's buffer is emptied before each row, so ToString returns only
                    // that row; without this, every write would resend all earlier rows.
                    sb = stringWrite.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\""
                                                        , row.GetLocalizedIncidentDate()
                                                        , row.FileType.Replace("\"", "\"\"")
                                                        , row.FilePath.Replace("\"", "\"\"")
                                                        , row.ContentType.Replace("\"", "\"\"")
                                                        , row.Type.Replace("\"", "\"\"")
                                                        , row.MatchedItem.Replace("\"", "\"\"")));

                    Response.Write(stringWrite.ToString());
                    Response.Flush();
                }

                // Moves the window forward by one batch, so with batches of 500 the queries start
                // at 0, 500 and 1000.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }

            // Ends the request after the last row so that nothing further is appended to the file.
            Response.End();
        }

        /// <summary>
        /// Renders the same details view as the table page, marked CHART, with the chart's item,
        /// content type and other-item ids.
        /// </summary>
        [HttpGet]
        public ActionResult DlpODChartDetails(int matchedItemId, string matchedItem, int contentTypeId, int recordCount, string otherItemIds)
        {
            ViewBag.MatchedItemId = matchedItemId;
            ViewBag.MatchedItem = matchedItem;
            ViewBag.ContentTypeId = contentTypeId;
            ViewBag.RecordCount = recordCount;
            ViewBag.OtherItemIds = otherItemIds;
            ViewBag.Type = "CHART";
            return View("DlpOnDemandDetails");
        }

        [HttpPost]
        public ActionResult DlpODChartDetailsTable(ReportsFilter reportFilter, int recordCount)
        {
            try
            {
                // Paging works as in the table action: one page of RecordsPerPage rows from the
                // posted page number.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, ReportsController.RecordsPerPage);
                reportFilter.MaxRecords = ReportsController.RecordsPerPage;
                ViewBag.TotalRecordCount = recordCount;
                ViewBag.Type = "CHART";

                // A MatchedItemId of -1 sends the query to the _forOther helper, and any other id
                // uses the per-item query; both render the same table view.
                if (reportFilter.MatchedItemId == -1)
                {
                    return View("DlpODDetailsTable", ReportsDbHelper.GetDlpODChartDetailsTable_forOther(reportFilter));
                }
                else
                {
                    return View("DlpODDetailsTable", ReportsDbHelper.GetDlpODChartDetailsTable(reportFilter));
                }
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
