/*
 * Serves the drill-down pages of the on-access data loss prevention report, in two parallel flows:
 * one by content type and one by application. Each GET action stores its query parameters in
 * ViewBag and renders the shared "DlpOnAccessDetails" view, with a Type marker telling the view
 * which flow it is. The matching POST action pages through ReportsDbHelper results for the table.
 * The export action streams the whole result set as a tab-separated download, writing a header
 * block first and then fetching rows in batches of CSVRecordsPerBatch by advancing
 * reportFilter.StartIndex.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.Web.Mvc;
using epswebapp.Filters;
using epswebapp.Models;
using epswebapp.DBHelpers;
using System.Text;
using epswebapp.Util;
using epswebapp.Resources;
using epswebapp.ViewModels.Clients;
using epswebapp.ViewModels.Reports;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {

        /// <summary>
        /// Only carries the parameters into the page; no data is queried here, and the rows are
        /// loaded later by DlpOAContentTypeTable.
        /// </summary>
        [HttpGet]
        public ActionResult DlpOAContentTypeDetails(int contentTypeId, int recordCount)
        {            
            ViewBag.ContentTypeId = contentTypeId;
            ViewBag.RecordCount = recordCount;
            // The shared view reads this marker to know it is showing the content-type flow rather
            // than "APPLICATIONS".
            ViewBag.Type = "CONTENT_TYPE";

            return View("DlpOnAccessDetails");
        }
        
        /// <summary>
        /// The caller passes recordCount, and it is shown as the total without being recounted, so
        /// the pager depends on the caller's figure.
        /// </summary>
        [HttpPost]
        public ActionResult DlpOAContentTypeTable(ReportsFilter reportFilter, int recordCount)
        {
            try
            {
                // The page offset comes from PageNumber and the fixed RecordsPerPage, and each
                // request returns at most one page.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recordCount;

                // ContentTypeId 4 forces ChannelId 5 and ContentTypeId 5 forces ChannelId 6, and
                // any of these four values routes to the scan-table query. For example, ChannelId
                // 2 with ContentTypeId 4 becomes ChannelId 5 and uses GetDlpOnAccessScanTable.
                // ChannelId 6 with ContentTypeId 1 keeps its channel and also takes this branch.
                if( (reportFilter.ChannelId == 5 || reportFilter.ChannelId == 6)  || (reportFilter.ContentTypeId == 4 || reportFilter.ContentTypeId == 5))
                {
                    if(reportFilter.ContentTypeId == 4 )
                        reportFilter.ChannelId = 5;
                    if(reportFilter.ContentTypeId == 5 )
                        reportFilter.ChannelId = 6;
                    return View(ReportsDbHelper.GetDlpOnAccessScanTable(reportFilter));
                }
                else
                    return View(ReportsDbHelper.GetDlpOAContentTypeTable(reportFilter));
            }
            catch (Exception ex)
            {
                // On failure no view is rendered; the exception is logged and MyFormat turns it
                // into an error status response for the caller.
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

       
        /// <summary>
        /// Writes straight to the HTTP response and returns nothing. The file is UTF-16 with a byte
        /// order mark, and its fields are quoted and separated by tabs even though the file name
        /// ends in .csv.
        /// </summary>
        public void DlpOAContentTypeTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCountBar = 0;
            string groupName = "";
            string computerName = "";
            string userName = "";

            // RecordCount from the filter decides both the "records found" line and how many
            // batches are fetched.
            recordCountBar = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCountBar;

            StringWriter sw = new StringWriter();
            string attachment = "attachment; filename=DataLossPrevention.csv";

            // Any buffered output and headers are discarded first, so that only the attachment
            // headers and file content reach the client.
            HttpContext.Response.Clear();
            HttpContext.Response.ClearHeaders();
            HttpContext.Response.ClearContent();
            HttpContext.Response.AddHeader("content-disposition", attachment);
            HttpContext.Response.ContentType = "text/csv";
            HttpContext.Response.ContentEncoding = Encoding.Unicode;
            HttpContext.Response.AddHeader("Pragma", "public");

            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.DataLossPreventionReport));

            string productName = Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));
            
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now,false)));
            // Embedded double quotes are doubled so that a quote inside the value does not end the
            // quoted field early.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.DataLossPrevention));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            // A GroupId of 0 is shown as the "All" label. Otherwise GroupName is used, and a null
            // name is turned into empty text when it is written.
            if (reportFilter.GroupId == 0)
                groupName = Common.All;
            else
                groupName = reportFilter.GroupName;

            // A null or empty computer name is shown as "All", and the same rule is applied to the
            // user name below.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                computerName = Common.All;
            else
                computerName = reportFilter.ComputerName;

            if (reportFilter.UserName == "" || reportFilter.UserName == null)
                userName = Common.All;
            else
                userName = reportFilter.UserName;

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, computerName.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.UserName, userName.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCountBar));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // These fourteen column titles must stay in the same order as the fourteen values
            // written for each row in the loop.
            sw.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.UserName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.IPAddress + "\"\t\"" + Common.Source + "\"\t\"" + Common.ContentType + "\"\t\"" + Common.MatchedItem + "\"\t\"" + Common.Channel + "\"\t\"" + Common.ChannelDetails + "\"\t\"" + Common.Sender + "\"\t\"" + Common.Receiver + "\"\t\"" + Common.Subject + "\"\t\"" + Common.ActionTaken + "\"");

            // The header block is sent and flushed before any data query runs, so the download
            // begins straight away.
            Response.Write(sw.ToString());
            Response.Flush();
            // Batches always start from offset 0, whatever paging state the filter arrived with.
            reportFilter.StartIndex = 0;

            // The batch count is rounded up. For example, 2500 records in batches of 1000 give
            // Ceiling(2.5) = 3 passes, at start indexes 0, 1000 and 2000. With zero records the
            // loop never runs, and the file holds only the header block.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCountBar) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<DataLossPrev> DataLossPrevList = new List<DataLossPrev>();

                // This is the same channel mapping as in the POST action. Once the first pass has
                // set ChannelId to 5 or 6, every later batch takes the same branch.
                if( (reportFilter.ChannelId == 5 || reportFilter.ChannelId == 6)  || (reportFilter.ContentTypeId == 4 || reportFilter.ContentTypeId == 5))
                {
                    if(reportFilter.ContentTypeId == 4 )
                        reportFilter.ChannelId = 5;
                    if(reportFilter.ContentTypeId == 5 )
                        reportFilter.ChannelId = 6;
                    DataLossPrevList = ReportsDbHelper.GetDlpOnAccessScanTable(reportFilter);
                }
                else
                    DataLossPrevList = ReportsDbHelper.GetDlpOAContentTypeTable(reportFilter);

                StringBuilder sb;
                foreach (DataLossPrev DLP in DataLossPrevList)
                {
                    // The writer's buffer is emptied before each row, so sw.ToString() holds only
                    // that row. Without this step, each write would resend the header and every
                    // earlier row.
                    sb = sw.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7}\"\t\"{8}\"\t\"{9}\"\t\"{10}\"\t\"{11}\"\t\"{12}\"\t\"{13}\"", DLP.GetLocalizedIncidentDate(), DLP.Client.ComputerName.Replace("\"", "\"\""), DLP.Username.Replace("\"", "\"\""), 
                    DLP.Client.DomainName.Replace("\"", "\"\""), DLP.Client.IPAddress.Replace("\"", "\"\""),
                    DLP.FilePath.Replace("\"", "\"\""), DLP.ContentType.Replace("\"", "\"\""), DLP.MatchedItem.Replace("\"", "\"\""), DLP.ChannelType.Replace("\"", "\"\""),DLP.ChannelDetails.Replace("\"", "\"\""),  DLP.Sender.Replace("\"", "\"\""), DLP.Receiver.Replace("\"", "\"\""), DLP.Subject.Replace("\"", "\"\""), DLP.ActionTaken.Replace("\"", "\"\""))); 
                    // Every row is flushed as soon as it is written, so output reaches the client
                    // progressively and is not held until the export ends.
                    Response.Write(sw.ToString()); 
                    Response.Flush();
                }
                // The offset moves on by the batch size rather than by the number of rows
                // returned.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Ends the response so that nothing else is appended after the file content.
            Response.End();
        }

        /// <summary>
        /// The application name and channel type are kept only for display in the shared view, and
        /// "APPLICATIONS" selects this flow there.
        /// </summary>
        [HttpGet]
        public ActionResult DlpOAApplicationDetails(int applicationId, int recordCount, string applicationName, string channelType)
        {            
            ViewBag.ApplicationId = applicationId;
            ViewBag.RecordCount = recordCount;
            ViewBag.ApplicationName = applicationName;
            ViewBag.ChannelType = channelType;
            ViewBag.Type = "APPLICATIONS";

            return View("DlpOnAccessDetails");
        }
        
        /// <summary>
        /// Paging works as in the content-type table, but there is no channel remapping.
        /// </summary>
        [HttpPost]
        public ActionResult DlpOAApplicationTable(ReportsFilter reportFilter, int recordCount)
        {
            try
            {
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recordCount;

                // Always queries by application, whatever the ChannelId or ContentTypeId values
                // are.
                return View(ReportsDbHelper.GetDlpOAApplicationTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

       
        /// <summary>
        /// Follows the same streaming and batching steps as the content-type export, with different
        /// summary lines and columns.
        /// </summary>
        public void DlpOAApplicationTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCountBar = 0;
            string groupName = "";
            string computerName = "";
            string userName = "";

            recordCountBar = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCountBar;

            StringWriter sw = new StringWriter();
            string attachment = "attachment; filename=DataLossPrevention.csv";

            HttpContext.Response.Clear();
            HttpContext.Response.ClearHeaders();
            HttpContext.Response.ClearContent();
            HttpContext.Response.AddHeader("content-disposition", attachment);
            HttpContext.Response.ContentType = "text/csv";
            HttpContext.Response.ContentEncoding = Encoding.Unicode;
            HttpContext.Response.AddHeader("Pragma", "public");

            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.DataLossPreventionReport));

            string productName = Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));
            
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now,false)));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.DataLossPrevention));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            if (reportFilter.GroupId == 0)
                groupName = Common.All;
            else
                groupName = reportFilter.GroupName;

            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                computerName = Common.All;
            else
                computerName = reportFilter.ComputerName;

            if (reportFilter.UserName == "" || reportFilter.UserName == null)
                userName = Common.All;
            else
                userName = reportFilter.UserName;

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, computerName.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.UserName, userName.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCountBar));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // The chosen application and channel are added to the summary, and null values are
            // written as empty quoted fields.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ApplicationName, (reportFilter.ApplicationName ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Channel, (reportFilter.Channel ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));

            // There are twelve columns here: Channel and Channel Details are left out because the
            // channel already appears in the summary. The order must match the twelve row values
            // below.
            sw.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.UserName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.IPAddress + "\"\t\"" + Common.Source + "\"\t\"" + Common.ContentType + "\"\t\"" + Common.MatchedItem + "\"\t\"" + Common.Sender + "\"\t\"" + Common.Receiver + "\"\t\"" + Common.Subject + "\"\t\"" + Common.ActionTaken + "\"");

            Response.Write(sw.ToString());
            Response.Flush();
            reportFilter.StartIndex = 0;

            // The batch count is the same as above, for example 2500 records in batches of 1000
            // give 3 passes.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCountBar) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                // Each pass fetches at most CSVRecordsPerBatch rows, starting at the current
                // StartIndex.
                List<DataLossPrev> DataLossPrevList = ReportsDbHelper.GetDlpOAApplicationTable(reportFilter);

                StringBuilder sb;
                foreach (DataLossPrev DLP in DataLossPrevList)
                {
                    // The buffer is cleared for the same reason as in the content-type export, so
                    // that each flush sends only the current row.
                    sb = sw.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7}\"\t\"{8}\"\t\"{9}\"\t\"{10}\"\t\"{11}\"", DLP.GetLocalizedIncidentDate(), DLP.Client.ComputerName.Replace("\"", "\"\""), DLP.Username.Replace("\"", "\"\""), 
                    DLP.Client.DomainName.Replace("\"", "\"\""), DLP.Client.IPAddress.Replace("\"", "\"\""),
                    DLP.FilePath.Replace("\"", "\"\""), DLP.ContentType.Replace("\"", "\"\""), DLP.MatchedItem.Replace("\"", "\"\""), DLP.Sender.Replace("\"", "\"\""), DLP.Receiver.Replace("\"", "\"\""), DLP.Subject.Replace("\"", "\"\""), DLP.ActionTaken.Replace("\"", "\"\""))); 
                    Response.Write(sw.ToString()); 
                    Response.Flush();
                }
                // The window moves forward by one batch before the next pass.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // The response is finished here, so no view output follows the file.
            Response.End();
        }
    }
}
