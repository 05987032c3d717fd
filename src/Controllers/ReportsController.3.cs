using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Mvc;
using epswebapp.DBHelpers;
using epswebapp.Util;
using epswebapp.ViewModels.Reports;
using epswebapp.Resources;
using epswebapp.Models;
using epswebapp.Filters;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        #region FamActivityReport
        public void FamChartDetailsTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string strGroupName = "";
            string strComputerName = "";
            string strProductType = "";
            string strUserName = "";

            recordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            // This whole-count MaxRecords is replaced by CSVRecordsPerBatch before each fetch, so
            // rows are only ever read one batch at a time.
            reportFilter.MaxRecords = recordCount;

            StringWriter stringWrite = new StringWriter();
            string attachment = "attachment; filename=FileActivityMonitor.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            // UTF-16 output matches the byte order mark written at the start of the file; changing
            // one without the other garbles non-ASCII names.
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            // The byte order mark leads the first line so spreadsheet tools detect the UTF-16
            // encoding set on the response; it must stay the first character written.
            stringWrite.WriteLine('\uFEFF' + String.Format("\"{0}\"", Common.FileActivityMonitorReport));
            strProductType = Common.EndpointSecurity;
            strProductType = strProductType + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, strProductType));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now)));
            // Every value inside quotes has embedded quotes doubled, the CSV rule for quoted
            // fields, so a name containing a quote does not end the field early.
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.FileActivityMonitor));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            // Group id 0 stands for all groups, so the header shows All rather than a group name.
            if (reportFilter.GroupId == 0)
            {
                strGroupName = Common.All;
            }
            else
            {
                strGroupName = reportFilter.GroupName;
            }
            // Both null and empty mean no computer filter, and the header shows All instead of a
            // blank.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                strComputerName = Common.All;
            }
            else
            {
                strComputerName = reportFilter.ComputerName;
            }
            if (reportFilter.UserName == "" || reportFilter.UserName == null)
            {
                strUserName = Common.All;
            }
            else
            {
                strUserName = reportFilter.UserName;
            }

            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (strGroupName ?? "").Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, strComputerName.Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.UserName, strUserName.Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            stringWrite.WriteLine("\"" + Common.FileType + "\"" + '\t' + "\"" + Common.LocalDrive + "\"" + '\t' + "\"" + Common.RemovableDrive + "\"" + '\t' + "\"" + Common.NetworkDrive + "\"");

            // The header block is sent and flushed before any rows so the download starts while
            // later batches are still being fetched.
            Response.Write(stringWrite.ToString());
            Response.Flush();
            reportFilter.StartIndex = 0;

            // The batch count is the ceiling of RecordCount over CSVRecordsPerBatch, e.g. 2501
            // records at 1000 per batch gives 3 fetches. A RecordCount of zero runs no batch and
            // leaves only the header block.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / Convert.ToDouble(CSVRecordsPerBatch)); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<ChartSummary> chartSummaryTable = ReportsDbHelper.GetFamChartDetails(reportFilter);
                StringBuilder stringBuilder;

                foreach (ChartSummary chartSummary in chartSummaryTable)
                {
                    // The writer's buffer is emptied before each row so the following
                    // Response.Write sends only that row; without it every write would resend the
                    // header block and all earlier rows.
                    stringBuilder = stringWrite.GetStringBuilder(); //Clear buffer after every write
                    stringBuilder.Remove(0, stringBuilder.Length);

                    stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"",
                        chartSummary.FamFileExtention.Replace("\"", "\"\""),
                        chartSummary.RecordCount1,
                        chartSummary.RecordCount2,
                        chartSummary.RecordCount3
                        ));

                    Response.Write(stringWrite.ToString());
                    Response.Flush();
                }

                // StartIndex advances by the batch size after each fetch, so batch i starts at i *
                // CSVRecordsPerBatch; this must follow the row loop because GetFamChartDetails
                // reads StartIndex and MaxRecords from the same filter object.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Ending the response stops MVC from appending any view output after the CSV rows;
            // this method returns void because it writes straight to the response.
            Response.End();
        }

        [HttpGet]
        public ActionResult FamSummaryDetails(int userId, int clientId, int eventId, int locationId, String userName, String endpointName, int recordCount)
        {
            // These values are passed to the details view so its table requests can rebuild the
            // same filter; TotalRecordCount is taken from the caller rather than counted again.
            ViewBag.EventId = eventId;
            ViewBag.LocationId = locationId;
            ViewBag.ClientId = clientId;
            ViewBag.UserId = userId;
            ViewBag.UserName = userName;
            ViewBag.EndpointName = endpointName;
            ViewBag.TotalRecordCount = recordCount;
            return View();
        }

        [HttpPost]
        public ActionResult FamSummaryDetailsTable(ReportsFilter reportsFilter)
        {
            try
            {
                // The page number is turned into a row offset so the helper fetches only the
                // RecordsPerPage rows of the requested page.
                reportsFilter.StartIndex = MyFormat.GetStartIndex(reportsFilter.PageNumber, RecordsPerPage);
                reportsFilter.MaxRecords = RecordsPerPage;
                List<FileActivity> lstFileActicvityDetails = ReportsDbHelper.GetFamSummaryDetails(reportsFilter);

                return View(lstFileActicvityDetails);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        public void FamSummaryDetailsTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string strGroupName = "";
            string strComputerName = "";
            string strUserName = "";
            string strProductType = "";

            recordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCount;

            StringWriter stringWrite = new StringWriter();
            string attachment = "attachment; filename=FileActivityMonitor.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            // The byte order mark must be the first character of the file so the Unicode encoding
            // is recognised.
            stringWrite.WriteLine('\uFEFF' + String.Format("\"{0}\"", Common.FileActivityMonitorReport));
            strProductType =  Common.EndpointSecurity ;
            strProductType = strProductType + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, strProductType));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now)));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.FileActivityMonitor));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            if (reportFilter.GroupId == 0)
            {
                strGroupName = Common.All;
            }
            else
            {
                strGroupName = reportFilter.GroupName;
            }
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                strComputerName = Common.All;
            }
            else
            {
                strComputerName = reportFilter.ComputerName;
            }
            if (reportFilter.UserName == "" || reportFilter.UserName == null)
            {
                strUserName = Common.All;
            }
            else
            {
                strUserName = reportFilter.UserName;
            }

            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (strGroupName ?? "").Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, strComputerName.Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.UserName, strUserName.Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            stringWrite.WriteLine("\"" + Common.DateAndTime + "\"" + '\t' + "\"" + Common.Domain + "\"" + '\t' + "\"" + Common.FileName + "\"" + '\t' + "\"" + Common.Location + "\"" + '\t' + "\"" + Common.EventDetails + "\"");

            Response.Write(stringWrite.ToString());
            Response.Flush();
            reportFilter.StartIndex = 0;

            // Batch count is RecordCount divided by CSVRecordsPerBatch, rounded up, e.g. 2501 at
            // 1000 gives 3 fetches. RecordCount comes from the posted filter, not a fresh count,
            // so rows added since the page was loaded past that total are not exported.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / Convert.ToDouble(CSVRecordsPerBatch)); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<FileActivity> lstFileActicvityDetails = ReportsDbHelper.GetFamSummaryDetails(reportFilter);
                StringBuilder stringBuilder;

                foreach (FileActivity fileActivity in lstFileActicvityDetails)
                {
                    // Emptying the buffer here keeps each Response.Write down to the current row
                    // alone; the header block was already sent before the loop, so keeping it
                    // would duplicate output.
                    stringBuilder = stringWrite.GetStringBuilder(); //Clear buffer after every write
                    stringBuilder.Remove(0, stringBuilder.Length);

                    stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"",                    
                     fileActivity.GetLocalizedIncidentDate(),
                     fileActivity.Client.DomainName.Replace("\"", "\"\""),
                     fileActivity.FileName.Replace("\"", "\"\""),
                     fileActivity.Location.Replace("\"", "\"\""),
                     fileActivity.EventDetails.Replace("\"", "\"\"")
                        ));
                   

                    Response.Write(stringWrite.ToString());
                    Response.Flush();
                }

                // Advance the offset by one batch so the next fetch continues where this one
                // stopped; with 1000 per batch the starts are 0, 1000, 2000.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }

            Response.End();
        }
        #endregion FamActivityReport

        #region AntiMalwareReport
        public ActionResult AntiMalware()
        {
            try
            {
                ReportsFilter reportFilter = new ReportsFilter();
                // The default range covers seven days including today: six days back through now.
                reportFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6));
                reportFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now);
                reportFilter.GroupList = ReportsDbHelper.GetGroupList();

                List<KeyValuePair<string, int>> lstReportType = new List<KeyValuePair<string, int>>();
                // Report type values are 2 for chart and 1 for table; the view's selection depends
                // on these numbers.
                lstReportType.Add(new KeyValuePair<string, int>(Resources.Common.Chart, 2));
                lstReportType.Add(new KeyValuePair<string, int>(Resources.Common.Tabular, 1));
                reportFilter.ReportTypeList = lstReportType;

                return View(reportFilter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        [HttpPost]
        public JsonResult AntiMalwareChart(ReportsFilter reportsFilter)
        {
            try
            {
                var lstAntiMalwareChart = ReportsDbHelper.GetAntiMalwareReportsChart(reportsFilter);
                return Json(lstAntiMalwareChart);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MyFormat.SetErrorResponseStatus(ex, Response);
                // The response status is set from the exception before returning, so the client
                // sees the failure even though the body is only the number 500.
                return Json(500, JsonRequestBehavior.AllowGet);
            }
        }

        [HttpPost]
        public ActionResult AntiMalwareTable(ReportsFilter reportFilter)
        {
            try
            {
                int recordCount = 0;

                // When GetCount is false, TotalRecordCount is sent as 0; the page is expected to
                // keep the total it got from the first search.
                if (reportFilter.GetCount)//Get count only on search so that next page request would not run the count again.
                {
                    recordCount = ReportsDbHelper.GetAntiMalwareReportsCount(reportFilter);
                }

                // Offset and page size are set after the count query, so counting covers the whole
                // filtered set while the table gets one page.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recordCount;
                return View(ReportsDbHelper.GetAntiMalwareReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        public void AntiMalwareTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string strGroupName = "";
            string strComputerName = "";
            string strProductType = "";

            recordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCount;

            StringWriter stringWrite = new StringWriter();
            string attachment = "attachment; filename=AntiMalware.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");
            // Leading byte order mark lets the UTF-16 file open with the right encoding; keep it
            // first.
            stringWrite.WriteLine('\uFEFF' +String.Format("\"{0}\"", Common.AntiMalwareScanReport));
            strProductType = Common.EndpointSecurity;
            strProductType = strProductType + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ProductName, strProductType));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now)));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.AntiMalware));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));

            if (reportFilter.GroupId == 0)
            {
                strGroupName = Common.All;
            }
            else
            {
                strGroupName = reportFilter.GroupName;
            }
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                strComputerName = Common.All;
            }
            else
            {
                strComputerName = reportFilter.ComputerName;
            }

            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.Group, (strGroupName ?? "").Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, strComputerName.Replace("\"", "\"\"")));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));
            stringWrite.WriteLine(String.Format("\"{0}\"\t\"{1}\"", "", ""));

            stringWrite.WriteLine("\"" + Common.DateAndTime + "\"" + '\t' + "\"" + Common.EndpointName + "\"" + '\t' + "\"" + Common.Domain + "\"" + '\t' + "\"" + Common.NameOfMalware + "\"" + '\t' + "\"" + Common.TypeOfMalware + "\"" + '\t' + "\"" + Common.ActionTaken + "\"");

            Response.Write(stringWrite.ToString());
            Response.Flush();
            reportFilter.StartIndex = 0;

            // Batches are ceil(RecordCount / CSVRecordsPerBatch), e.g. 2501 at 1000 gives 3. The
            // count is the one posted by the client, so it bounds what is exported.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / Convert.ToDouble(CSVRecordsPerBatch)); i++)
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<AntiMalware> lstAntiMalwareDetails = ReportsDbHelper.GetAntiMalwareReportsTable(reportFilter);
                StringBuilder stringBuilder;

                foreach (AntiMalware antiMalware in lstAntiMalwareDetails)
                {
                    // The buffer is reset per row so each write carries a single line; otherwise
                    // the file would repeat the header and every earlier row, growing
                    // quadratically.
                    stringBuilder = stringWrite.GetStringBuilder(); //Clear buffer after every write
                    stringBuilder.Remove(0, stringBuilder.Length);

                    stringWrite.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"",
                                                antiMalware.GetLocalizedIncidentDate(),
                                                antiMalware.Client.ComputerName.Replace("\"", "\"\""),
                                                antiMalware.Client.DomainName.Replace("\"", "\"\""),
                                                antiMalware.MalwareName.Replace("\"", "\"\""),
                                                antiMalware.MalwareType.Replace("\"", "\"\""),
                                                antiMalware.ActionTaken.Replace("\"", "\"\"")
                                                ));

                    Response.Write(stringWrite.ToString());
                    Response.Flush();
                }

                // Next batch starts one batch size further on, e.g. 0, 1000, 2000 for 1000 per
                // batch.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }

            Response.End();
        }
        #endregion AntiMalwareReport

        #region FirewallReport
        public ActionResult FirewallMainPage()
        {
            try
            {
                return View();
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        public ActionResult Firewall()
        {
            try
            {
                ReportsFilter reportFilter = new ReportsFilter();
                // Seven-day default window: today and the six days before it.
                reportFilter.StartDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now.AddDays(-6));
                reportFilter.EndDate = MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now);
                reportFilter.GroupList = ReportsDbHelper.GetGroupList();

                List<KeyValuePair<string, int>> lstReportType = new List<KeyValuePair<string, int>>();
                lstReportType.Add(new KeyValuePair<string, int>(Resources.Common.Chart, 2));
                lstReportType.Add(new KeyValuePair<string, int>(Resources.Common.Tabular, 1));
                reportFilter.ReportTypeList = lstReportType;

                return View(reportFilter);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        [HttpPost]
        public ActionResult FirewallTable(ReportsFilter reportFilter)
        {
            try
            {
                int recordCount = 0;

                // On page requests without GetCount the view receives 0 as the total, so the
                // caller must keep the count from the initial search.
                if (reportFilter.GetCount)//Get count only on search so that next page request would not run the count again.
                {
                    recordCount = ReportsDbHelper.GetFirewallReportsCount(reportFilter);
                }

                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = recordCount;
                return View(ReportsDbHelper.GetFirewallReportsTable(reportFilter));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        #endregion FirewallReport

    }
}
