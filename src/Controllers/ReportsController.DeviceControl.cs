namespace epswebapp.Controllers
{
    #region Imports

    using System;
    using System.IO;
    using System.Text;
    using System.Data.SqlClient;

    using System.Web;
    using System.Web.Mvc;
    using System.Collections.Generic;

    using epswebapp.Models;
    using epswebapp.Resources;
    using epswebapp.Util;
    using epswebapp.Filters;
    using epswebapp.DBHelpers;
    using epswebapp.ViewModels.Reports;
    #endregion

    public partial class ReportsController : Controller
    {
        #region Tabular Report

        
        /// <summary>
        /// Renders one page of the device control table together with the access denied totals. The
        /// total row count is only calculated when the filter asks for it.
        /// </summary>
        [HttpPost]
        public ActionResult DeviceControlTable(ReportsFilter reportFilter)
        {
            int iCount;
            List<KeyValuePair<string, int>> lstCount;
            try
            {
                // Stays 0 when GetCount is false, so the view receives TotalRecordCount 0 on those
                // posts.
                iCount = 0;
                // Calculate count if actual report is shown
                if(reportFilter.GetCount == true)
                    iCount = ReportsDbHelper.GetDeviceControlReportsCount(reportFilter);
                // Calculate the access denied totals shown above the table
                lstCount = ReportsDbHelper.GetDeviceControlTabularCount(reportFilter);

                // Turn the 1-based page number into the offset of its first row, and fetch one
                // page only.
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                // The totals list is read by position: index 0 is total access denied and index 1
                // is total write access denied. An empty list shows both as 0.
                if(lstCount.Count > 0)
                {
                    ViewBag.AccessDenied = lstCount[0].Value; // For total access denied
                    ViewBag.WriteAccessDenied = lstCount[1].Value; // For total write access denied
                }
                else
                {
                    ViewBag.AccessDenied = 0;
                    ViewBag.WriteAccessDenied = 0;
                }
                
                ViewBag.TotalRecordCount = iCount;
                return View(ReportsDbHelper.GetDeviceControlReportsTable(reportFilter));
            }
            catch (Exception e)
            {
                Log.Error(e);
                // Returns an error status instead of a view, so the client-side caller can tell a
                // failure from an empty table.
                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }
        /// <summary>
        /// Streams the whole device control table as a tab-separated CSV straight into the
        /// response. RecordCount comes from the client and sets how many batches are read.
        /// </summary>
        public void DeviceControlTableExportCSV(ReportsFilter reportFilter)
        {
            int totalRecordCount = 0;
            
            string groupName = "";
            string endpointName = "";
            string productName = "";
            string userName = "";

            totalRecordCount = reportFilter.RecordCount;
            // Config Report starting and total number of rows
            reportFilter.StartIndex = 0;
            // Sets the first fetch to cover the whole report. The batch loop overwrites this
            // before any query runs.
            reportFilter.MaxRecords = totalRecordCount;

            // instantiate the StringWriter object.
            // you'll stream strings to CSV through this object
            StringWriter swExportCSV = new StringWriter();
    
            // with the response we will both 'write' to the client browser and 
            // set the headers, thereby telling the browser that this
            // is not a normal response but rather a file.     
            var attachment = "attachment; filename=AdvancedDeviceControl.csv";

            // clear out the response completely
            Response.Clear(); 
            // Remove any headers and buffered content set earlier in the request, so only the
            // attachment headers below reach the client.
            Response.ClearHeaders();
            Response.ClearContent(); 

            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // output the CSV header (no need to show ID field).
            swExportCSV.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.AdvancedDeviceControlReport));
            productName = Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));  
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(System.DateTime.Now, false)));   
            // Each value is wrapped in double quotes and any embedded quote is doubled. A name
            // like a"b becomes "a""b", so tabs and quotes inside a value cannot split the field.
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\"")));
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));  
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.AdvancedDeviceControl));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));   

            // A GroupId of 0 means every group was selected, so the header shows "All".
            if(reportFilter.GroupId == 0) // GroupId == 0 means all were selected on Group Filter
                groupName = Common.All;
            else 
                groupName = reportFilter.GroupName;

            // A null or empty name means every endpoint was selected.
            if(reportFilter.ComputerName == "" || reportFilter.ComputerName == null) // ComputerName == "" or "null" means all were selected on Group Filter
                endpointName = Common.All;
            else 
                endpointName = reportFilter.ComputerName;

            // A null or empty user name means every user was selected.
            if(reportFilter.UserName == "" || reportFilter.UserName == null) 
                userName = Common.All;
            else 
                userName = reportFilter.UserName;

            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupName ?? "").Replace("\"", "\"\"")));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, endpointName.Replace("\"", "\"\""))); // first replace function is used to escape special char 
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.UserName, userName.Replace("\"", "\"\""))); // All username could be searched so possibility of special char is common
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, totalRecordCount));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));

            swExportCSV.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.EndpointName + "\"\t\"" 
                    + Common.UserName + "\"\t\"" + Common.Domain + "\"\t\"" + Common.DeviceName + "\"\t\"" 
                    + Common.DeviceType + "\"\t\"" + Common.SerialNumber + "\"\t\"" + Common.ActionTaken + "\"");
   
            // flush the one row to the response.
            Response.Write(swExportCSV.ToString());
            // Send the summary header before the first query so the download starts while the rows
            // are still being read.
            Response.Flush();

            // Initial start index of export is 0
            reportFilter.StartIndex = 0;

            /* Reasons of exporting per chunk of 100,000 rows per chunk.
             * OutOfMemory Exception is always encountered in exporting a report with 500,000 
             * Rows of data. The only way to export is if we provide a code that would export 
             * the data per chunk
             */
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(totalRecordCount) / CSVRecordsPerBatch); i++ )
            {
                // Runs once per batch, ceiling(RecordCount / CSVRecordsPerBatch) times; with
                // 250,000 rows and a batch of 100,000 that is 3 passes. StartIndex moves forward
                // by MaxRecords after each pass, so batches never overlap. This value also
                // replaces the MaxRecords set from the total above, before any rows are fetched.
                reportFilter.MaxRecords = CSVRecordsPerBatch;             
                List<DeviceControl> lstDeviceControl = ReportsDbHelper.GetDeviceControlReportsTable(reportFilter);
                // Stop early when a batch comes back null or empty. This happens when the database
                // holds fewer rows than the RecordCount the client sent, so no empty passes are
                // made.
                if (lstDeviceControl == null || lstDeviceControl.Count == 0)
                    break;
                foreach (DeviceControl model in lstDeviceControl)   
                {
                    // Empty the writer's buffer before each row so that ToString below returns
                    // only this row. Without this, every Write would resend all earlier rows and
                    // the file would grow quadratically.
                    StringBuilder sb = swExportCSV.GetStringBuilder();
                    sb.Remove(0, sb.Length);

                    swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7}\"", 
                        model.GetLocalizedIncidentDate(),
                        model.Client.ComputerName.Replace("\"", "\"\""), 
                        model.UserName.Replace("\"", "\"\""), 
                        model.Client.DomainName.Replace("\"", "\"\""),   
                        model.DeviceName.Replace("\"", "\"\""),
                        model.DeviceTypeName.Replace("\"", "\"\""),
                        model.SerialNumber.Replace("\"", "\"\""),
                        model.ActionTaken.Replace("\"", "\"\"")
                    ));
                    // Flush the data, important to flush else you might exhaust memory
                    Response.Write(swExportCSV.ToString());
                    // Send each row as soon as it is written so the server never holds a whole
                    // batch of formatted text at once.
                    Response.Flush();
                }
                // Get next set of rows to be exported
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            
            // Ends the request here so nothing from the MVC pipeline, such as view markup, is
            // added after the CSV. ASP.NET does this by aborting the thread, so no code after this
            // line runs.
            Response.End();
        }

        #endregion

        #region Device Control Endpoint Filter

        #region Tabular Report
        /// <summary>
        /// Renders one page of details for a single endpoint. The endpoint and user names go to the
        /// view through ViewBag.
        /// </summary>
        [HttpPost]
        public ActionResult DeviceControlSummaryDetailsTable1(ReportsFilter reportFilter)
        {
            try
            {
                ViewBag.ComputerName = reportFilter.ComputerName;
                ViewBag.UserName = reportFilter.UserName;
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                return View(ReportsDbHelper.GetDeviceControlChartSummaryDetails1(reportFilter));
            }
            catch (Exception e)
            {
                Log.Error(e);
                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }
        /// <summary>
        /// Streams the endpoint details report as CSV. The steps are the same as the table export,
        /// but with a different column set and data source.
        /// </summary>
        public void DeviceControlSummaryDetailsTable1ExportCSV(ReportsFilter reportFilter)
        {
            int totalRecordCount = 0;
            string groupName = "";
            string endpointName = "";
            string userName = "";
            string productName = "";
            totalRecordCount = reportFilter.RecordCount;
            // Config Report starting and total number of rows
            reportFilter.StartIndex = 0;
            // This is replaced by the batch size inside the loop before the first fetch.
            reportFilter.MaxRecords = totalRecordCount;

            // instantiate the StringWriter object.
            // you'll stream strings to CSV through this object
            StringWriter swExportCSV = new StringWriter();
    
            // with the response we will both 'write' to the client browser and 
            // set the headers, thereby telling the browser that this
            // is not a normal response but rather a file.     
            var attachment = "attachment; filename=AdvancedDeviceControl.csv";

            // clear out the response completely
            Response.Clear(); 
            Response.ClearHeaders();
            Response.ClearContent(); 

            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // output the CSV header (no need to show ID field).
            swExportCSV.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.DeviceControlReport));
            productName = Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));  
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(System.DateTime.Now, false)));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\""))); 
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));  
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.DeviceControl));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));   

            if(reportFilter.GroupId == 0) // GroupId == 0 means all were selected on Group Filter
                groupName = Common.All;
            else 
                groupName = reportFilter.GroupName;

            if(reportFilter.ComputerName == "" || reportFilter.ComputerName == null) // ComputerName == "" or "null" means all were selected on Group Filter
                endpointName = Common.All;
            else 
                endpointName = reportFilter.ComputerName;

            // A null or empty user name means every user was selected.
            if(reportFilter.UserName == "" || reportFilter.UserName == null) 
                userName = Common.All;
            else 
                userName = reportFilter.UserName;

            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupName ?? "").Replace("\"", "\"\"")));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, endpointName.Replace("\"", "\"\""))); // first replace function is used to escape special char 
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.UserName, userName.Replace("\"", "\"\"")));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, totalRecordCount));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", "")); 

            swExportCSV.WriteLine("\"" + Common.DateAndTime + "\"\t\"" + Common.DeviceName + "\"\t\"" + Common.Manufacturer
                        + "\"\t\"" + Common.DeviceType + "\"\t\"" + Common.SerialNumber + "\"\t\"" + Common.ActionTaken + "\"");
   
            // flush the one row to the response.
            Response.Write(swExportCSV.ToString());
            Response.Flush();

            // Initial start index of export is 0
            reportFilter.StartIndex = 0;

            /* Reasons of exporting per chunk of 100,000 rows per chunk.
             * OutOfMemory Exception is always encountered in exporting a report with 500,000 
             * Rows of data. The only way to export is if we provide a code that would export 
             * the data per chunk
             */
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(totalRecordCount) / CSVRecordsPerBatch); i++ )
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;             
                List<DeviceControl> lstDeviceControl = ReportsDbHelper.GetDeviceControlChartSummaryDetails1(reportFilter);
                // An empty or null batch ends the export even when RecordCount promised more rows.
                if (lstDeviceControl == null || lstDeviceControl.Count == 0)
                    break;
                foreach (DeviceControl model in lstDeviceControl)   
                {
                    // Clear the buffer so that only this row is sent by the Write below.
                    StringBuilder sb = swExportCSV.GetStringBuilder();
                    sb.Remove(0, sb.Length);

                    swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"", 
                        model.GetLocalizedIncidentDate(),
                        model.DeviceName.Replace("\"", "\"\""), 
                        model.Manufacturer.Replace("\"", "\"\""), 
                        model.DeviceTypeName.Replace("\"", "\"\""),   
                        model.SerialNumber.Replace("\"", "\"\""), 
                        model.ActionTaken.Replace("\"", "\"\"")
                    ));
                    // Flush the data, important to flush else you might exhaust memory
                    Response.Write(swExportCSV.ToString());
                    Response.Flush();
                }
                // Get next set of rows to be exported
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            
            // Stops the request after the last row so nothing else is appended to the file.
            Response.End();
        }

        #endregion
        #endregion

        #region Device Control Summary of Device Filter

        #region Tabular Report
        /// <summary>
        /// Renders one page of details for the selected device type.
        /// </summary>
        [HttpPost]
        public ActionResult DeviceControlSummaryDetailsTable2(ReportsFilter reportFilter)
        {
            try
            {
                reportFilter.StartIndex = MyFormat.GetStartIndex(reportFilter.PageNumber, RecordsPerPage);
                reportFilter.MaxRecords = RecordsPerPage;
                return View(ReportsDbHelper.GetDeviceControlChartSummaryDetails2(reportFilter));
            }
            catch (Exception e)
            {
                Log.Error(e);
                return MyFormat.SetAndReturnErrorResponseStatus(e);
            }
        }
        /// <summary>
        /// Streams the device type details report as CSV. It has one extra header line naming the
        /// device type, and its columns start with the device instead of the date.
        /// </summary>
        public void DeviceControlSummaryDetailsTable2ExportCSV(ReportsFilter reportFilter)
        {
            int totalRecordCount = 0;
            string groupName = "";
            string endpointName = "";
            string productName = "";
            string userName = "";

            totalRecordCount = reportFilter.RecordCount;
            // Config Report starting and total number of rows
            reportFilter.StartIndex = 0;
            // This is replaced by the batch size inside the loop before the first fetch.
            reportFilter.MaxRecords = totalRecordCount;

            // instantiate the StringWriter object.
            // you'll stream strings to CSV through this object
            StringWriter swExportCSV = new StringWriter();
    
            // with the response we will both 'write' to the client browser and 
            // set the headers, thereby telling the browser that this
            // is not a normal response but rather a file.     
            var attachment = "attachment; filename=AdvancedDeviceControl.csv";

            // clear out the response completely
            Response.Clear(); 
            Response.ClearHeaders();
            Response.ClearContent(); 

            Response.AddHeader("content-disposition", attachment);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = Encoding.Unicode;
            Response.AddHeader("Pragma", "public");

            // output the CSV header (no need to show ID field).
            swExportCSV.WriteLine("\uFEFF" + string.Format("\"{0}\"", Common.DeviceControlReport));
            productName = Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(reportFilter.ProductType);
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ProductName, productName));  
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(System.DateTime.Now, false)));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Generatedby, reportFilter.LoggedInUser.Replace("\"", "\"\""))); 
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));  
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.ReportSummary, Common.DeviceControl));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DateRange, reportFilter.StartDate + "-" + reportFilter.EndDate));   

            if(reportFilter.GroupId == 0) // GroupId == 0 means all were selected on Group Filter
                groupName = Common.All;
            else 
                groupName = reportFilter.GroupName;

            if(reportFilter.ComputerName == "" || reportFilter.ComputerName == null) // ComputerName == "" or "null" means all were selected on Group Filter
                endpointName = Common.All;
            else 
                endpointName = reportFilter.ComputerName;

            if(reportFilter.UserName == "" || reportFilter.UserName == null) 
                userName = Common.All;
            else 
                userName = reportFilter.UserName;

            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.Group, (groupName ?? "").Replace("\"", "\"\"")));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.EndpointName, endpointName.Replace("\"", "\"\""))); // first replace function is used to escape special char 
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.UserName, userName.Replace("\"", "\"\""))); // All username could be searched so possibility of special char is common
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.RecordsFound, totalRecordCount));   
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
            // Only this report filters by device type, so its name is added to the summary and
            // followed by a blank separator line.
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", Common.DeviceType, MyFormat.GetDeviceTypeName(reportFilter.DeviceTypeId))); 
            swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"", "", ""));
                        
            swExportCSV.WriteLine("\"" + Common.DeviceName + "\"\t\"" + Common.Manufacturer + "\"\t\"" + Common.EndpointName
                          + "\"\t\"" + Common.UserName + "\"\t\"" + Common.SerialNumber + "\"\t\"" + Common.ActionTaken + "\"");
   
            // flush the one row to the response.
            Response.Write(swExportCSV.ToString());
            Response.Flush();

            // Initial start index of export is 0
            reportFilter.StartIndex = 0;

            /* Reasons of exporting per chunk of 100,000 rows per chunk.
             * OutOfMemory Exception is always encountered in exporting a report with 500,000 
             * Rows of data. The only way to export is if we provide a code that would export 
             * the data per chunk
             */
            for (int i = 0; i < Math.Ceiling(Convert.ToDouble(totalRecordCount) / CSVRecordsPerBatch); i++ )
            {
                reportFilter.MaxRecords = CSVRecordsPerBatch;             
                List<DeviceControl> lstDeviceControl = ReportsDbHelper.GetDeviceControlChartSummaryDetails2(reportFilter);
                // An empty or null batch ends the export even when RecordCount promised more rows.
                if (lstDeviceControl == null || lstDeviceControl.Count == 0)
                    break;
                foreach (DeviceControl model in lstDeviceControl)   
                {
                    // Clear the buffer so that only this row is sent by the Write below.
                    StringBuilder sb = swExportCSV.GetStringBuilder();
                    sb.Remove(0, sb.Length);

                    swExportCSV.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"", 
                        model.DeviceName.Replace("\"", "\"\""), 
                        model.Manufacturer.Replace("\"", "\"\""), 
                        model.Client.ComputerName.Replace("\"", "\"\""),
                        model.UserName.Replace("\"", "\"\""),
                        model.SerialNumber.Replace("\"", "\"\""), 
                        model.ActionTaken.Replace("\"", "\"\"") 
                    ));
                    // Flush the data, important to flush else you might exhaust memory
                    Response.Write(swExportCSV.ToString());
                    Response.Flush();
                }
                // Get next set of rows to be exported
                reportFilter.StartIndex = reportFilter.StartIndex + reportFilter.MaxRecords;
            }
            
            // Stops the request after the last row so nothing else is appended to the file.
            Response.End();
        }

        #endregion
        
        #endregion
    }
}
