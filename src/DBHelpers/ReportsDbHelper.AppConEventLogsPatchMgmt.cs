/*
 * Reads the report pages for installed applications, the server event log and patch management,
 * and adds or deletes event log and report rows in MySQL. Each public method opens its own
 * connection from GetConnection and runs a single command, almost always a stored procedure,
 * inside nested using blocks. Readers map each result row to a model object, and the list comes
 * back once the reader is closed. Table methods take StartIndex and MaxRecords to fetch one page,
 * and the matching count method takes the same filter without them, so a caller can size the
 * pager. The only state the methods share is the CommandTimeout value that most commands use.
 */
using epswebapp.Models;
using epswebapp.ViewModels.Reports;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;

namespace epswebapp.DBHelpers
{
    public static partial class ReportsDbHelper
    {
        /// <summary>
        /// Returns one page of installed-application rows. It filters on the date range and on
        /// ScanInfoId and ScanInfoType, and keeps rows in the order the procedure returns them.
        /// </summary>
        public static List<AppConApplicationInstalled> GetAppConAppInstalledDetailsReportsTable(ReportsFilter reportFilter)
        {
            List<AppConApplicationInstalled> list = new List<AppConApplicationInstalled>();
            // The connection is disposed when this using block ends, so each call gets and
            // releases its own connection and no connection is shared between calls.
            using (var connection = GetConnection())
            {
                String sql = "appcon_od_rpt_get_applications_installed_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_scan_info_id", MySqlDbType.String).Value = reportFilter.ScanInfoId;
                    cmd.Parameters.Add("@par_scan_info_type", MySqlDbType.Int32).Value = reportFilter.ScanInfoType;
                    // StartIndex and MaxRecords pick the page. GetAppConAppInstalledDetailsCount
                    // sends the same filter values without these two, which gives the total behind
                    // the pages.
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    // The loop never checks a column for NULL, so each of these six columns must
                    // hold a value in every row. A NULL in any of them makes its Get call throw
                    // and ends the whole read.
                    MySqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        AppConApplicationInstalled installedApp = new AppConApplicationInstalled();
                        installedApp.ApplicationName = dr.GetString("application_name");
                        installedApp.Version = dr.GetString("application_version");
                        installedApp.ApplicationCategory = dr.GetString("app_category");
                        installedApp.ApplicationPath = dr.GetString("app_path");
                        installedApp.Publisher = dr.GetString("publisher");
                        installedApp.IncDateTime = dr.GetDateTime("install_date");
                        list.Add(installedApp);
                    }
                    // The reader is closed here, inside the command's using block, before the
                    // command and connection are disposed.
                    dr.Close();
                    dr.Dispose();
                }
            }
            // If the procedure returns no rows, this is an empty list, not null.
            return list;
        }

        /// <summary>
        /// Total used to page the installed applications report. It filters on ScanInfoId and
        /// ScanInfoType, as the table query does, so the two describe the same set.
        /// </summary>
        public static int GetAppConAppInstalledDetailsCount(ReportsFilter reportFilter)
        {
            // Stays 0 when the procedure returns no row at all.
            int listCount = 0;
            using (var connection = GetConnection())
            {
                String sql = "appcon_ApplicationInstalled_details_rpt_get_count_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_scan_info_id", MySqlDbType.String).Value = reportFilter.ScanInfoId;
                    cmd.Parameters.Add("@par_scan_info_type", MySqlDbType.Int32).Value = reportFilter.ScanInfoType;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    // Only the first row is read. The procedure is expected to return one row with
                    // a record_count column.
                    if (dr.Read())
                    {
                        listCount = dr.GetInt32("record_count");
                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return listCount;
        }

        /// <summary>
        /// Returns one page of event log entries. It filters on the date range and on CategoryId,
        /// which is matched against the log_type that AddEventLog writes.
        /// </summary>
        public static List<EventLog> GetEventLogsReportsTable(ReportsFilter reportFilter)
        {
            List<EventLog> list = new List<EventLog>();
            using (var connection = GetConnection())
            {
                String sql = "eventlogs_rpt_get_table_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    // This procedure takes the category as @par_category_id, while the count and
                    // delete procedures take @par_category. Each name has to match the parameter
                    // of its own procedure.
                    cmd.Parameters.Add("@par_category_id", MySqlDbType.Int32).Value = reportFilter.CategoryId;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        EventLog eventLog = new EventLog();
                        eventLog.IncDateTime = dr.GetDateTime("log_date");
                        // The log_type column is read back as CategoryId, so the eventType passed
                        // to AddEventLog is the value the category filter compares against.
                        eventLog.CategoryId = dr.GetInt32("log_type");
                        // message is read without a NULL check. Rows written by AddEventLog never
                        // hold NULL here, because a null message is stored as an empty string.
                        eventLog.Message = dr.GetString("message");
                        list.Add(eventLog);
                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return list;
        }

        /// <summary>
        /// Total for the event log pager. It passes the same date range and category as
        /// GetEventLogsReportsTable, but no paging values.
        /// </summary>
        public static int GetEventLogsReportsCount(ReportsFilter reportFilter)
        {
            int listCount = 0;
            using (var connection = GetConnection())
            {
                String sql = "eventlogs_rpt_get_count_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_category", MySqlDbType.Int32).Value = reportFilter.CategoryId;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        listCount = dr.GetInt32("record_count");
                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return listCount;
        }

        /// <summary>
        /// Deletes event log rows for a date range and category and returns nothing. It passes the
        /// same three values as GetEventLogsReportsCount, and the number of affected rows from
        /// ExecuteNonQuery is discarded.
        /// </summary>
        public static void DeleteEventLogs(ReportsFilter reportFilter)
        {
            using (var connection = GetConnection())
            {
                String sql = "delete_server_event_log_rpt_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_category", MySqlDbType.Int32).Value = reportFilter.CategoryId;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes one event_log row, stamped with the web server's current local time. This is the
        /// only command in the class built from inline SQL rather than a stored procedure.
        /// </summary>
        public static void AddEventLog(int eventType, String eventMessage)
        {
            using (var connection = GetConnection())
            {
                // UNIX_TIMESTAMP turns the date-time text into seconds since the epoch. MySQL
                // reads that text in the session time zone, so log_date holds an integer count of
                // seconds and not a date-time value.
                String sql = "INSERT INTO event_log(log_date, log_type, message) VALUES(UNIX_TIMESTAMP(@log_date), @log_type, @message);";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    // The local time is sent as text with no offset, for example in the form
                    // yyyy-MM-dd HH:mm:ss. The stored seconds are only correct if the MySQL
                    // session time zone matches the web server's clock zone.
                    cmd.Parameters.AddWithValue("@log_date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@log_type", eventType);
                    // A null eventMessage becomes an empty string, so this method never writes a
                    // NULL message.
                    cmd.Parameters.AddWithValue("@message", eventMessage ?? "");
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes report rows, either all of them or those older than a number of days, for client
        /// reports, server reports or both. When neither flag is set it returns before opening a
        /// connection.
        /// </summary>
        public static void DeleteReports(DeleteSetting deleteSetting)
        {
            // The two delete flags collapse into the report type the procedures take: both set
            // gives 0, client only gives 1, server only gives 2, and with neither flag set
            // nothing is deleted.
            int reportType = 0;
            if (deleteSetting.DeleteServerReports && deleteSetting.DeleteClientReports)
            {
                reportType = 0; //all
            }
            else if (deleteSetting.DeleteClientReports)
            {
                reportType = 1; //client reports only
            }
            else if (deleteSetting.DeleteServerReports)
            {
                reportType = 2; //server reports only
            }
            else
            {
                return; //no reports chosen
            }

            using (var connection = GetConnection())
            {
                // DeleteAllReports takes precedence. When it is true, DeleteReportDays is ignored
                // and only the report type is sent.
                if (deleteSetting.DeleteAllReports)
                {
                    String sql = "delete_all_rpt_pr";

                    connection.Open();

                    using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@par_report_type", MySqlDbType.Int32).Value = reportType;
                        // A fixed 3000-second timeout is used here instead of the shared
                        // CommandTimeout, so a long bulk delete is not cut off at the shorter
                        // report limit.
                        cmd.CommandTimeout = 3000;
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    String sql = "delete_rpt_by_days_pr";

                    connection.Open();

                    using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // DeleteReportDays is passed through as is, with no range check. The
                        // procedure decides what the count of days back means.
                        cmd.Parameters.Add("@par_X_days_back", MySqlDbType.Int32).Value = deleteSetting.DeleteReportDays;

                        //'0 for all reports 
                        //'1 for client reports only 
                        //'2 for server reports only 
                        cmd.Parameters.Add("@par_report_type", MySqlDbType.Int32).Value = reportType;
                        cmd.CommandTimeout = 3000;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns one page of patch records, one row per client and patch. It filters on date
        /// range, group, computer name, severity and patch status.
        /// </summary>
        public static List<PMAllRecordsTable> GetPatchAllRecordsTable(ReportsFilter reportFilter)
        {
            List<PMAllRecordsTable> list = new List<PMAllRecordsTable>();
            using (var connection = GetConnection())
            {
                String sql = "pm_rpt_get_allrecords_table_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // A null ComputerName is sent as an empty string, so the procedure never
                    // receives NULL for the client name. Every patch method that takes a name does
                    // the same.
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName == null ? "" : reportFilter.ComputerName;
                    cmd.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = reportFilter.SeverityId;
                    // The table query filters on PatchStatus in the database.
                    // GetPatchAllRecordsCount does not send the status and picks its count column
                    // on the client instead.
                    cmd.Parameters.Add("@par_patch_status", MySqlDbType.Int32).Value = reportFilter.PatchStatus;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        PMAllRecordsTable allRecords = new PMAllRecordsTable();

                        // If incident_date is NULL, IncDateTime keeps its default value instead of
                        // throwing.
                        if (!dr.IsDBNull(dr.GetOrdinal("incident_date")))
                        {
                            allRecords.IncDateTime = dr.GetDateTime("incident_date");
                        }
                        // A NULL is_installed is read as 0.
                        allRecords.IsInstalled = dr.IsDBNull(dr.GetOrdinal("is_installed")) ? 0 : dr.GetInt32("is_installed");
                        // computer_name, domain_name and scan_type_id have no NULL check, so every
                        // row must hold values for them or the read throws.
                        allRecords.Client = new Client
                        {
                            ComputerName = dr.GetString("computer_name"),
                            DomainName = dr.GetString("domain_name"),
                        };
                        allRecords.ScanType = dr.GetInt32("scan_type_id");
                        // Every patch column is nullable here. Missing numbers become 0 and
                        // missing text becomes an empty string, so a row without patch details
                        // still produces a record with a non-null Patch.
                        allRecords.Patch = new Patch
                        {
                            PatchId = dr.IsDBNull(dr.GetOrdinal("patch_id")) ? 0 : dr.GetInt32("patch_id"),
                            PatchTitle = dr.IsDBNull(dr.GetOrdinal("patch_title")) ? "" : dr.GetString("patch_title"),
                            SeverityId = dr.IsDBNull(dr.GetOrdinal("severity_id")) ? 0 : dr.GetInt32("severity_id"),
                            Application = dr.IsDBNull(dr.GetOrdinal("application_name")) ? "" : dr.GetString("application_name"),
                            Category = dr.IsDBNull(dr.GetOrdinal("category")) ? "" : dr.GetString("category"),
                            VulnerabilitiesTargeted = dr.IsDBNull(dr.GetOrdinal("vulnerabilities_targeted")) ? "" : dr.GetString("vulnerabilities_targeted"),
                        };

                        list.Add(allRecords);
                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return list;
        }

        /// <summary>
        /// Total for the all-records pager. One query returns both missing_count and install_count
        /// for the filter, and the patch status picks between them below.
        /// </summary>
        public static int GetPatchAllRecordsCount(ReportsFilter reportFilter)
        {
            int listCount = 0;
            using (var connection = GetConnection())
            {
                String sql = "pm_rpt_get_allrecords_count_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName == null ? "" : reportFilter.ComputerName;
                    cmd.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = reportFilter.SeverityId;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        // The count is chosen by PatchStatus. For example, with missing_count 7
                        // and install_count 5, a status of -1 gives 12, the MISSING status gives 7
                        // and a status of 1 gives 5. Any other status leaves listCount at 0.
                        if (reportFilter.PatchStatus == -1)
                        {
                            listCount = dr.GetInt32("missing_count") + dr.GetInt32("install_count");
                        }
                        else if (reportFilter.PatchStatus == (int)Constants.PATCH_STATUS.MISSING)
                        {
                            listCount = dr.GetInt32("missing_count");
                        }
                        else if (reportFilter.PatchStatus == 1)
                        {
                            listCount = dr.GetInt32("install_count");
                        }

                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return listCount;
        }

        /// <summary>
        /// Returns one page of per-client patch totals for the filter. Each row carries the client
        /// and its missing, installed, failed and downloaded counts.
        /// </summary>
        public static List<PMClintWiseTable> GetPMClientWiseTable(ReportsFilter reportFilter)
        {
            List<PMClintWiseTable> list = new List<PMClintWiseTable>();
            using (var connection = GetConnection())
            {
                String sql = "pm_rpt_get_clientwise_table_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName == null ? "" : reportFilter.ComputerName;
                    cmd.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = reportFilter.SeverityId;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        PMClintWiseTable pMClintWiseTable = new PMClintWiseTable();

                        // None of the count columns or client columns is checked for NULL, so the
                        // procedure must return a value for each of them in every row.
                        pMClintWiseTable.MissingPatchesCount = dr.GetInt32("missing_count_sum");
                        pMClintWiseTable.InstalledPatchesCount = dr.GetInt32("install_count_sum");
                        pMClintWiseTable.Client = new Client
                        {
                            ClientId = dr.GetInt32("client_id"),
                            ComputerName = dr.GetString("computer_name"),
                            DomainName = dr.GetString("domain_name"),
                        };
                        pMClintWiseTable.InstallationFailedCount = dr.GetInt32("install_failed_count");
                        pMClintWiseTable.DownloadedPatchCount = dr.GetInt32("downloaded_patch_count");

                        list.Add(pMClintWiseTable);
                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return list;
        }

        /// <summary>
        /// Total for the client-wise pager. It uses the same filters as GetPMClientWiseTable, minus
        /// StartIndex and MaxRecords.
        /// </summary>
        public static int GetPMClientWiseCount(ReportsFilter reportFilter)
        {
            int listCount = 0;
            using (var connection = GetConnection())
            {
                String sql = "pm_rpt_get_clientwise_count_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName == null ? "" : reportFilter.ComputerName;
                    cmd.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = reportFilter.SeverityId;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        listCount = dr.GetInt32("record_count");
                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return listCount;
        }

        /// <summary>
        /// Returns one page of per-patch totals: how many endpoints are missing each patch and how
        /// many have it installed.
        /// </summary>
        public static List<PMPatchWiseTable> GetPMPatchWiseTable(ReportsFilter reportFilter)
        {
            List<PMPatchWiseTable> list = new List<PMPatchWiseTable>();
            using (var connection = GetConnection())
            {
                String sql = "pm_rpt_get_patchwise_table_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName == null ? "" : reportFilter.ComputerName;
                    cmd.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = reportFilter.SeverityId;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        PMPatchWiseTable pMPatchWiseTable = new PMPatchWiseTable();
                        pMPatchWiseTable.PatchesMissingOnEndpoints = dr.GetInt32("missing_count_sum");
                        pMPatchWiseTable.PatchesInstalledOnEndpoints = dr.GetInt32("install_count_sum");
                        // patch_id, patch_title and severity_id must be non-null. Only
                        // vulnerabilities_targeted falls back to an empty string.
                        pMPatchWiseTable.Patch = new Patch
                        {
                            PatchId = dr.GetInt32("patch_id"),
                            PatchTitle = dr.GetString("patch_title"),
                            SeverityId = dr.GetInt32("severity_id"),
                            VulnerabilitiesTargeted = dr.IsDBNull(dr.GetOrdinal("vulnerabilities_targeted")) ? "" : dr.GetString("vulnerabilities_targeted"),
                        };
                        list.Add(pMPatchWiseTable);
                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return list;
        }

        /// <summary>
        /// Total for the patch-wise pager. It uses the same filters as GetPMPatchWiseTable, minus
        /// paging.
        /// </summary>
        public static int GetPMPatchWiseCount(ReportsFilter reportFilter)
        {
            int listCount = 0;
            using (var connection = GetConnection())
            {
                String sql = "pm_rpt_get_patchwise_count_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName == null ? "" : reportFilter.ComputerName;
                    cmd.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = reportFilter.SeverityId;
                    
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        listCount = dr.GetInt32("record_count");
                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return listCount;
        }

        /// <summary>
        /// Returns one page of the patches of one endpoint (ClientId) that have the given patch
        /// status.
        /// </summary>
        public static List<PMPatchWisePopupTable> GetPMPatchListPopupTable(ReportsFilter reportFilter)
        {
            List<PMPatchWisePopupTable> list = new List<PMPatchWisePopupTable>();
            using (var connection = GetConnection())
            {
                String sql = "pm_rpt_get_patchlist_popup_table_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // This popup selects the endpoint by ClientId, not by computer name as the
                    // list pages do, so the caller must set ClientId, for example from a
                    // client-wise row.
                    cmd.Parameters.Add("@par_client_id", MySqlDbType.Int32).Value = reportFilter.ClientId;
                    cmd.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = reportFilter.SeverityId;
                    // PatchStatus picks which of that client's patches are listed. The value goes
                    // straight to the procedure.
                    cmd.Parameters.Add("@par_patch_status", MySqlDbType.Int32).Value = reportFilter.PatchStatus;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        PMPatchWisePopupTable pMPatchWisePopupTable = new PMPatchWisePopupTable();
                        // Unlike GetPatchAllRecordsTable, none of these patch columns has a NULL
                        // fallback, so every returned row must carry them all.
                        pMPatchWisePopupTable.Patch = new Patch
                        {
                            PatchId = dr.GetInt32("patch_id"),
                            PatchTitle = dr.GetString("patch_title"),
                            SeverityId = dr.GetInt32("severity_id"),
                            Application = dr.GetString("application_name"),
                            Category = dr.GetString("category"),
                        };
                        pMPatchWisePopupTable.IncDateTime = dr.GetDateTime("incident_date");
                        pMPatchWisePopupTable.ScanType = dr.GetInt32("scan_type");
                        // status_error_code is copied as an int, with no NULL check.
                        pMPatchWisePopupTable.InstallationErrorcode = dr.GetInt32("status_error_code");
                        list.Add(pMPatchWisePopupTable);
                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return list;
        }

        /// <summary>
        /// Returns one page of the endpoints on which one patch (PatchId) has the given patch
        /// status.
        /// </summary>
        public static List<PMClientWisePopupTable> GetPMClientListPopupTable(ReportsFilter reportFilter)
        {
            List<PMClientWisePopupTable> list = new List<PMClientWisePopupTable>();
            using (var connection = GetConnection())
            {
                String sql = "pm_rpt_get_clientlist_popup_table_pr";

                connection.Open();

                using (MySqlCommand cmd = new MySqlCommand(sql, connection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // The client name still filters this popup after it has been narrowed to one
                    // PatchId. Null is sent as an empty string, as in the other patch methods.
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName == null ? "" : reportFilter.ComputerName;
                    cmd.Parameters.Add("@par_patch_id", MySqlDbType.Int32).Value = reportFilter.PatchId;
                    cmd.Parameters.Add("@par_patch_status", MySqlDbType.Int32).Value = reportFilter.PatchStatus;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = ReportsDbHelper.CommandTimeout;

                    MySqlDataReader dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        PMClientWisePopupTable pMClientWisePopupTable = new PMClientWisePopupTable();
                        // Every client column, including str_ip_address and group_name, is read
                        // without a NULL check.
                        pMClientWisePopupTable.Client = new Client
                        {
                            ClientId = dr.GetInt32("client_id"),
                            ComputerName = dr.GetString("computer_name"),
                            DomainName = dr.GetString("domain_name"),
                            IPAddress = dr.GetString("str_ip_address"),
                            Group = new Group { Name = dr.GetString("group_name") },
                        };
                        pMClientWisePopupTable.IncDateTime = dr.GetDateTime("incident_date");
                        pMClientWisePopupTable.ScanType = dr.GetInt32("scan_type");
                        list.Add(pMClientWisePopupTable);
                    }
                    dr.Close();
                    dr.Dispose();
                }
            }
            return list;
        }
    }
}
