/*
 * Handles report administration and two tab-separated report downloads. Each CSV export writes a
 * header block from one ReportsFilter, then fetches rows in batches of CSVRecordsPerBatch by
 * moving that filter's StartIndex, and streams every row straight to Response. The settings
 * actions talk to a CGI endpoint over HTTP: a GET reads the current settings as XML into a
 * ReportSetting, and a POST sends the edited values as an XML form field and returns the text of
 * the reply. The remaining actions build view models, total the record counts of the chosen
 * modules against a 50000 limit, and delete reports or event log entries through ReportsDbHelper,
 * sometimes on a separate thread.
 */
using epswebapp.DBHelpers;
using epswebapp.Models;
using epswebapp.Resources;
using epswebapp.Util;
using epswebapp.ViewModels.Reports;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Xml;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        

        /// <summary>
        /// Streams the data-at-rest scan details as a tab-separated, quoted CSV attachment. The
        /// total comes from reportFilter.RecordCount as posted, not from a new count, and it sets
        /// both the "records found" line and the number of batches. For example, with 250000
        /// records and a batch size of 100000, the loop runs ceil(2.5) = 3 times, with StartIndex
        /// 0, 100000 and 200000.
        /// </summary>
        public void DlpODChartDetailsTableExportCSV(ReportsFilter reportFilter)
        {
            int recCount = 0;
            string group = "";
            string comp = "";
            string usr = "";

            // This value is trusted as the row total: if it is lower than the real count, the
            // later rows are never fetched.
            recCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recCount;

            // One StringWriter serves the whole export. The header lines build up in it and go out
            // in a single write, and in the row loop its buffer is emptied before each row so that
            // ToString returns only that row.
            var sw = new StringWriter();

            //  creating CSV file
            string attachment = "attachment; filename=" + "DataAtRestScan" + ".csv";
            // Clearing the headers and content first means the browser gets only the CSV
            // attachment, with no output buffered earlier in the request.
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            //  writing headers
            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.DataAtRestScanReport));
            var prdName = Common.EndpointSecurity;
            prdName = prdName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, prdName));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now)));
            // Doubling each quote escapes it inside a quoted field, so a"b becomes "a""b".
            // LoggedInUser must be non-null here because Replace is called on it directly.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            // Two empty quoted fields form a blank separator row between header sections.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.DataAtRestScan));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            // GroupId 0 selects every group, so the localized "All" label is shown instead of a
            // group name.
            if (reportFilter.GroupId == 0)
            {                
                group = Common.All;
            }
            else
            {               
                group = reportFilter.GroupName;
            }
            // A null or empty computer or user name means no filter, and both show as "All". This
            // also keeps comp and usr non-null for the Replace calls below.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                comp = Common.All;
            }
            else
            {
                comp = reportFilter.ComputerName;
            }
            if (reportFilter.UserName == "" || reportFilter.UserName == null)
            {
                usr = Common.All;
            }
            else
            {
                usr = reportFilter.UserName;
            }
            
            // The ?? guard covers a null GroupName when a non-zero GroupId was posted; comp and
            // usr need no such guard.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (group ?? "").Replace("\"", "\"\"")));            
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, comp.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.UserName, usr.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recCount));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // Column titles. Their order must match the seven placeholders of the row format
            // below, or values land under the wrong heading.
            sw.WriteLine("\"" + Common.ScanDateAndTime + "\"\t\""
                        + Common.EndpointName + "\"\t\""
                        + Common.UserName + "\"\t\""
                        + Common.IPAddress + "\"\t\""
                        + Common.Domain + "\"\t\""
                        + Common.FileType + "\"\t\""
                        + Common.FilePath + "\"");
                        
            //  flushing headers
            Response.Write(sw.ToString());
            // Flushing sends the header block to the client before the first database query, so
            // the download starts while the rows are still being read.
            Response.Flush();

            //  writing rows
            reportFilter.StartIndex = 0;
            // The batch count is the ceiling of recCount / CSVRecordsPerBatch, which gives 0
            // iterations when recCount is 0 and leaves only the header block.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;                  // 100,000 records per batch
                List<DataLossPrev> output;
                // A MatchedItemId of -1 selects the _forOther query, and any other value selects
                // the regular one. Both page through the same filter using StartIndex and
                // MaxRecords.
                if (reportFilter.MatchedItemId == -1)
                {
                    output = ReportsDbHelper.GetDlpODChartDetailsTable_forOther(reportFilter);
                }
                else
                {
                    output = ReportsDbHelper.GetDlpODChartDetailsTable(reportFilter);
                }
                
                StringBuilder sb;
                foreach (var entry in output)
                {
                    // Emptying the builder before each row matters: without it, each
                    // Response.Write would send every earlier row again.
                    sb = sw.GetStringBuilder();
                    sb.Remove(0, sb.Length);

                    // Every text column goes through Replace, so Client, ComputerName, Username,
                    // IPAddress, DomainName, FileType and FilePath must be non-null. The localized
                    // date is written without escaping.
                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"",                       
                                                entry.GetLocalizedIncidentDate(),
                                                entry.Client.ComputerName.Replace("\"", "\"\""),
                                                entry.Username.Replace("\"", "\"\""),
                                                entry.Client.IPAddress.Replace("\"", "\"\""),
                                                entry.Client.DomainName.Replace("\"", "\"\""),
                                                entry.FileType.Replace("\"", "\"\""),
                                                entry.FilePath.Replace("\"", "\"\"")
                ));

                    //  flushing rows
                    Response.Write(sw.ToString());
                    Response.Flush();
                }

                // StartIndex moves forward by exactly one batch size, so consecutive batches
                // neither overlap nor skip records.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Response.End ends the request once the CSV is written, so nothing else is added to
            // the download. In ASP.NET it does this by raising ThreadAbortException.
            Response.End();
        }
        //  Controller - Reports - ManageReport
        public ActionResult ManageReport()
        {
            //Get the Time Out Value
            ViewBag.TimeOutUrl = TimeOutUrl;

            // Returns the manage-reports page, with the session time-out URL passed through
            // ViewBag.
            return View();
        }

        //  Manage Settings
        public ActionResult ReportSettings(int? sessionId, double? random)
        {
            // Fills the dropdown lists, then loads the saved report settings from the CGI endpoint
            // with a GET. random and sessionId are passed through in the query string, and a null
            // value adds an empty string there. Any failure, from the request, a missing element
            // or non-numeric text, ends in the catch below.
            try
            {
                ReportSetting manageReportSetting = new ReportSetting();
                manageReportSetting.AutoDeleteReportDaysList = MyFormat.GetDeleteDaysList();
                manageReportSetting.AutoEmailReportsDaysList = MyFormat.GetEmailDaysList();
                manageReportSetting.DaysList = MyFormat.GetWeekLocalizedNameList();
                manageReportSetting.TimeList = MyFormat.GetTimeHourList();
                //Construct URL
                string url = MyFormat.getUrl("cgiurl") + "/cgi/rptmng.cgi?type=show&req=Settings&random=" + random + "&session=" + sessionId;

                //Clicking on Manage Report Submenu generates HTTP Get request
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";

                //Receive and Parse the HTTP GET response in XML format
                XmlDocument document = new XmlDocument();
                // A null XmlResolver stops LoadXml from resolving external DTDs or entities named
                // in the server's reply.
                document.XmlResolver = null;
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The whole body is read into a string before parsing, and the using blocks
                    // close the response, stream and reader even if the read fails.
                    document.LoadXml(reader.ReadToEnd());
                }

                // The absolute XPath needs a root element named ManageSettings. Any other root
                // gives null, and the first SelectSingleNode call below then throws into the
                // catch.
                XmlNode node = document.DocumentElement.SelectSingleNode("/ManageSettings");

                //Default Settings tab
                manageReportSetting.ChkAutoDeleteReport = Convert.ToInt32(node.SelectSingleNode("ChkDelRpt").InnerText);
                // Each setting is the InnerText of one child element, run through Convert.ToInt32,
                // so every element read here must be present and numeric. These element names
                // differ from the ones SaveSettings sends (for example ChkDelRpt here and
                // Chk_Del_Rpt there), so both sets must be kept in line with the endpoint
                // separately.
                manageReportSetting.AutoDeleteReportDay = Convert.ToInt32(node.SelectSingleNode("CmbDelRptDays").InnerText);
                manageReportSetting.ChkAutoEmailReports = Convert.ToInt32(node.SelectSingleNode("ChkRptMails").InnerText);
                manageReportSetting.AutoEmailReportsDay = Convert.ToInt32(node.SelectSingleNode("CmbRptEmailsDays").InnerText);
                // The e-mail list is the only value kept as raw text, without conversion.
                manageReportSetting.EmailAddress = node.SelectSingleNode("TxtEmailIds").InnerText;

                //Report Frequency
                manageReportSetting.DaysId = Convert.ToInt32(node.SelectSingleNode("CmbFreqDays").InnerText);
                manageReportSetting.TimeId = Convert.ToInt32(node.SelectSingleNode("CmbFreqTime").InnerText);

                //Event Log
                manageReportSetting.ServerReport = Convert.ToInt32(node.SelectSingleNode("ChkServer").InnerText);
                manageReportSetting.ClientReport = Convert.ToInt32(node.SelectSingleNode("ChkClient").InnerText);

                //Antivirus and Antimalware
                manageReportSetting.VirusScan = Convert.ToInt32(node.SelectSingleNode("ChkVirus").InnerText);
                // Mapping continues one element per module flag. Note that DataAtRestScan is read
                // from ChkDataLeakPrevOnDmnd further down.
                manageReportSetting.AntiMalware = Convert.ToInt32(node.SelectSingleNode("ChkAntimalware").InnerText);

                //Web Security
                manageReportSetting.WebSecurity = Convert.ToInt32(node.SelectSingleNode("ChkWebsec").InnerText);

                //Tune Up
                manageReportSetting.TuneUp = Convert.ToInt32(node.SelectSingleNode("ChkTuneup").InnerText);

                //Device Control
                manageReportSetting.DeviceControl = Convert.ToInt32(node.SelectSingleNode("ChkDevice").InnerText);

                //ApplicationControl
                manageReportSetting.ApplicationControl = Convert.ToInt32(node.SelectSingleNode("ChkAppCtrl").InnerText);

                //IDS/IPS
                manageReportSetting.IdsIps = Convert.ToInt32(node.SelectSingleNode("ChkIdsIps").InnerText);

                //Firewall
                manageReportSetting.Firewall = Convert.ToInt32(node.SelectSingleNode("ChkFirewall").InnerText);

                //Vulnerability Scan
                manageReportSetting.VulnScan = Convert.ToInt32(node.SelectSingleNode("ChkVulnScan").InnerText);

                //DataLeakPrevention
                manageReportSetting.DLP = Convert.ToInt32(node.SelectSingleNode("ChkDataLeakPrev").InnerText);

                //FileActivityMonitoring
                manageReportSetting.FAM = Convert.ToInt32(node.SelectSingleNode("ChkFileActMntr").InnerText);

                //AssetManagement
                manageReportSetting.AssetMgmt = Convert.ToInt32(node.SelectSingleNode("ChkAsset").InnerText);

                //DataAtRestScan
                manageReportSetting.DataAtRestScan = Convert.ToInt32(node.SelectSingleNode("ChkDataLeakPrevOnDmnd").InnerText);


                //Patch Management

                manageReportSetting.PatchMgmt = Convert.ToInt32(node.SelectSingleNode("ChkPatchManagement").InnerText);



                // The view gets the filled model, with the dropdown lists and the values from the
                // server together.
                return View(manageReportSetting);
            }
            catch (Exception exception)
            {
                // Every failure above, from the network, XML or number conversion, is logged and
                // then turned into an error result by MyFormat.SetAndReturnErrorResponseStatus.
                Filters.Log.Error(exception);
                return MyFormat.SetAndReturnErrorResponseStatus(exception);
            }
        }

        /// <summary>
        /// Saves the settings by POSTing them to the same CGI endpoint with type=save, and returns
        /// the text of the reply's Response element to the caller. There is no try/catch, so
        /// network, parsing and null-node exceptions pass to the MVC pipeline.
        /// </summary>
        [HttpPost]
        public string SaveSettings(ReportSetting reportSettings)
        {

            // RandomNumber and SessionId from the posted model go in the query string, just as in
            // the GET that loads the settings.
            string url = MyFormat.getUrl("cgiurl") + @"/cgi/rptmng.cgi?req=Settings&type=save"
                                        + "&random=" + reportSettings.RandomNumber
                                        + "&session=" + reportSettings.SessionId;

            //Clicking on save button in settings
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // The body built below is a single form field named xml. Its XML uses the
            // Chk_/Cmb_/Txt_ element names, and only the e-mail text passes through
            // SecurityElement.Escape, so characters such as < or & in it cannot break the
            // document.
            request.Method = "POST";

            //Create POST data and convert it to a byte array: the XML is the URL-encoded value of the form field xml.
            string postData = "xml=" + HttpUtility.UrlEncode("<ManageRpt><Settings>" +

                            "<Chk_Del_Rpt>" + reportSettings.ChkAutoDeleteReport + "</Chk_Del_Rpt>" +
                            "<Cmb_DelRpt_Days>" + reportSettings.AutoDeleteReportDay + "</Cmb_DelRpt_Days>" +
                            "<Chk_RptEmails>" + reportSettings.ChkAutoEmailReports + "</Chk_RptEmails>" +
                            "<Cmb_RptEmail_Days>" + reportSettings.AutoEmailReportsDay + "</Cmb_RptEmail_Days>" +
                            "<Txt_EmailID>" + SecurityElement.Escape(reportSettings.EmailAddress) + "</Txt_EmailID>" +
                            "<Cmb_Days>" + reportSettings.DaysId + "</Cmb_Days>" +
                            "<Cmb_Hours>" + reportSettings.TimeId + "</Cmb_Hours>" +
                            "<Chk_ServerRpt>" + reportSettings.ServerReport + "</Chk_ServerRpt>" +
                            "<Chk_ClientRpt>" + reportSettings.ClientReport + "</Chk_ClientRpt>" +
                            "<Chk_VirusScanRpt>" + reportSettings.VirusScan + "</Chk_VirusScanRpt>" +
                            "<Chk_AntimalwareRpt>" + reportSettings.AntiMalware + "</Chk_AntimalwareRpt>" +
                            "<Chk_WebSecRpt>" + reportSettings.WebSecurity + "</Chk_WebSecRpt>" +
                            "<Chk_TuneupRpt>" + reportSettings.TuneUp + "</Chk_TuneupRpt>" +
                            "<Chk_DeviceRpt>" + reportSettings.DeviceControl + "</Chk_DeviceRpt>" +
                            "<Chk_DLPRpt>" + reportSettings.DLP + "</Chk_DLPRpt>" +
                            "<Chk_DLPRptOnDmnd>" + reportSettings.DataAtRestScan + "</Chk_DLPRptOnDmnd>" +
                            "<Chk_AppRpt>" + reportSettings.ApplicationControl + "</Chk_AppRpt>" +
                            "<Chk_IDSRpt>" + reportSettings.IdsIps + "</Chk_IDSRpt>" +
                            "<Chk_FirewallRpt>" + reportSettings.Firewall + "</Chk_FirewallRpt>" +
                            "<Chk_VulnScanRpt>" + reportSettings.VulnScan + "</Chk_VulnScanRpt>" +
                            "<Chk_FileActMntrRpt>" + reportSettings.FAM + "</Chk_FileActMntrRpt>" +
                            "<Chk_AssetRpt>" + reportSettings.AssetMgmt + "</Chk_AssetRpt>" +
                            "<Chk_PatchScanRpt>" + reportSettings.PatchMgmt + "</Chk_PatchScanRpt>" +
                            "</Settings></ManageRpt>");

            // After UrlEncode the body is pure ASCII, so its UTF-8 byte count, used as
            // ContentLength, equals its character count.
            byte[] postByteArray = Encoding.UTF8.GetBytes(postData);

            // Set the ContentType property of the WebRequest.
            request.ContentType = "application/x-www-form-urlencoded";
            // Set the ContentLength property of the WebRequest.
            request.ContentLength = postByteArray.Length;

            // Get the request stream.
            using (Stream dataStream = request.GetRequestStream())
            {
                // Write the data to the request stream.
                dataStream.Write(postByteArray, 0, postByteArray.Length);
            }

            // The reply is URL-decoded before parsing, so the endpoint is expected to return
            // URL-encoded XML.
            string result;
            // Get the response and the stream containing content returned by the server, read through a
            // StreamReader; the using blocks close all three, also when the read fails.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                // Read the content.
                result = HttpUtility.UrlDecode(reader.ReadToEnd());
            }

            // Parse the Content and add in the model

            XmlDocument loadXmlDocument = new XmlDocument();
            // As in ReportSettings, a null resolver keeps DTDs and external entities in the reply
            // from being resolved.
            loadXmlDocument.XmlResolver = null;
            loadXmlDocument.LoadXml(result);
            // The root must be named Response. Otherwise node is null and reading InnerText
            // throws.
            XmlNode node = loadXmlDocument.DocumentElement.SelectSingleNode("/Response");

            // The caller gets the raw text of the Response element, and any meaning of that text
            // is left to the client.
            return node.InnerText;
        }

        //  Export Report
        public ActionResult ReportExport()
        {
            // Opens the export page with a default range covering the last seven days. AddDays(-6)
            // plus today counts both ends, so if today is the 10th, the range runs from the 4th to
            // the 10th.
            try
            {
                ExportSetting manageReportSetting = new ExportSetting();
                manageReportSetting.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6));  //Last 7 days
                manageReportSetting.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now);
                // The group dropdown is loaded from the database. A failure here goes to the
                // catch.
                manageReportSetting.GroupList = ReportsDbHelper.GetGroupList();

                return View(manageReportSetting);
            }
            catch (Exception exception)
            {
                Filters.Log.Error(exception);
                return MyFormat.SetAndReturnErrorResponseStatus(exception);
            }
        }
        /// <summary>
        /// Checks the record to export count
        /// </summary>
        /// <param name="exportSettings"></param>
        /// <returns></returns>
        public ActionResult CheckReportExportCount(ExportSetting exportSettings)
        {
            // Adds up the record counts of every module selected for export and returns JSON true
            // when the total is at most 50000, or false above it. For example, virus scan 30000
            // plus firewall 25000 gives 55000, so false.
            try
            {
                bool success = false;
                int count = 0;
                ReportsFilter reportFilter = new ReportsFilter();
                // When AllReports is 0, the user's date range, group and computer filter the
                // counts. Otherwise fixed values are used: both dates set to "01 Jan 1970", group
                // 0 and an empty computer name, and what they select is decided by the
                // ReportsDbHelper count queries.
                if (exportSettings.AllReports == 0)
                {
                    reportFilter.StartDate = exportSettings.StartDate;
                    reportFilter.EndDate = exportSettings.EndDate;
                    reportFilter.GroupId = exportSettings.GroupId;
                    reportFilter.ComputerName = exportSettings.ComputerName;
                }
                else
                {
                    reportFilter.StartDate = "01 Jan 1970";
                    reportFilter.EndDate = "01 Jan 1970";
                    reportFilter.GroupId = 0;
                    reportFilter.ComputerName = "";
                }

                //downloading individual Report
                if (exportSettings.ServerReport == 1)
                {
                    count = count + ReportsDbHelper.GetEventLogsReportsCount(reportFilter);
                }
                if (exportSettings.VirusScan == 1)
                {
                    count = count + ReportsDbHelper.GetVirusScanReportsCount(reportFilter);
                }
                if (exportSettings.AntiMalware == 1)
                {
                    count = count + ReportsDbHelper.GetAntiMalwareReportsCount(reportFilter);
                }
                if (exportSettings.WebSecurity == 1)
                {
                    count = count + ReportsDbHelper.GetWebSecurityReportsCount(reportFilter);
                }
                if (exportSettings.TuneUp == 1)
                {
                    count = count + ReportsDbHelper.GetTuneUpReportsCount(reportFilter);
                }
                if (exportSettings.DeviceControl == 1)
                {
                    count = count + ReportsDbHelper.GetDeviceControlReportsCount(reportFilter);
                }
                if (exportSettings.DLP == 1)
                {
                    count = count + ReportsDbHelper.GetDlpOnAccessScanCount(reportFilter);
                }
                if (exportSettings.DataAtRestScan == 1)
                {
                    count = count + ReportsDbHelper.GetDlpOnDemandScanCount(reportFilter);
                }
                // Application control adds up two sources, on-access events and installed
                // applications.
                if (exportSettings.ApplicationControl == 1)
                {
                    count = count + ReportsDbHelper.GetAppConOnAccessScanReportsCount(reportFilter);
                    count = count + ReportsDbHelper.GetAppConApplicationInstalledReportsCount(reportFilter);
                }
                // IDS/IPS adds up three sources: port scans, IPS events and DDoS events.
                if (exportSettings.IdsIps == 1)
                {
                    count = count + ReportsDbHelper.GetPortScanReportsCount(reportFilter);
                    count = count + ReportsDbHelper.GetIpsReportsCount(reportFilter);
                    count = count + ReportsDbHelper.GetDdosReportsCount(reportFilter);
                }
                if (exportSettings.Firewall == 1)
                {
                    count = count + ReportsDbHelper.GetFirewallReportsCount(reportFilter);
                }
                if (exportSettings.VulnScan == 1)
                {
                    count = count + ReportsDbHelper.GetVulnScanCount(reportFilter);
                }
                if (exportSettings.FAM == 1)
                {
                    count = count + ReportsDbHelper.GetFamReportsCount(reportFilter);
                }
                if (exportSettings.AssetMgmt == 1)
                {
                    // Asset management is counted twice on the same filter, with CategoryId 1 and
                    // then 2. CategoryId stays 2 afterwards, which would affect any count added
                    // after this one.
                    reportFilter.CategoryId = 1;        // Operating System
                    count = count + ReportsDbHelper.GetAssetMgmtReportsCount(reportFilter);
                    reportFilter.CategoryId = 2;        // Application
                    count = count + ReportsDbHelper.GetAssetMgmtReportsCount(reportFilter);
                }

                // The limit is inclusive: a total of exactly 50000 still returns true.
                if (count > 50000)
                {
                    success = false;
                }
                else
                {
                    success = true;
                }

                return Json(success);
            }
            catch (Exception exception)
            {
                Filters.Log.Error(exception);
                return MyFormat.SetAndReturnErrorResponseStatus(exception);
            }
        }

        //  Delete Report
        public ActionResult ReportDelete()
        {
            // Builds the delete page model with the same day list that ReportSettings uses for
            // auto-delete.
            DeleteSetting manageReportSetting = new DeleteSetting();
            manageReportSetting.DeleteReportDaysList = MyFormat.GetDeleteDaysList();

            return View(manageReportSetting);
        }
        [HttpPost]
        public bool ReportDeleteAction(DeleteSetting deleteSetting)
        {
            // When DeleteAllReports is true, the deletion runs on the request thread and finishes
            // before true is returned. Otherwise the database connection is checked first, so a
            // connection failure reaches the catch below, and then the deletion runs on a new
            // thread while true is returned at once.
            try
            {
                if (deleteSetting.DeleteAllReports == true)
                {
                    FnDeleteReportAsync(deleteSetting);
                }
                else
                {
                    ReportsDbHelper.CheckDatabaseConnection();
                    // Failures after this point happen on the worker thread, so the caller never
                    // sees them. They appear only in the log.
                    System.Threading.Thread workerThread = new System.Threading.Thread(delegate ()
                    {
                        // An exception on this thread would end the web process: it is logged instead.
                        try
                        {
                            FnDeleteReportAsync(deleteSetting);
                        }
                        catch (Exception exception)
                        {
                            Filters.Log.Error(exception);
                        }
                    });
                    //starting the thread
                    workerThread.Start();
                }

                // For the day-wise branch, true means only that the deletion thread started, not
                // that it finished.
                return true;
            }
            catch (Exception exception)
            {
                Filters.Log.Error(exception);
                // The error status is set on Response directly because this action returns a bool
                // and not an ActionResult.
                MyFormat.SetErrorResponseStatus(exception, Response);
                return false;
            }
        }
        /// <summary>
        /// Runs synchronously on whatever thread calls it. It deletes the reports and then adds an
        /// event log entry of type 1. If DeleteReports throws, no entry is written.
        /// </summary>
        private void FnDeleteReportAsync(DeleteSetting deleteSetting)
        {
            ReportsDbHelper.DeleteReports(deleteSetting);
            if (deleteSetting.DeleteAllReports == true)
            {
                // The message depends on the mode: the all-reports text takes only the user name,
                // while the day-wise text takes the number of days and then the user name.
                ReportsDbHelper.AddEventLog(1, string.Format(Common.EventLogAllReportsDeleted, deleteSetting.UserName));
            }
            else
            {
                ReportsDbHelper.AddEventLog(1, string.Format(Common.EventLogDaywiseReportsDeleted, deleteSetting.DeleteReportDays, deleteSetting.UserName));
            }
        }

        //  Salient Features
        public ActionResult ServerReport()
        {
            //Get the Time Out Value
            ViewBag.TimeOutUrl = TimeOutUrl;

            // Returns the server report page, with the session time-out URL in ViewBag.
            return View();
        }

        /// <summary>
        /// Builds the starting filter for the event log page, with the same seven-day default range
        /// that ReportExport uses.
        /// </summary>
        public ActionResult EventLogs()
        {
            ReportsFilter reportFilter = new ReportsFilter();
            reportFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6));  //Last 7 days
            reportFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now);

            List<KeyValuePair<string, int>> categoryList = new List<KeyValuePair<string, int>>();
            // Category ids 1 for Information and 2 for Error match the CategoryId tests in
            // EventLogsTableExportCSV. Any other id is labelled "All" there.
            categoryList.Add(new KeyValuePair<string, int>(Common.Information, 1));
            categoryList.Add(new KeyValuePair<string, int>(Common.Error, 2));
            reportFilter.CategoryList = categoryList;

            return View(reportFilter);
        }
        [HttpPost]
        public ActionResult EventLogsTable(ReportsFilter reportFilter)
        {
            try
            {
                // Counting happens only when GetCount is true. Otherwise TotalRecordCount is set
                // to 0 and only the page of rows is fetched.
                int recordCount = 0;
                if (reportFilter.GetCount == true)
                {
                    recordCount = ReportsDbHelper.GetEventLogsReportsCount(reportFilter);
                }
                // StartIndex comes from the page number and RecordsPerPage through
                // MyFormat.GetStartIndex, and MaxRecords limits the query to one page.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recordCount;

                return View(ReportsDbHelper.GetEventLogsReportsTable(reportFilter));
            }
            catch (Exception exception)
            {
                Filters.Log.Error(exception);
                return MyFormat.SetAndReturnErrorResponseStatus(exception);
            }
        }
        /// <summary>
        /// Exports event log entries as a tab-separated CSV in the same way as the data-at-rest
        /// export. It writes a header block with a BOM, flushes it, then fetches batches of
        /// CSVRecordsPerBatch, advancing StartIndex, and writes and flushes one row at a time. As
        /// there, the total is the posted RecordCount.
        /// </summary>
        public void EventLogsTableExportCSV(ReportsFilter reportFilter)
        {
            int recCount = 0;
            string categoryStr = "";
            string prdName = "";

            recCount = reportFilter.RecordCount;
            var sw = new StringWriter();

            //  creating CSV file
            string attachment = "attachment; filename=" + "EventLog" + ".csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            //  writing headers
            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.EventLogsReport));
            prdName = Common.EndpointSecurity;
            prdName = prdName + " - " + MyFormat.GetProductType(reportFilter.ProductType);            
            // Maps the category id to its label: 1 gives Information, 2 gives Error, and anything
            // else, including 0, gives All.
            if (reportFilter.CategoryId == 1)
            {
                categoryStr = Common.Information;
            }
            else if (reportFilter.CategoryId == 2)
            {
                categoryStr = Common.Error;
            }
            else
            {
                categoryStr = Common.All;
            }

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, prdName));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now)));
            // LoggedInUser must be non-null because Replace is called on it directly.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.EventLogs));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Category, categoryStr.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recCount));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // The three column titles must stay in the same order as the three-field row format
            // below.
            sw.WriteLine("\"" + Common.DateAndTime + "\"\t\""
                            + Common.Category + "\"\t\""
                            + Common.Message + "\"");
            //  flushing headers
            Response.Write(sw.ToString());
            // The header block goes out before the first query, so the download starts at once.
            Response.Flush();

            //  writing rows
            reportFilter.StartIndex = 0;
            // With a recCount of 0 the loop never runs, and the file holds only the header block.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recCount) / CSVRecordsPerBatch); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;                  // 100,000 records per batch
                // The batch takes all of the posted filters, with StartIndex and MaxRecords adding
                // the paging.
                var output = ReportsDbHelper.GetEventLogsReportsTable(reportFilter);
                StringBuilder sb;
                foreach (var entry in output)
                {
                    sb = sw.GetStringBuilder();
                    // The buffer is emptied so that each write sends only the current row.
                    sb.Remove(0, sb.Length);

                    // Category and Message must be non-null because both go through Replace. The
                    // date is written without escaping.
                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"",
                                                entry.GetLocalizedIncidentDate(),
                                                entry.Category.Replace("\"", "\"\""),
                                                entry.Message.Replace("\"", "\"\"")
                    ));

                    //  flushing rows
                    Response.Write(sw.ToString());
                    Response.Flush();
                }

                // StartIndex moves forward by one batch, so the next query continues where this
                // one stopped.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Ends the request after the last row, so nothing else is added to the downloaded
            // file.
            Response.End();
        }
        [HttpPost]
        public bool DeleteEventLogs(ReportsFilter reportFilter)
        {
            try
            {
                // Deletes the event log entries the filter selects, then adds an event of type 1
                // that records the date range and the user. Any exception returns false without
                // logging and without setting an error status, unlike the other actions here. If
                // the deletion throws, no log entry is added.
                ReportsDbHelper.DeleteEventLogs(reportFilter);
                ReportsDbHelper.AddEventLog(1, string.Format(Common.EventLogEntriesDeleted, reportFilter.StartDate, reportFilter.EndDate, reportFilter.UserName));

                return true;
            }
            catch
            {
                return false;
            }
        }

        
        /// <summary>
        /// Returns an EmptyResult when ReportsDbHelper.CheckDatabaseConnection succeeds, so the
        /// caller gets a success response with no body. A failure is logged and turned into an
        /// error result.
        /// </summary>
        public ActionResult CheckDatabaseConnection()
        {
            try
            {
                ReportsDbHelper.CheckDatabaseConnection();
                return new EmptyResult();
            }
            catch (Exception exception)
            {
                Filters.Log.Error(exception);
                return MyFormat.SetAndReturnErrorResponseStatus(exception);
            }
        }
    }
}
