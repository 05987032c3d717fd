/*
 * Streams patch management reports to the browser as downloadable tab-separated text files with a
 * .csv name, encoded as UTF-16 with a leading byte order mark. Both actions clear the response,
 * set attachment headers and write a block of quoted label/value metadata rows before the data.
 * The all-records export then fetches rows from ReportsDbHelper in fixed-size pages and flushes
 * each row as it goes. The details export looks up one patch and writes all its fields in a single
 * response write. Free-text values have their double quotes doubled so each stays inside its
 * quoted cell, and each action ends the response itself rather than returning a view.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using epswebapp.ViewModels.Reports;
using epswebapp.DBHelpers;
using System.Text;
using epswebapp.Resources;
using epswebapp.Util;
using epswebapp.Filters;
using epswebapp.Models;
using System.IO;

namespace epswebapp.Controllers
{
    public partial class ReportsController : Controller
    {
        /// <summary>
        /// Set once per controller instance, when the controller is constructed, from
        /// MyFormat.getUrl with the key "timeouturl".
        /// </summary>
        private string TimeOutUrl = MyFormat.getUrl("timeouturl");

        /// <summary>
        /// The caller supplies RecordCount in the filter, and it decides both the count shown in
        /// the header and how many pages are fetched. The filter object is changed in place,
        /// because StartIndex and MaxRecords are overwritten as paging goes on.
        /// </summary>
        public void  PMAllRecordsTableExportCSV(ReportsFilter reportFilter)
        {
            int recordCount = 0;
            string groupNameDefault = "";
            string machineNameDefault = "";
            string patchStatusDefault = "";
            string severityDefault = "";
            string reportTypeDefault = "";

            recordCount = reportFilter.RecordCount;
            reportFilter.StartIndex = 0;
            reportFilter.MaxRecords = recordCount;

            // One writer serves first for the header block and then for each data row, and its
            // buffer is emptied before each row.
            StringWriter sw = new StringWriter();

            string attachmentFile = "attachment; filename=PatchManagement.csv";
            // Clearing buffered output and headers first means only this file's bytes and headers
            // reach the client.
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachmentFile);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.PatchManagementReport));
            string productName = Common.EndpointSecurity;
            productName = productName + " - " + MyFormat.GetProductType(reportFilter.ProductType);
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));

            // Doubling quotes keeps a user name such as a"b inside one cell, written as "a""b".
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            // Two empty quoted cells act as a blank separator row between sections.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));
            // A GroupId of 0 means no group filter, so the localized All label is shown instead of
            // a group name.
            if (reportFilter.GroupId == 0)
            {
                groupNameDefault = Common.All;
            }
            else
            {
                groupNameDefault = reportFilter.GroupName;
            }
            // Null and empty are both treated as no endpoint filter.
            if (reportFilter.ComputerName == "" || reportFilter.ComputerName == null)
            {
                machineNameDefault = Common.All;
            }
            else
            {
                machineNameDefault = reportFilter.ComputerName;
            }
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupNameDefault ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, machineNameDefault.Replace("\"", "\"\"")));
            // -1 means no status filter, and any value other than -1 and MISSING is labelled
            // Installed.
            if (-1 == reportFilter.PatchStatus)
            {
                patchStatusDefault = Common.All;
            }
            else if (reportFilter.PatchStatus == (Int32)Constants.PATCH_STATUS.MISSING)
            {
                patchStatusDefault = Common.Missing;
            }
            else
            {
                patchStatusDefault = Common.Installed;
            }
            // -1 means no severity filter, and a value that matches none of the four known levels
            // falls through to Unspecified.
            if (-1 == reportFilter.SeverityId)
            {
                severityDefault = Common.All;
            }
            else if (reportFilter.SeverityId == (Int32)Constants.SEVERITY.LOW)
            {
                severityDefault = Common.Low;
            }
            else if ((Int32)Constants.SEVERITY.MODERATE == reportFilter.SeverityId)
            {
                severityDefault = Common.Moderate;
            }
            else if ((Int32)Constants.SEVERITY.IMPORTANT == reportFilter.SeverityId)
            {
                severityDefault = Common.Important;
            }
            else if ((Int32)Constants.SEVERITY.CRITICAL == reportFilter.SeverityId)
            {
                severityDefault = Common.Critical;
            }
            else
            {
                severityDefault = Common.Unspecified;
            }
            // 0 shows All, 1 shows ClientWise, and any other value shows PatchWise.
            if (reportFilter.ReportType == 0)
            {
                reportTypeDefault = Common.All;
            }
            else if (1 == reportFilter.ReportType)
            {
                reportTypeDefault = Common.ClientWise;
            }
            else
            {
                reportTypeDefault = Common.PatchWise;
            }
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.PatchStatus, patchStatusDefault.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Severity, severityDefault.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportType, reportTypeDefault.Replace("\"", "\"\"")));

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, recordCount));

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));

            // The nine column headings here follow the same order as the fields in each data row
            // written below.
            sw.WriteLine("\"" + Common.DateAndTime + "\"" + "\t\""
                            + Common.EndpointName + "\"" + "\t\""
                            + Common.Domain + "\"" + "\t\""
                            + Common.PatchTitle + "\"" + "\t\""
                            + Common.Severity + "\"" + "\t\""
                            + Common.Category + "\"" + "\t\""
                            + Common.Application + "\"" + "\t\""
                            + Common.ScanType + "\"" + "\t\""
                            + Common.PatchStatus + "\""
                        );

            // The header block is sent and flushed before any database paging starts, so the
            // download begins at once.
            Response.Write(sw.ToString());
            Response.Flush();
            reportFilter.StartIndex = 0;

            // The page count is the ceiling of recordCount over CSVRecordsPerBatch. With 250
            // records and a batch of 100, Ceiling(2.5) gives 3 pages at StartIndex 0, 100 and 200.
            // With a count of 0, no page is fetched and the file holds only the header.
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(recordCount) / CSVRecordsPerBatch); i++)
            {
                // This replaces the MaxRecords set from recordCount above, so each query returns
                // at most one batch.
                reportFilter.MaxRecords = CSVRecordsPerBatch;
                List<PMAllRecordsTable> records = ReportsDbHelper.GetPatchAllRecordsTable(reportFilter);
                foreach (PMAllRecordsTable record in records)
                {
                    // Emptying the builder makes ToString return only the current row. Without it,
                    // each write would resend the header and every earlier row.
                    StringBuilder sb = sw.GetStringBuilder();
                    sb.Remove(0, sb.Length);
                    // The localized date goes in as it stands, while every other cell has its
                    // quotes doubled.
                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7}\"\t\"{8}\"",
                                    record.GetLocalizedIncidentDate(),
                                    record.Client.ComputerName.Replace("\"", "\"\""),
                                    record.Client.DomainName.Replace("\"", "\"\""),
                                    record.Patch.PatchTitle.Replace("\"", "\"\""),
                                    record.Patch.Severity.Replace("\"", "\"\""),
                                    record.Patch.Category.Replace("\"", "\"\""),
                                    record.Patch.Application.Replace("\"", "\"\""),
                                    record.ScanTypeString.Replace("\"", "\"\""),
                                    record.PatchStatusString.Replace("\"", "\"\""))
                                    );
                    Response.Write(sw.ToString());
                    Response.Flush();
                }
                // Advances by one batch so the next query starts right after the rows already
                // written.
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            // Ends the request so nothing more from the MVC pipeline is appended to the file.
            Response.End();
        }

        /// <summary>
        /// Writes the properties of one patch, looked up by PatchId, as label/value rows in a
        /// single attachment.
        /// </summary>
        public void PatchDetailsCsv(ReportsFilter reportsFilter)
        {
            string productName = "";
            StringWriter sw = new StringWriter();

            string attachmentFile = "attachment; filename=PatchDetails.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition", attachmentFile);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.PatchDetails));
            productName = Common.EndpointSecurity;
            // ProductType 1 is labelled Business and any other value is labelled Total.
            if (reportsFilter.ProductType == 1)
            {
                productName = productName + " - " + Common.Business;
            }
            else
            {
                productName = productName + " - " + Common.Total;
            }
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)));

            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportsFilter.LoggedInUser.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            Patch patch = ClientsDbHelper.GetPatchDetails(reportsFilter.PatchId);
            string patchEula = "";
            // The boolean EULA flag is turned into the localized Required or NotRequired label.
            if (patch.EulaAcceptRequired)
            {
                patchEula = Common.Required;
            }
            else
            {
                patchEula = Common.NotRequired;
            }
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.PatchTitle, patch.PatchTitle.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.KbArticleNumber, patch.KBArticleNumber.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Application, patch.Application.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ApplicationFamily, patch.ApplicationFamily.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.BulletinId, patch.BulletinId.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.LocalizationLanguage, patch.LocalizationLanguage.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Category, patch.Category.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Severity, patch.Severity.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.VulnerabilitiesTargeted, patch.VulnerabilitiesTargeted.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Vendor, patch.Vendor.Replace("\"", "\"\"")));
            // The size goes through MyFormat.FormatBytes and is written without quote doubling.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.MaxDownloadSize, MyFormat.FormatBytes(patch.MaxDownloadSize)));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EulaStatus, patchEula.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Superseded, patch.Superseded.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Superseding, patch.Superseding.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReferenceLinks, patch.ReferenceLinks.Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Description, patch.Description.Replace("\"", "\"\"")));
            // The whole document is buffered and written once, since it has a fixed number of
            // rows.
            Response.Write(sw.ToString());
            Response.Flush();
            Response.End();
        }
    }
}
