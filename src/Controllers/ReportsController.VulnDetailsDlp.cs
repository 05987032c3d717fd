/*
 * Serves vulnerability-scan and data loss prevention (DLP) report pages and their CSV exports as
 * part of ReportsController. The filter-page actions build a ReportsFilter with a default
 * seven-day date range, the group list and fixed option lists, then return it to a view. The POST
 * table and chart actions take a filled filter back, set paging fields on it and pass
 * ReportsDbHelper results to views, logging any exception and returning an error result. The
 * export actions write tab-separated, quoted, UTF-16 text straight into Response, reusing one
 * StringWriter whose buffer is emptied between chunks. The DLP export pages through its rows in
 * batches by moving StartIndex and MaxRecords on the same filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using epswebapp.DBHelpers;
using epswebapp.Models;
using epswebapp.Filters;
using System.Web.Routing;
using epswebapp.Util;
using System.IO;
using epswebapp.ViewModels.Reports;
using System.Web.UI;
using epswebapp.Enums;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        #region VulnerabilityScan

        /// <summary>
        /// Returns one page of per-endpoint details for the vulnerability selected by rowId. The
        /// total count is taken from the caller, not queried here, so the view gets whatever count
        /// the client posts. Both rowId and that count are handed to the view through ViewBag.
        /// </summary>
        [HttpPost]
        public ActionResult VulnDetailsClient(ReportsFilter reportsFilter, int rowId, int count)
        {
            try
            {
                // The paging fields are written onto the filter, which then goes to the database
                // helper. MaxRecords is always one page of RecordsPerPage.
                reportsFilter.StartIndex = MyFormat.GetStartIndex(reportsFilter.PageNumber, RecordsPerPage);
                reportsFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = count;

                ViewBag.RowId = rowId;

                return View(ReportsDbHelper.GetVulnDetailsClient(reportsFilter, rowId));
            }
            catch (Exception e)
            {
                // A failure is logged and turned into an error result by MyFormat instead of
                // propagating, so the client still gets a response.
                Log.Error(e);

                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }

        /// <summary>
        /// Streams one vulnerability's details into the response as a CSV attachment and renders no
        /// view. The output goes out in order: a report header, then either endpoint fields or a
        /// date range depending on CategoryId, then the vulnerability fields, then list sections
        /// for products, platforms and reference links, and last the description.
        /// </summary>
        public void VulnDetailsExportCSV(ReportsFilter reportsFilter)
        {
            String productName = "";

            // One StringWriter is reused for every chunk. Its StringBuilder is emptied after each
            // Response.Write, so the next ToString holds only the new lines.
            StringWriter sw = new StringWriter();

            string attachment = "attachment; filename=VulnerabilityScan.csv";

            // Clearing headers and content first discards anything already buffered, so only the
            // attachment header and CSV content type are sent.
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Resources.Common.VulnerabilityScanReport));

            productName = Resources.Common.EndpointSecurity;
            // ProductType 1 selects the Business label. Any other value, including 0, gets the
            // Total label.
            if (reportsFilter.ProductType == 1)
                productName += " - " + Resources.Common.Business;
            else
                productName += " - " + Resources.Common.Total;

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ProductName, productName));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            // User-supplied text is escaped by doubling embedded double quotes, so a value like He
            // said "hi" is written as He said ""hi"" and stays inside its quoted field. Resource
            // strings are written unescaped.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedby, reportsFilter.LoggedInUser.Replace("\"", "\"\"")));
            // Two empty quoted fields form a blank separator row.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            sw.WriteLine(string.Format("\"{0}\"", Resources.Common.VulnerabilityScanDetailedReport));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            Response.Write(sw.ToString());
            // The header is flushed to the client before the vulnerability is fetched from the
            // database.
            Response.Flush();


            //Export data relevant to the Vulnerability
            Vulnerability vulnerabilityModel = ReportsDbHelper.GetVulnDetails(reportsFilter.RowId, reportsFilter.ClientId, reportsFilter.UserId);

            // Empties the buffer that already went out with the header. Without this, the next
            // Response.Write would send the header a second time.
            StringBuilder sb = sw.GetStringBuilder();
            sb.Remove(0, sb.Length);

            // For any CategoryId other than 3, the scan time, endpoint, OS, domain, user and scan
            // type come from the fetched model. For 3, the filter's start and end dates are
            // written instead, and no Client property is read.
            if (reportsFilter.CategoryId != 3)
            {
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ScanDateAndTime, vulnerabilityModel.GetLocalizedIncidentDate()));
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.EndpointName, vulnerabilityModel.Client.ComputerName.Replace("\"", "\"\"")));
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.OS, vulnerabilityModel.OS.Replace("\"", "\"\"")));
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Domain, vulnerabilityModel.Client.DomainName.Replace("\"", "\"\"")));
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.UserName, vulnerabilityModel.Client.Username.Replace("\"", "\"\"")));
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ScanType, vulnerabilityModel.ScanType.Replace("\"", "\"\"")));
            }
            else
            {
                // The dates are written exactly as the filter holds them, without quote escaping.
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.StartDate, reportsFilter.StartDate));
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.EndDate, reportsFilter.EndDate));
            }

            // These five vulnerability fields are written for every category.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.VulnerabilityID, vulnerabilityModel.CveId.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.VulnerabilityTitle, vulnerabilityModel.VulnerabilityTitle.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Severity, vulnerabilityModel.Severity.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.BaseMetrics, vulnerabilityModel.BaseMetrics.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Vendor, vulnerabilityModel.Vendor.Replace("\"", "\"\"")));

            Response.Write(sw.ToString());


            // Each list section clears the buffer, then writes its label row with an empty second
            // column. Each item follows with an empty first column, so items line up under the
            // label. An empty list yields only the label row.
            sb = sw.GetStringBuilder();
            sb.Remove(0, sb.Length);
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.AffectedProducts, ""));
            foreach (string AffectedProduct in vulnerabilityModel.AffectedProducts)
            {
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", AffectedProduct.Replace("\"", "\"\"")));
            }
            Response.Write(sw.ToString());

            sb = sw.GetStringBuilder();
            sb.Remove(0, sb.Length);
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.AffectedPlatforms, ""));
            foreach (string AffectedPlatform in vulnerabilityModel.AffectedPlatforms)
            {
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", AffectedPlatform.Replace("\"", "\"\"")));
            }
            Response.Write(sw.ToString());

            sb = sw.GetStringBuilder();
            sb.Remove(0, sb.Length);
            // The reference links and the description share one buffer and go out in a single
            // write.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ReferenceLinks, ""));
            foreach (string ReferenceLink in vulnerabilityModel.ReferenceLinks)
            {
                sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ReferenceLink.Replace("\"", "\"\"")));
            }

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Description, vulnerabilityModel.Description.Replace("\"", "\"\"")));

            Response.Write(sw.ToString());
            // Response.End stops further processing of the request after the final flush, so
            // nothing is appended after the CSV.
            Response.Flush();
            Response.End();
        }

        #endregion

        #region Dlp

        /// <summary>
        /// Builds the DLP filter page model: the default date range, the group list, the chart or
        /// tabular choice and five channel options.
        /// </summary>
        public ActionResult Dlp()
        {
            try
            {
                ReportsFilter reportsFilter;

                reportsFilter = new ReportsFilter();

                //Default Start Date and End Date
                reportsFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                // The range starts six days back and ends now, so it covers seven calendar days
                // including today. For example, viewed on the 10th it spans the 4th to the 10th.
                // Both ends are stored as localized date strings from MyFormat.
                reportsFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);

                reportsFilter.GroupList = ReportsDbHelper.GetGroupList();

                List<KeyValuePair<string, int>> reportTypeList = new List<KeyValuePair<string, int>>();
                reportTypeList.Add(new KeyValuePair<string, int>(Resources.Common.Chart, (int)e_ReportType.CHART));
                reportTypeList.Add(new KeyValuePair<string, int>(Resources.Common.Tabular, (int)e_ReportType.TABULAR));
                reportsFilter.ReportTypeList = reportTypeList;

                List<KeyValuePair<string, int>> channelList = new List<KeyValuePair<string, int>>();
                // Channel values are the ids the page posts back, with 0 as the All Channels
                // choice. Only Applications takes its value from ChannelType; the others are
                // literal numbers.
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.AllChannels, 0));
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.RemovableDevices, 1));
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.Applications, (int)ChannelType.Application));
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.NetworkShare, 3));
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.Clipboard, 4));
                reportsFilter.ChannelList = channelList;

                return View(reportsFilter);
            }
            catch (Exception e)
            {
                Log.Error(e);

                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }

        /// <summary>
        /// Same model as Dlp, except that the on-access channel list adds PrintScreen and
        /// PrinterActivity, for seven entries in total.
        /// </summary>
        public ActionResult DlpOnAccessScan()
        {
            try
            {
                ReportsFilter reportsFilter;

                reportsFilter = new ReportsFilter();

                //Default Start Date and End Date
                reportsFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                reportsFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);

                reportsFilter.GroupList = ReportsDbHelper.GetGroupList();

                List<KeyValuePair<string, int>> reportTypeList = new List<KeyValuePair<string, int>>();
                reportTypeList.Add(new KeyValuePair<string, int>(Resources.Common.Chart, (int)e_ReportType.CHART));
                reportTypeList.Add(new KeyValuePair<string, int>(Resources.Common.Tabular, (int)e_ReportType.TABULAR));
                reportsFilter.ReportTypeList = reportTypeList;

                List<KeyValuePair<string, int>> channelList = new List<KeyValuePair<string, int>>();
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.AllChannels, 0));
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.RemovableDevices, 1));
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.Applications, (int)ChannelType.Application));
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.NetworkShare, 3));
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.Clipboard, 4));
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.PrintScreen, 5));
                channelList.Add(new KeyValuePair<string, int>(Resources.Common.PrinterActivity, 6));
                reportsFilter.ChannelList = channelList;

                return View(reportsFilter);
            }
            catch (Exception e)
            {
                Log.Error(e);

                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }

        /// <summary>
        /// On-demand reports filter by content type rather than by channel, so this model carries a
        /// ContentTypeList and no channel list.
        /// </summary>
        public ActionResult DlpOnDemand()
        {
            try
            {
                ReportsFilter reportsFilter;

                reportsFilter = new ReportsFilter();

                //Default Start Date and End Date
                reportsFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                reportsFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);

                reportsFilter.GroupList = ReportsDbHelper.GetGroupList();

                List<KeyValuePair<string, int>> reportTypeList = new List<KeyValuePair<string, int>>();
                reportTypeList.Add(new KeyValuePair<string, int>(Resources.Common.Chart, (int)e_ReportType.CHART));
                reportTypeList.Add(new KeyValuePair<string, int>(Resources.Common.Tabular, (int)e_ReportType.TABULAR));
                reportsFilter.ReportTypeList = reportTypeList;

                List<KeyValuePair<string, int>> contentTypeList = new List<KeyValuePair<string, int>>();
                // 0 stands for All. The other two values are cast from
                // Constants.EnumProtectionType so they match that enum.
                contentTypeList.Add(new KeyValuePair<string, int>(Resources.Common.All, 0));
                contentTypeList.Add(new KeyValuePair<string, int>(Resources.Common.ConfidentialData, (int)Constants.EnumProtectionType.ConfidentialData));
                contentTypeList.Add(new KeyValuePair<string, int>(Resources.Common.UserDefinedDictionary, (int)Constants.EnumProtectionType.UserDefinedDict));
                reportsFilter.ContentTypeList = contentTypeList;

                return View(reportsFilter);
            }
            catch (Exception e)
            {
                Log.Error(e);

                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }

        /// <summary>
        /// Returns one page of on-access DLP rows. The total is queried only when the client sets
        /// GetCount; otherwise the view receives 0 as TotalRecordCount.
        /// </summary>
        [HttpPost]
        public ActionResult DlpOnAccessScanTable(ReportsFilter reportFilter)
        {
            try
            {
                int vCount = 0;

                // Get total count of records matching the filter criteria
                if (reportFilter.GetCount)
                {
                    vCount = ReportsDbHelper.GetDlpOnAccessScanCount(reportFilter);
                }

                // The page offset comes from MyFormat.GetStartIndex using PageNumber and
                // RecordsPerPage, and MaxRecords limits the query to one page.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = vCount;

                return View(ReportsDbHelper.GetDlpOnAccessScanTable(reportFilter));
            }
            catch (Exception e)
            {
                Log.Error(e);

                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }

        /// <summary>
        /// Streams every on-access DLP row that matches the filter as a CSV attachment. The row
        /// count is taken from the posted RecordCount rather than a fresh count query. That count
        /// is printed under Records Found and also decides how many batches are fetched.
        /// </summary>
        public void DlpOnAccessScanTableExportCSV(ReportsFilter reportFilter)
        {
            int vCount = 0;
            string productName = "";
            string group = "";
            string computerName = "";
            string userName = "";

            vCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = vCount;

            StringWriter sw = new StringWriter();
            string attachment = "attachment; filename=DataLossPrevention.csv";

            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            // After the byte order mark and title, a header block describes the filter: product,
            // generation time and user, date range, group, endpoint name and user name.
            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Resources.Common.DataLossPreventionReport));

            productName = Resources.Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType);

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ProductName, productName));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.ReportSummary, Resources.Common.DataLossPrevention));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            // A GroupId of 0 is shown as All. Otherwise the posted GroupName is used, and the
            // null-coalescing below turns a missing name into an empty field.
            if (reportFilter.GroupId == 0)
                group = Resources.Common.All;
            else
                group = reportFilter.GroupName;

            // Null and empty names both show as All, so Replace is never called on null for these
            // two values.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
                computerName = Resources.Common.All;
            else
                computerName = reportFilter.ComputerName;

            if (reportFilter.UserName == "" || reportFilter.UserName == null)
                userName = Resources.Common.All;
            else
                userName = reportFilter.UserName;

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.Group, (group ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.EndpointName, computerName.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.UserName, userName.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Resources.Common.RecordsFound, vCount));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));

            // These are the header columns. Their order must match the fourteen format arguments
            // of each data row below, where the Source column is filled from FilePath.
            sw.WriteLine("\"" + Resources.Common.DateAndTime
                + "\"\t\"" + Resources.Common.EndpointName
                + "\"\t\"" + Resources.Common.UserName
                + "\"\t\"" + Resources.Common.Domain
                + "\"\t\"" + Resources.Common.IPAddress
                + "\"\t\"" + Resources.Common.Source
                + "\"\t\"" + Resources.Common.ContentType
                + "\"\t\"" + Resources.Common.MatchedItem
                + "\"\t\"" + Resources.Common.Channel
                + "\"\t\"" + Resources.Common.ChannelDetails
                + "\"\t\"" + Resources.Common.Sender
                + "\"\t\"" + Resources.Common.Receiver
                + "\"\t\"" + Resources.Common.Subject
                + "\"\t\"" + Resources.Common.ActionTaken + "\"");
            Response.Write(sw.ToString());
            Response.Flush();

            // Paging restarts at the first record. Inside the loop, MaxRecords is set to the batch
            // size before each query.
            reportFilter.StartIndex = 0;

            // The batch count is the record count divided by CSVRecordsPerBatch, rounded up, and
            // converting to double first keeps the remainder. For example, 2,500 records with a
            // batch size of 1,000 give 3 batches at StartIndex 0, 1,000 and 2,000, while integer
            // division would give 2 and drop the last 500. A count of 0 runs no batches and leaves
            // only the header.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(vCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;

                List<DataLossPrev> reportData = ReportsDbHelper.GetDlpOnAccessScanTable(reportFilter);

                StringBuilder sb;
                foreach (DataLossPrev DlpOnAccessScanData in reportData)
                {
                    // The buffer is cleared before every row, so each Write sends exactly one
                    // line, and each row is flushed as soon as it is formatted.
                    sb = sw.GetStringBuilder();
                    sb.Remove(0, sb.Length);

                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7}\"\t\"{8}\"\t\"{9}\"\t\"{10}\"\t\"{11}\"\t\"{12}\"\t\"{13}\"",
                        DlpOnAccessScanData.GetLocalizedIncidentDate(),
                        DlpOnAccessScanData.Client.ComputerName.Replace("\"", "\"\""),
                        DlpOnAccessScanData.Username.Replace("\"", "\"\""),
                        DlpOnAccessScanData.Client.DomainName.Replace("\"", "\"\""),
                        DlpOnAccessScanData.Client.IPAddress.Replace("\"", "\"\""),
                        DlpOnAccessScanData.FilePath.Replace("\"", "\"\""),
                        DlpOnAccessScanData.ContentType.Replace("\"", "\"\""),
                        DlpOnAccessScanData.MatchedItem.Replace("\"", "\"\""),
                        DlpOnAccessScanData.ChannelType.Replace("\"", "\"\""),
                        DlpOnAccessScanData.ChannelDetails.Replace("\"", "\"\""),
                        DlpOnAccessScanData.Sender.Replace("\"", "\"\""),
                        DlpOnAccessScanData.Receiver.Replace("\"", "\"\""),
                        DlpOnAccessScanData.Subject.Replace("\"", "\"\""),
                        DlpOnAccessScanData.ActionTaken.Replace("\"", "\"\"")));

                    Response.Write(sw.ToString());
                    Response.Flush();
                }
                // Advances by the batch size, so the next query starts right after the rows just
                // written.
                reportFilter.StartIndex += reportFilter.MaxRecords;
            }

            // Ends the request once all batches are written, so no view result follows the CSV.
            Response.End();
        }

        /// <summary>
        /// Returns chart data for on-access DLP events from GetOnAccessChart. The selected
        /// ChannelId goes to the view through ViewBag alongside that data.
        /// </summary>
        [HttpPost]
        public ActionResult DlpOnAccessScanChart(ReportsFilter reportFilter)
        {
            try
            {
                ViewBag.ChannelId = reportFilter.ChannelId;

                return View(ReportsDbHelper.GetOnAccessChart(reportFilter));
            }
            catch (Exception e)
            {
                Log.Error(e);

                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }

        }

        /// <summary>
        /// On-demand counterpart of DlpOnAccessScanTable, with the same count-on-request and paging
        /// steps. It also hands ContentTypeId to the view through ViewBag.
        /// </summary>
        [HttpPost]
        public ActionResult DlpOnDemandScanTable(ReportsFilter reportFilter)
        {
            try
            {
                int vCount = 0;

                // Get total count of records matching the filter criteria
                if (reportFilter.GetCount)
                {
                    vCount = ReportsDbHelper.GetDlpOnDemandScanCount(reportFilter);
                }

                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = vCount;

                ViewBag.ContentTypeId = reportFilter.ContentTypeId;

                return View(ReportsDbHelper.GetDlpOnDemandScanTable(reportFilter));
            }
            catch (Exception e)
            {
                Log.Error(e);

                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }
        #endregion
    }
}
