/*
 * Serves the intrusion prevention reports: a filter page, paged HTML tables for intrusion
 * prevention, port scanning and DDoS incidents, and tab-separated exports for the first two. The
 * filter page builds a ReportsFilter with default dates, groups and report-type options. The table
 * and export actions then receive that filter back by POST. Each action sets StartIndex and
 * MaxRecords on the filter just before calling ReportsDbHelper, so the helper's queries read their
 * row window from the filter itself. Exports write a header block first, then fetch and stream
 * rows in batches of CSVRecordsPerBatch.
 */
namespace epswebapp.Controllers
{
    using System.Collections.Generic;
    using System.Text;
    using System.Web.Mvc;
    using System.IO;
    using Filters;
    using System;
    using ViewModels.Reports;
    using DBHelpers;
    using Util;
    using Resources;
    using Models;

    public partial class ReportsController : Controller
    {
        /// <summary>
        /// Fills ViewBag for the device control detail view. A computer given without an action
        /// selects the endpoint branch, which sets computer and user values. Any other mix selects
        /// the action branch, for example computerId 5 with actionId 3, and there ComputerId is
        /// forced to 0. recordCount is passed to the view unchanged and is not recomputed here.
        /// </summary>
        [HttpGet]
        public ActionResult DeviceControlChartDetails(int? userId, int? computerId, string computerName, string userName, int? actionId, int? deviceTypeId, int recordCount) // Integer-nullable type.
        {
            // Set the filter to initial values.
            if (computerId != null && actionId == null)
            {
                this.ViewBag.ComputerId = computerId;
                this.ViewBag.UserId = userId;
                this.ViewBag.ComputerName = computerName;
                this.ViewBag.UserName = userName;
            }
            else
            {
                // Set the filter to initial values.
                this.ViewBag.ComputerId = 0;
                this.ViewBag.ActionId = actionId;
                this.ViewBag.deviceTypeId = deviceTypeId;
                // Display names are resolved from the nullable ids here, so the view gets
                // ready-made text rather than ids.
                this.ViewBag.DeviceTypeName = MyFormat.GetDeviceTypeName(deviceTypeId);
                this.ViewBag.ActionTakenName = MyFormat.GetActionTakenName_Message(actionId);
            }

            this.ViewBag.TotalRecordCount = recordCount;
            return View();
        }



        /// <summary>
        /// Show the Intrusion Prevention Report Filter page.
        /// </summary>
        public ActionResult IdsIps()
        {
            // Any failure while building the model is logged and turned into an error response by
            // MyFormat rather than rethrown.
            try
            {
                // Create a model to store filter values and options.
                ReportsFilter reportsFilter = new ReportsFilter();
                // Today plus the six days before it gives a seven-day range, so on the 10th the
                // range starts on the 4th.
                reportsFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                reportsFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);
                // Generate Group List.
                reportsFilter.GroupList = ReportsDbHelper.GetGroupList();

                // The report types are offered as label and id pairs with the fixed ids 1, 2 and
                // 3.
                reportsFilter.ReportForList = new List<KeyValuePair<string, int>>();
                reportsFilter.ReportForList.Add(new KeyValuePair<string, int>(Common.IntrusionPrevention, 1));
                reportsFilter.ReportForList.Add(new KeyValuePair<string, int>(Common.PortScanning, 2));
                reportsFilter.ReportForList.Add(new KeyValuePair<string, int>(Common.DDOSAttack, 3));

                return View(reportsFilter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Returns one page of intrusion prevention rows as the view model, together with a total
        /// count for the pager.
        /// </summary>
        [HttpPost]
        public ActionResult IpsTable(ReportsFilter reportFilter)
        {
            try
            {
                // Calculate total record count.
                int recordCount = 0;
                // Counting runs only when the client asks for it, so page changes can skip the
                // count query. When it is skipped, TotalRecordCount is sent as 0.
                if (reportFilter.GetCount == true)
                    recordCount = ReportsDbHelper.GetIpsReportsCount(reportFilter);

                // Set pagination values.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage); // Calculates the Start index for SQL limit
                // MaxRecords must be set together with StartIndex, because GetIpsReportsTable
                // reads both to pick the page's rows.
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = recordCount;

                return View(ReportsDbHelper.GetIpsReportsTable(reportFilter));   
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Streams the intrusion prevention export straight into Response and returns nothing. The
        /// total comes from the posted RecordCount rather than a fresh count, and it sets both the
        /// records-found line and the number of batches.
        /// </summary>
        public void IpsTableExportCSV(ReportsFilter reportFilter)
        {
            int totalRecordCount = 0;
            string groupName = "";
            string computerName = "";
            string userName = "";

            totalRecordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = totalRecordCount;

            var stringWriter = new StringWriter();

            var attachment = "attachment; filename=IntrusionPrevention.csv";

            // Buffered output and headers are cleared so the response holds only the file. The
            // content-disposition header makes the browser save it as IntrusionPrevention.csv.
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            // UnicodeEncoding writes UTF-16. The U+FEFF character written at the start of the
            // first line encodes as its byte-order mark, which lets readers detect the encoding.
            Response.ContentEncoding = new System.Text.UnicodeEncoding();
            Response.AddHeader("Pragma", "public");

            // Add BOM to make Unicode text file.
            stringWriter.WriteLine("\uFEFF" + String.Format("\"{0}\"", Common.IDSIPSIntrusionPreventionReport)); 

            // Product name.
            string productName = (Common.EndpointSecurity); // Product Name
            // The subtitle is the product label, then " - ", then the platform name from
            // ProductType.
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType); // Append the platform type in subtitle

            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            // Each field is wrapped in double quotes and fields are separated by tabs. Embedded
            // quotes are doubled, so a name a"b is written as "a""b".
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\""))); // Log in user's name
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", "")); // Empty line
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.IDSIPSIntrusionPrevention));
            // The dates are written exactly as posted, joined by a hyphen.
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            // Append the Group Name in report export
            if (reportFilter.GroupId == 0)
                groupName = Common.All;
            else
                groupName = reportFilter.GroupName;

