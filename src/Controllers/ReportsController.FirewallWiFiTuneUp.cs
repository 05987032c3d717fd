/*
 * Serves the firewall, Wi-Fi, tune-up and device control parts of the reports controller. The page
 * actions fill a ReportsFilter with defaults and option lists for their views, the POST actions
 * return a page of table rows or chart data from ReportsDbHelper, and the three export actions
 * stream a tab-separated report straight into the HTTP response. Each export writes a metadata
 * header built from the filter, then pages through the data CSVRecordsPerBatch rows at a time. It
 * does this by advancing StartIndex on the same ReportsFilter instance, so the filter is changed
 * while the export runs. Text from the filter or the database is passed through CsvCell before it
 * is placed between quotes.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Mvc;
using epswebapp.DBHelpers;
using epswebapp.Util;
using epswebapp.Models;
using epswebapp.Resources;
using epswebapp.ViewModels.Reports;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.IO;
using epswebapp.Filters;
using epswebapp.Enums;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        #region "FireWall"

        /// <summary>
        /// Prepares one field for placing between double quotes in an export line. Embedded quotes
        /// are doubled, and a value starting with a formula-trigger character gets a leading
        /// apostrophe. For example, say "hi" becomes say ""hi"", and =SUM(A1) becomes '=SUM(A1).
        /// </summary>
        private static string CsvCell(string value)
        {
            // Doubling comes first, so the apostrophe check sees the final text; a value starting
            // with a quote is unaffected by either step.
            string _escaped = value.Replace("\"", "\"\"");
            // The length test lets an empty string pass through unchanged. Only the first
            // character is inspected, so a later = or + stays as is.
            if (_escaped.Length > 0 && "=+-@\t\r".IndexOf(_escaped[0]) >= 0)
            {
                // The apostrophe makes spreadsheet programs show the cell as text instead of
                // evaluating it as a formula.
                _escaped = "'" + _escaped;
            }
            return _escaped;
        }

        /// <summary>
        /// Writes the firewall report as a download. The metadata lines come first, then a column
        /// header, then one line per record fetched in batches. The request is ended when done, so
        /// no view or other result follows.
        /// </summary>
        public void FirewallTableExportCSV(ReportsFilter reportFilter)
        {
            int _totalRecordCount = 0;
            string _group = "", _computer = "", _user = "";

            // The row total comes from RecordCount in the posted filter rather than from a fresh
            // count query. It drives both the "records found" line and the number of batches
            // fetched.
            _totalRecordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = _totalRecordCount;

            // This writer is reused as a one-line buffer: it is cleared before each data row so
            // that ToString yields only that row.
            StringWriter _httpResponseBody = new StringWriter();
            string _contentDisposition = "attachment; filename=FireWall.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", _contentDisposition);
            Response.ContentType = "text/csv";
            // Encoding.Unicode is UTF-16 little-endian. With the U+FEFF written at the very start,
            // spreadsheet programs can detect the encoding.
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // The byte-order mark must be the first character of the body, so it is prepended to
            // the title line only.
            _httpResponseBody.WriteLine("\uFEFF" + String.Format("\"{0}\"", Common.FirewallReport));

            string _productName = Common.EndpointSecurity;
            // The product line is not passed through CsvCell, since it is built from resource text
            // and MyFormat output rather than from posted values.
            _productName = _productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);

            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, _productName));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            // LoggedInUser comes from the posted filter, so it is escaped like the other filter
            // values.
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, CsvCell(reportFilter.LoggedInUser)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.Firewall));
            // Start and end dates are joined with a hyphen, e.g. "01/02/2024-01/08/2024", and
            // escaped as one cell.
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, CsvCell(reportFilter.StartDate + "-" + reportFilter.EndDate)));

            // A GroupId of 0 means no group filter, so the label shows the localized "All" rather
            // than GroupName.
            if (reportFilter.GroupId == 0)
            {
                _group = Common.All;
            }
            else
            {
                _group = reportFilter.GroupName;
            }

            // An empty or null computer name both mean no filter and are shown as "All"; the user
            // name below follows the same rule.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                _computer = Common.All;
            }
            else
            {
                _computer = reportFilter.ComputerName;
            }

            if (reportFilter.UserName == "" || reportFilter.UserName == null)
            {
                _user = Common.All;
            }
            else
            {
                _user = reportFilter.UserName;
            }

            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, CsvCell(_group)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, CsvCell(_computer)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.UserName, CsvCell(_user)));
            // The count is an int and goes out unescaped.
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, _totalRecordCount));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            // The column order here must match the field order in the row format below, nine
            // columns in both.
            _httpResponseBody.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.UserName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.LocalIp + "\"\t\"" + Common.RemoteIp + "\"\t\"" + Common.Protocol + "\"\t\"" + Common.Direction + "\"\t\"" + Common.FirewallLevel + "\"");

            // The header block is sent and flushed before any row query runs, so the client starts
            // receiving the file right away.
            Response.Write(_httpResponseBody.ToString());
            Response.Flush();

            // Paging restarts at zero regardless of the value set earlier, and each batch then
            // moves it forward.
            reportFilter.StartIndex = 0;
            // The batch count is rounded up. With 250 records and a batch size of 100,
            // Math.Ceiling(2.5) gives 3 batches, starting at 0, 100 and 200. A count of 0 runs no
            // batch and the file holds only the header.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(_totalRecordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<Firewall> _firewalls = ReportsDbHelper.GetFirewallReportsTable(reportFilter);

                foreach (Firewall f in _firewalls)
                {
                    // Emptying the underlying StringBuilder drops the header and the previous row,
                    // so each Response.Write sends exactly one new line.
                    StringBuilder _stringBuilder = _httpResponseBody.GetStringBuilder();
                    _stringBuilder.Remove(0, _stringBuilder.Length);

                    // Each field is wrapped in quotes and separated by tabs. The incident date
                    // comes from the record's own localizing method and is not passed through
                    // CsvCell.
                    _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7}\"\t\"{8}\"",
                        f.GetLocalizedIncidentDate(), CsvCell(f.Client.ComputerName), CsvCell(f.Client.Username), CsvCell(f.Client.DomainName),
                        CsvCell(f.LocalIp), CsvCell(f.RemoteIp), CsvCell(f.Protocol), CsvCell(f.Direction),
                        CsvCell(f.FirewallLevel)));
                    // Each row is written and flushed as soon as it is formatted, so the full
                    // report is never held in memory.
                    Response.Write(_httpResponseBody.ToString());
                    Response.Flush();
                }

                // MaxRecords was set to CSVRecordsPerBatch above, so StartIndex advances by one
                // batch even if the last batch returned fewer rows.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }

            // Response.End stops further processing of the request after the streamed body.
            Response.End();
        }

        #endregion

        #region "WiFi"

        /// <summary>
        /// Builds the Wi-Fi report page model with default dates, the group list and the
        /// chart/tabular choice. Any failure is logged and turned into an error response by
        /// MyFormat.
        /// </summary>
        public ActionResult WiFi()
        {
            try
            {
                ReportsFilter reportsFilter = new ReportsFilter();
                // AddDays(-6) through today covers seven calendar days including the current one.
                reportsFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                reportsFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);
                // The group list is loaded from the database on every page load.
                reportsFilter.GroupList = ReportsDbHelper.GetGroupList();

                // Each pair maps a localized label to the integer value of e_ReportType, which the
                // posted filter later carries back.
                List<KeyValuePair<string, int>> _reoportTypeList = new List<KeyValuePair<string, int>>();
                _reoportTypeList.Add(new KeyValuePair<string, int>(Common.Chart, (int)e_ReportType.CHART));
                _reoportTypeList.Add(new KeyValuePair<string, int>(Common.Tabular, (int)e_ReportType.TABULAR));
                reportsFilter.ReportTypeList = _reoportTypeList;

                return View(reportsFilter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Returns one page of Wi-Fi rows for the table view, along with the total count when it is
        /// requested.
        /// </summary>
        [HttpPost]
        public ActionResult WiFiTable(ReportsFilter reportFilter)
        {
            try
            {
                // Get counts of the table and pass to view
                int _totalRecordCount = 0;
                // The count query runs only when GetCount is set; otherwise
                // ViewBag.TotalRecordCount stays 0. A caller fetching a later page therefore must
                // keep the total it received earlier.
                if (reportFilter.GetCount)
                {
                    _totalRecordCount = ReportsDbHelper.GetWiFiReportsCount(reportFilter);
                }
                // Converts the 1-based page request into a row offset via MyFormat.GetStartIndex,
                // with a fixed page size of RecordsPerPage.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;

                // Add total count to view

                ViewBag.TotalRecordCount = _totalRecordCount;

                // Get the data
                List<WiFi> wifis = ReportsDbHelper.GetWiFiReportsTable(reportFilter);

                return View(wifis);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Same streaming CSV layout as the firewall export, with Wi-Fi columns. The product line
        /// uses MyFormat.GetProductType, as the firewall export does.
        /// </summary>
        public void WiFiTableExportCSV(ReportsFilter reportFilter)
        {
            // As in the firewall export, the posted RecordCount sets both the "records found" line
            // and the number of batches.
            int _totalRecordCount = 0;
            string _group = "", _computer = "", _user = "";

            _totalRecordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = _totalRecordCount;

            StringWriter _httpResponseBody = new StringWriter();
            string _contentDisposition = "attachment; filename=MonitorWiFi.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", _contentDisposition);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // Different title, summary text and file name, but the same byte-order-mark and
            // metadata lines in the same order.
            _httpResponseBody.WriteLine("\uFEFF" + String.Format("\"{0}\"", Common.MonitorWiFiNetworkReport));

            string _productName = Common.EndpointSecurity;
            _productName = _productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);

            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, _productName));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, CsvCell(reportFilter.LoggedInUser)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.MonitorWiFiNetwork));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, CsvCell(reportFilter.StartDate + "-" + reportFilter.EndDate)));

            if (reportFilter.GroupId == 0)
            {
                _group = Common.All;
            }
            else
            {
                _group = reportFilter.GroupName;
            }

            // An empty or null computer or user filter is printed as "All", as in the firewall
            // export.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                _computer = Common.All;
            }
            else
            {
                _computer = reportFilter.ComputerName;
            }

            if (reportFilter.UserName == "" || reportFilter.UserName == null)
            {
                _user = Common.All;
            }
            else
            {
                _user = reportFilter.UserName;
            }

            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, CsvCell(_group)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, CsvCell(_computer)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.UserName, CsvCell(_user)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, _totalRecordCount));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            // Seven columns; this order must stay in step with the seven format slots in the row
            // line below.
            _httpResponseBody.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.UserName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.WiFiName + "\"\t\"" + Common.PhysicalAddress + "\"\t\"" + Common.Events + "\"");

            Response.Write(_httpResponseBody.ToString());
            Response.Flush();

            reportFilter.StartIndex = 0;
            // The same rounded-up batch loop; a zero count writes only the header.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(_totalRecordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<WiFi> _wifis = ReportsDbHelper.GetWiFiReportsTable(reportFilter);

                foreach (WiFi m in _wifis)
                {
                    StringBuilder _stringBuilder = _httpResponseBody.GetStringBuilder();
                    _stringBuilder.Remove(0, _stringBuilder.Length);

                    // The user column here reads UserName on the Wi-Fi record itself, whereas
                    // computer and domain come from its Client.
                    _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"",
                        m.GetLocalizedIncidentDate(), CsvCell(m.Client.ComputerName), CsvCell(m.UserName), CsvCell(m.Client.DomainName),
                        CsvCell(m.WiFiName), CsvCell(m.PhysicalAddress), CsvCell(m.EventDescription)));
                    Response.Write(_httpResponseBody.ToString());
                    Response.Flush();
                }

                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }

            Response.End();
        }
        #endregion

        #region "TuneUp"

        /// <summary>
        /// Builds the tune-up page model. Unlike the Wi-Fi and device control pages, no default
        /// date range is set.
        /// </summary>
        public ActionResult TuneUp()
        {
            try
            {
                // StartDate and EndDate are left at whatever ReportsFilter initializes them to.
                ReportsFilter reportsFilter = new ReportsFilter();
                reportsFilter.GroupList = ReportsDbHelper.GetGroupList();

                List<KeyValuePair<string, int>> _reoportTypeList = new List<KeyValuePair<string, int>>();
                _reoportTypeList.Add(new KeyValuePair<string, int>(Common.Chart, (int)e_ReportType.CHART));
                _reoportTypeList.Add(new KeyValuePair<string, int>(Common.Tabular, (int)e_ReportType.TABULAR));
                reportsFilter.ReportTypeList = _reoportTypeList;

                return View(reportsFilter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Returns chart data as JSON for a POST. On failure, the error status is written to
        /// Response and the JSON body is the number 500, so the client should check the HTTP
        /// status.
        /// </summary>
        [HttpPost]
        public JsonResult TuneUpChart(ReportsFilter reportsFilter)
        {
            try
            {
                return Json(ReportsDbHelper.GetTuneUpReportsChart(reportsFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // This overload sets the status on the current Response instead of returning a
                // result, because the action must still return a JsonResult.
                MyFormat.SetErrorResponseStatus(ex, Response);
                return Json(500, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Returns one page of tune-up rows for the table view; GetCount and paging work as in
        /// WiFiTable.
        /// </summary>
        [HttpPost]
        public ActionResult TuneUpTable(ReportsFilter reportsFilter)
        {
            try
            {
                int _totalRecordCount = 0;
                if (reportsFilter.GetCount)
                {
                    _totalRecordCount = ReportsDbHelper.GetTuneUpReportsCount(reportsFilter);
                }
                reportsFilter.StartIndex = MyFormat.GetStartIndex(reportsFilter.PageNumber, RecordsPerPage);
                reportsFilter.MaxRecords = RecordsPerPage;

                ViewBag.TotalRecordCount = _totalRecordCount;

                return View(ReportsDbHelper.GetTuneUpReportsTable(reportsFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Streams the tune-up export. Its header has no date range, computer or user lines, only
        /// the group and the record count, and its rows have five columns.
        /// </summary>
        public void TuneUpTableExportCSV(ReportsFilter reportFilter)
        {
            int _totalRecordCount = 0;
            string _group = "";

            // The row total again comes from the posted RecordCount and sets the number of batches
            // fetched.
            _totalRecordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = _totalRecordCount;

            StringWriter _httpResponseBody = new StringWriter();
            string _contentDisposition = "attachment; filename=TuneUp.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", _contentDisposition);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            _httpResponseBody.WriteLine("\uFEFF" + String.Format("\"{0}\"", Common.TuneupReport));

            string _productName = Common.EndpointSecurity;
            _productName = _productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);

            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, _productName));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, CsvCell(reportFilter.LoggedInUser)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));
            // The date-range line is left out here, so the group line comes straight after the
            // summary.
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.Tuneup));

            if (reportFilter.GroupId == 0)
            {
                _group = Common.All;
            }
            else
            {
                _group = reportFilter.GroupName;
            }

            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, CsvCell(_group)));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, _totalRecordCount));
            _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            // Five columns, matching the five fields written for each TuneUp row below.
            _httpResponseBody.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.TuneupStatus + "\"\t\"" + Common.LastPerformed + "\"");

            Response.Write(_httpResponseBody.ToString());
            Response.Flush();

            reportFilter.StartIndex = 0;
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(_totalRecordCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<TuneUp> _tuneups = ReportsDbHelper.GetTuneUpReportsTable(reportFilter);

                foreach (TuneUp t in _tuneups)
                {
                    StringBuilder _stringBuilder = _httpResponseBody.GetStringBuilder();
                    _stringBuilder.Remove(0, _stringBuilder.Length);

                    // LastPerformed is escaped as text, while the incident date uses the record's
                    // own localized formatting.
                    _httpResponseBody.WriteLine(String.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"",
                        t.GetLocalizedIncidentDate(), CsvCell(t.Client.ComputerName), CsvCell(t.Client.DomainName),
                        CsvCell(t.TuneUpStatus), CsvCell(t.LastPerformed)));
                    Response.Write(_httpResponseBody.ToString());
                    Response.Flush();
                }

                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }

            Response.End();
        }

        #endregion

        #region "DevectControl"
        /// <summary>
        /// Builds the device control page model, with the same seven-day default range as the Wi-Fi
        /// page plus a list of device types for filtering.
        /// </summary>
        public ActionResult DeviceControl()
        {
            try
            {
                ReportsFilter reportsFilter = new ReportsFilter();
                reportsFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6), false);
                reportsFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false);
                reportsFilter.GroupList = ReportsDbHelper.GetGroupList();
                // The device type list comes from MyFormat rather than the database, unlike the
                // group list.
                reportsFilter.DeviceTypeList = MyFormat.GetDeviceTypeList();

                List<KeyValuePair<string, int>> _reoportTypeList = new List<KeyValuePair<string, int>>();
                _reoportTypeList.Add(new KeyValuePair<string, int>(Common.Chart, (int)e_ReportType.CHART));
                _reoportTypeList.Add(new KeyValuePair<string, int>(Common.Tabular, (int)e_ReportType.TABULAR));
                reportsFilter.ReportTypeList = _reoportTypeList;

                return View(reportsFilter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Returns two summary lists for the same filter, wrapped in an outer list for one view.
        /// </summary>
        [HttpPost]
        public ActionResult DeviceControlChartSummary(ReportsFilter reportsFilter)
        {
            try
            {
                List<List<ViewModels.Reports.ReportChartSummary>> _reportSummary =
                    new List<List<ViewModels.Reports.ReportChartSummary>>();
                // The two lists are told apart only by position: Summary1 is at index 0 and
                // Summary2 at index 1.
                _reportSummary.Add(ReportsDbHelper.GetDeviceControlSummary1(reportsFilter));
                _reportSummary.Add(ReportsDbHelper.GetDeviceControlSummary2(reportsFilter));

                return View(_reportSummary);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Passes the device control chart data to its view; failures are logged and turned into an
        /// error response, as in the other actions.
        /// </summary>
        [HttpPost]
        public ActionResult DeviceControlChart(ReportsFilter reportsFilter)
        {
            try
            {
                return View(ReportsDbHelper.GetDeviceControlReportsChart(reportsFilter));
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