            // Append the EndpointName in report export
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                computerName = Common.All;
            else
                computerName = reportFilter.ComputerName;

            // Append the UserName in report export
            if (reportFilter.UserName == "" || reportFilter.UserName == null)
                userName = Common.All;
            else
                userName = reportFilter.UserName;

            // A GroupId of 0 means every group is shown as All. The null fallback covers a nonzero
            // id posted without a GroupName. computerName and userName cannot be null at this
            // point, because an empty or null value was already replaced by All.
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, computerName.Replace("\"", "\"\""))); // Computer Name
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.UserName, userName.Replace("\"", "\"\""))); // User Name
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, totalRecordCount));
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", "")); // Empty line

            // Columns for CSV file
            stringWriter.WriteLine("\"" + Common.DateAndTime
                + "\"\t\"" + Common.EndpointName
                + "\"\t\"" + Common.UserName
                + "\"\t\"" + Common.Domain
                + "\"\t\"" + Common.VulnerabilityDetected
                + "\"\t\"" + Common.ActionTaken + "\"");

            // The header block is sent before any row query runs, so the download begins right
            // away.
            Response.Write(stringWriter.ToString());
            Response.Flush();

            reportFilter.StartIndex = 0;
            // The batch count is the total divided by the batch size, rounded up. The division is
            // done in double so it does not truncate. For example, 2500 records with a batch size
            // of 1000 give 3 batches starting at 0, 1000 and 2000. A total of 0 sends only the
            // header.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(totalRecordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<IdsIps> ipsList = ReportsDbHelper.GetIpsReportsTable(reportFilter);

                foreach (var data in ipsList)
                {
                    // Clear StringBuilder
                    StringBuilder sb = stringWriter.GetStringBuilder();
                    // The writer's buffer is emptied before each row, so ToString returns just
                    // this row and not the header and earlier rows again.
                    sb.Remove(0, sb.Length);

                    // The six fields match the six column headings, in the same order, with quotes
                    // doubled in the text fields.
                    stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"",
                        data.GetLocalizedIncidentDate(),
                        data.Client.ComputerName.Replace("\"", "\"\""),
                        data.Client.Username.Replace("\"", "\"\""),
                        data.Client.DomainName.Replace("\"", "\"\""),
                        data.VulnerabilityDetected.Replace("\"", "\"\""),
                        data.ActionTaken.Replace("\"", "\"\"")));

                    // Every row is written and flushed on its own, so the client receives the file
                    // as each row is built.
                    Response.Write(stringWriter.ToString());
                    Response.Flush();
                }

                // StartIndex moves forward by the batch size, so the next query starts where this
                // batch ended.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Ending the response stops request processing, so nothing else is appended after the
            // last row.
            Response.End();
        }

        /// <summary>
        /// Returns a page of port scanning rows, following the same count, paging and view flow as
        /// IpsTable.
        /// </summary>
        [HttpPost]
        public ActionResult PortScanTable(ReportsFilter reportFilter)
        {
            try
            {
                // Calculate total record count.
                int recordCount = 0;
                if (reportFilter.GetCount == true)
                    recordCount = ReportsDbHelper.GetPortScanReportsCount(reportFilter);

                // Set pagination values.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage); // Calculates the Start index for SQL limit
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = recordCount;

                return View(ReportsDbHelper.GetPortScanReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Streams the port scanning export using the same header, escaping and batching steps as
        /// IpsTableExportCSV. It has no user filter line, and each row has seven columns, including
        /// the IP, MAC address and scanned ports fields.
        /// </summary>
        public void PortScanTableExportCSV(ReportsFilter reportFilter)
        {
            int totalRecordCount = 0;
            string groupName = "";
            string computerName = "";

            totalRecordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = totalRecordCount;

            var stringWriter = new StringWriter();

            var attachment = "attachment; filename=PortScan.csv";

            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = new System.Text.UnicodeEncoding();
            Response.AddHeader("Pragma", "public");

            // Add BOM to make Unicode text file.
            stringWriter.WriteLine("\uFEFF" + String.Format("\"{0}\"", Common.IDSIPSPortScanningReport)); 

            // Product name.
            string productName = (Common.EndpointSecurity); // Product Name
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType); // Append the platform type in subtitle

            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\""))); // Log in user's name
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", "")); // Empty line
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.IDSIPSPortScanning));
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            // Append the Group Name in report export
            if (reportFilter.GroupId == 0)
                groupName = Common.All;
            else
                groupName = reportFilter.GroupName;

            // Append the EndpointName in report export
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                computerName = Common.All;
            else
                computerName = reportFilter.ComputerName;

            // The group, endpoint and record count lines are the only filter lines here, since no
            // user name is written.
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupName ?? "").Replace("\"", "\"\"")));
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, computerName.Replace("\"", "\"\""))); // Computer Name
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, totalRecordCount));
            stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", "")); // Empty line

            // Columns for CSV file
            stringWriter.WriteLine("\"" + Common.DateAndTime
                + "\"\t\"" + Common.EndpointName
                + "\"\t\"" + Common.Domain
                + "\"\t\"" + Common.AttackerIP
                + "\"\t\"" + Common.AttackerMacAddress
                + "\"\t\"" + Common.ScannedPorts
                + "\"\t\"" + Common.ActionTaken + "\"");

            Response.Write(stringWriter.ToString());
            Response.Flush();

            reportFilter.StartIndex = 0;
            // The batch count is rounded up the same way as in the intrusion export, so a partial
            // last batch is still fetched.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(totalRecordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<IdsIps> ipsList = ReportsDbHelper.GetPortScanReportsTable(reportFilter);

                foreach (var data in ipsList)
                {
                    // Clear StringBuilder
                    StringBuilder sb = stringWriter.GetStringBuilder();
                    // The buffer is reset so each write sends only the current row.
                    sb.Remove(0, sb.Length);

                    // The seven fields follow the column heading order: date, endpoint, domain,
                    // IP, MAC address, scanned ports and action.
                    stringWriter.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"",
                        data.GetLocalizedIncidentDate(),
                        data.Client.ComputerName.Replace("\"", "\"\""),
                        data.Client.DomainName.Replace("\"", "\"\""),
                        data.AttackerIP.Replace("\"", "\"\""),
                        data.AttackerMacAddress.Replace("\"", "\"\""),
                        data.ScannedPorts.Replace("\"", "\"\""),
                        data.ActionTaken.Replace("\"", "\"\"")));

                    Response.Write(stringWriter.ToString());
                    Response.Flush();
                }

                // This offset moves the next GetPortScanReportsTable call onto the following
                // batch.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // The response ends once every batch has been written.
            Response.End();
        }

        /// <summary>
        /// Returns a page of DDoS rows, using GetDdosReportsCount and GetDdosReportsTable in the
        /// same flow as the other two table actions.
        /// </summary>
        [HttpPost]
        public ActionResult DdosTable(ReportsFilter reportFilter)
        {
            try
            {
                // Calculate total record count.
                int recordCount = 0;
                // The count query runs only when GetCount is true. Otherwise the pager receives 0.
                if (reportFilter.GetCount == true)
                    recordCount = ReportsDbHelper.GetDdosReportsCount(reportFilter);

                // Set pagination values.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage); // Calculates the Start index for SQL limit
                // The page size is fixed by RecordsPerPage no matter what MaxRecords was posted,
                // so the client cannot request a larger window.
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = recordCount;

                return View(ReportsDbHelper.GetDdosReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
    }
}
