/*
 * Runs report queries for the asset-management and application-control pages against MySQL and
 * maps each result row into view models or key/value lists. Most methods open their own connection
 * through GetConnection and apply the shared CommandTimeout. The report methods call stored
 * procedures with parameters taken from a ReportsFilter. The dropdown-list methods run inline SQL
 * and put an "All" entry first. Table and count methods come in pairs over the same filter: the
 * table call also sends StartIndex and MaxRecords for paging, and the count call leaves them out
 * so it returns the total across all pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using epswebapp.ViewModels.Reports;
using epswebapp.Util;
using MySql.Data.MySqlClient;
using epswebapp.Models;

namespace epswebapp.DBHelpers
{
    public static partial class ReportsDbHelper
    {
        /// <summary>
        /// Runs the asset summary procedure for the filter's date range, group, client, user and
        /// category, one page at a time, and returns one AssetMgmt per row in the order the
        /// procedure returns them.
        /// </summary>
        public static List<AssetMgmt> GetAssetMgmtReportsChartTable(ReportsFilter reportFilter)
        {
            List<AssetMgmt> assetMgmt = new List<AssetMgmt>();
            using (MySqlConnection conn = GetConnection())
            {
                // The connection is opened before the command is built; the command runs on that
                // open connection.
                string sproc_name = "assets_rpt_get_summ_details_pr";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(sproc_name, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // Appending an empty string turns ClientId into text, so a null ClientId is
                    // sent as an empty string rather than as NULL.
                    cmd.Parameters.Add("@par_client_id", MySqlDbType.String).Value = reportFilter.ClientId + "";
                    // A missing user name is sent as an empty string instead of NULL.
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_category_id", MySqlDbType.String).Value = reportFilter.CategoryId;
                    // StartIndex and MaxRecords choose the page of rows the procedure returns; the
                    // paired count is not read here.
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        AssetMgmt item = new AssetMgmt();
                        // Each column is read by name, so a renamed or missing column in the
                        // procedure output throws at this point.
                        item.IncDateTime = reader.GetDateTime("incident_date");
                        item.DeviceName = reader.GetString("asset_name");
                        item.Details = reader.GetString("details");
                        // SoftwareName and Activity are filled from the same asset_name and
                        // details columns as DeviceName and Details, so each pair always holds the
                        // same text.
                        item.SoftwareName = reader.GetString("asset_name");
                        item.Activity = reader.GetString("details");
                        item.UserName = reader.GetString("username");
                        assetMgmt.Add(item);
                    }
                    // The reader is closed before the command and connection using blocks end,
                    // which releases the connection for disposal.
                    reader.Close();
                    reader.Dispose();
                }
            }
            return assetMgmt;
        }

        /// <summary>
        /// Builds the operating-system dropdown from the sysinfo rows of clients that pass the
        /// status-bit test. Each value is "PlatformID,OSID", the format that the current-asset
        /// report methods split apart again.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetAssetOperatingSystemList()
        {
            List<KeyValuePair<string, string>> operatingSystems = new List<KeyValuePair<string, string>>();
            using (MySqlConnection conn = GetConnection())
            {
                // The constant 8 is concatenated into the SQL, which therefore reads
                // "client_status & 8 <> 8" and keeps only clients whose 8 bit is clear. For
                // example, status 5 gives 5 & 8 = 0 and is kept, while status 9 gives 9 & 8 = 8
                // and is dropped. DISTINCT works on the id pair, and the result is sorted by
                // OSName.
                string query = @"SELECT DISTINCT PlatformID, OSID FROM sysinfo AS a, client_master AS b WHERE a.ClientGuid = b.guid AND b.client_status & " + 8 + @" <> " + 8 + @" AND OSName IS NOT NULL ORDER BY OSName;";
                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    // The "All" entry comes first and holds "-1,-1", so it splits into platform -1
                    // and OS -1 like any real entry.
                    operatingSystems.Add(new KeyValuePair<string, string>(Resources.Common.All, "-1,-1"));
                    while (reader.Read())
                    {
                        // The display text comes from MyFormat.GetOsName for the two ids, and the
                        // value joins the same two ids with a comma, for example platform 2 and OS
                        // 10 give "2,10".
                        operatingSystems.Add(new KeyValuePair<string, string>(MyFormat.GetOsName(reader.GetInt32("PlatformID"), reader.GetInt32("OSID")),
                            reader.GetInt32("PlatformID") + "," + reader.GetInt32("OSID")));
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return operatingSystems;
        }

        /// <summary>
        /// Builds the installed-application dropdown from distinct program names across clients
        /// that pass the same status-bit test. The text and the value are both the name.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetAssetApplicationList()
        {
            List<KeyValuePair<string, string>> applications = new List<KeyValuePair<string, string>>();
            using (MySqlConnection conn = GetConnection())
            {
                // NULL names are removed in SQL, so GetString below never sees NULL for this
                // column.
                string query = @"SELECT DISTINCT Name FROM installed_programs AS a, client_master AS b WHERE a.ClientGuid = b.guid AND b.client_status & " + 8 + @" <> " + 8 + @" AND Name IS NOT NULL ORDER BY Name;";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    // The "All" entry carries an empty value, the same value that a null
                    // ApplicationName becomes when the current-asset methods send it.
                    applications.Add(new KeyValuePair<string, string>(Resources.Common.All, ""));
                    while (reader.Read())
                    {
                        // Names that are empty or only whitespace are skipped. Names that differ
                        // only by surrounding spaces stay as separate entries, because only this
                        // test trims and the added value is untrimmed.
                        if (reader.GetString("Name").Trim() != "")
                        {
                            applications.Add(new KeyValuePair<string, string>(reader.GetString("Name"), reader.GetString("Name")));
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return applications;
        }

        /// <summary>
        /// Builds the system-manufacturer dropdown with the same shape as the application list: an
        /// "All" entry with an empty value, then distinct non-blank names that serve as both text
        /// and value.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetAssetSystemManufacturerList()
        {
            List<KeyValuePair<string, string>> systemManufacturers = new List<KeyValuePair<string, string>>();
            using (MySqlConnection conn = GetConnection())
            {
                // Uses the same client_status bit filter and NULL exclusion as the other sysinfo
                // lists, sorted by manufacturer name.
                string query = @"SELECT DISTINCT SystemManufacturer FROM sysinfo AS a, client_master AS b WHERE a.ClientGuid = b.guid AND b.client_status & " + 8 + @" <> " + 8 + @" AND SystemManufacturer IS NOT NULL ORDER BY SystemManufacturer;";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    systemManufacturers.Add(new KeyValuePair<string, string>(Resources.Common.All, ""));
                    while (reader.Read())
                    {
                        // Whitespace-only manufacturer names are dropped here because SQL only
                        // removes NULLs.
                        if (reader.GetString("SystemManufacturer").Trim() != "")
                        {
                            systemManufacturers.Add(new KeyValuePair<string, string>(reader.GetString("SystemManufacturer"), reader.GetString("SystemManufacturer")));
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return systemManufacturers;
        }

        /// <summary>
        /// Builds the processor-name dropdown the same way as the manufacturer list, sourced from
        /// sysinfo.ProcessorName.
        /// </summary>
        public static List<KeyValuePair<string, string>> GetAssetProcessorList()
        {
            List<KeyValuePair<string, string>> processors = new List<KeyValuePair<string, string>>();
            using (MySqlConnection conn = GetConnection())
            {
                string query = @"SELECT DISTINCT ProcessorName FROM sysinfo AS a, client_master AS b WHERE a.ClientGuid = b.guid AND b.client_status & " + 8 + @" <> " + 8 + @" AND ProcessorName IS NOT NULL ORDER BY ProcessorName;";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    processors.Add(new KeyValuePair<string, string>(Resources.Common.All, ""));
                    while (reader.Read())
                    {
                        // Blank processor names are skipped, and NULLs were already removed by the
                        // query.
                        if (reader.GetString("ProcessorName").Trim() != "")
                        {
                            processors.Add(new KeyValuePair<string, string>(reader.GetString("ProcessorName"), reader.GetString("ProcessorName")));
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return processors;
        }

        /// <summary>
        /// Returns one page of clients that match the current-asset filter, including OS,
        /// application, manufacturer, RAM, processor and last-shutdown criteria. Each row becomes a
        /// Client with its hardware and OS details.
        /// </summary>
        public static List<Client> GetCurrentAssetReportsTable(ReportsFilter reportFilter)
        {
            List<Client> clients = new List<Client>();
            using (MySqlConnection conn = GetConnection())
            {
                string sproc_name = "assets_current_assets_rpt_get_table_pr";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(sproc_name, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // AssetOperatingSystem must hold "platform,os", as built by
                    // GetAssetOperatingSystemList. Element 0 is the platform id, for example
                    // "-1,-1" gives -1. A null value throws on Split, and a value without a comma
                    // throws when element 1 is read on the next line.
                    cmd.Parameters.Add("@par_osplatform_id", MySqlDbType.Int32).Value = reportFilter.AssetOperatingSystem.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0];
                    // Element 1 is the OS id. RemoveEmptyEntries means ",5" yields a single
                    // element, so this index would be out of range.
                    cmd.Parameters.Add("@par_os_id", MySqlDbType.Int32).Value = reportFilter.AssetOperatingSystem.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[1];
                    // A null ApplicationName, SystemManufacturer or ProcessorName is sent as an
                    // empty string, the value that the "All" dropdown entries carry.
                    cmd.Parameters.Add("@par_application_name", MySqlDbType.String).Value = reportFilter.ApplicationName ?? "";
                    cmd.Parameters.Add("@par_sys_manufacturer", MySqlDbType.String).Value = reportFilter.SystemManufacturer ?? "";
                    cmd.Parameters.Add("@par_ram", MySqlDbType.Int64).Value = reportFilter.RAM;
                    cmd.Parameters.Add("@par_processor", MySqlDbType.String).Value = reportFilter.ProcessorName ?? "";
                    // The last-shutdown bound comes from the filter's
                    // GetLastShutdownBeforeDateTime and is typed as a date parameter.
                    cmd.Parameters.Add("@par_last_shutdown", MySqlDbType.Date).Value = reportFilter.GetLastShutdownBeforeDateTime();
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        Client item = new Client();
                        item.ClientId = reader.GetInt32("client_id");
                        item.ComputerName = reader.GetString("computer_name");
                        item.DomainName = reader.GetString("domain_name");
                        item.IPAddress = reader.GetString("str_ip_address");
                        item.OperatingSystem = reader.GetString("OSName");
                        item.OSManufacturer = reader.GetString("SystemManufacturer");
                        item.ProcessorName = reader.GetString("ProcessorName");
                        // SystemLastShutDownTime is the only column checked for DBNull. When it is
                        // null, the property keeps whatever value a new Client gives it.
                        if (!Convert.IsDBNull(reader["SystemLastShutDownTime"]))
                        {
                            item.SystemLastShutDownTime = reader.GetDateTime("SystemLastShutDownTime");
                        }
                        // PhysicalRam is read as a decimal, while the RAM filter above is sent as
                        // a 64-bit integer.
                        item.Ram = reader.GetDecimal("PhysicalRam");
                        clients.Add(item);
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return clients;
        }

        /// <summary>
        /// Counts every client matching the same criteria as GetCurrentAssetReportsTable, without
        /// paging, so the caller can work out the number of pages.
        /// </summary>
        public static int GetCurrentAssetReportsCount(ReportsFilter reportFilter)
        {
            int count = 0;
            using (MySqlConnection conn = GetConnection())
            {
                string sproc_name = "assets_current_assets_rpt_get_count_pr";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(sproc_name, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Splits AssetOperatingSystem exactly as the table method does and has the
                    // same needs on its "platform,os" format.
                    cmd.Parameters.Add("@par_osplatform_id", MySqlDbType.Int32).Value = reportFilter.AssetOperatingSystem.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[0];
                    cmd.Parameters.Add("@par_os_id", MySqlDbType.Int32).Value = reportFilter.AssetOperatingSystem.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)[1];
                    cmd.Parameters.Add("@par_application_name", MySqlDbType.String).Value = reportFilter.ApplicationName ?? "";
                    cmd.Parameters.Add("@par_sys_manufacturer", MySqlDbType.String).Value = reportFilter.SystemManufacturer ?? "";
                    cmd.Parameters.Add("@par_ram", MySqlDbType.Int64).Value = reportFilter.RAM;
                    cmd.Parameters.Add("@par_processor", MySqlDbType.String).Value = reportFilter.ProcessorName ?? "";
                    cmd.Parameters.Add("@par_last_shutdown", MySqlDbType.Date).Value = reportFilter.GetLastShutdownBeforeDateTime();
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    // The loop runs over every returned row, so if the procedure returned more
                    // than one row the last record_count would be kept. With no rows, the count
                    // stays 0.
                    while (reader.Read())
                    {
                        count = reader.GetInt32("record_count");
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return count;
        }

        /// <summary>
        /// Returns chart data for on-access application-control incidents: one pair per row of
        /// category name and incident count, in procedure order.
        /// </summary>
        public static List<KeyValuePair<string,int>> GetAppConOnAccessScanReportsChart(ReportsFilter reportFilter)
        {
            List<KeyValuePair<string, int>> apps = new List<KeyValuePair<string, int>>();
            using (MySqlConnection conn = GetConnection())
            {
                string sproc_name = "appcon_oa_rpt_get_chart_pr";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(sproc_name, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // This report filters by computer name rather than client id. A null name is
                    // sent as an empty string.
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // A NULL category name or count in a row would throw here, because neither
                        // column is checked for DBNull.
                        KeyValuePair<string, int> item = new KeyValuePair<string, int>(reader.GetString("app_category_name"), reader.GetInt32("incident_count"));
                        apps.Add(item);
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return apps;
        }

        /// <summary>
        /// Returns one page of on-access application-control incidents for the date range, group,
        /// computer and user. Each row maps to an AppConOnAccessScan with a nested Client.
        /// </summary>
        public static List<AppConOnAccessScan> GetAppConOnAccessScanReportsTable(ReportsFilter reportFilter)
        {
            List<AppConOnAccessScan> apps = new List<AppConOnAccessScan>();
            using (MySqlConnection conn = GetConnection())
            {
                string sproc_name = "appcon_oa_rpt_get_table_pr";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(sproc_name, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // Paging values are sent here but not to GetAppConOnAccessScanReportsCount,
                    // which takes the same five filter parameters otherwise.
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        AppConOnAccessScan item = new AppConOnAccessScan();
                        item.IncDateTime = reader.GetDateTime("incident_date");
                        item.BlockedApplication = reader.GetString("application_name");
                        item.ApplicationVersion = reader.GetString("application_version");
                        item.ApplicationCategory = reader.GetString("app_category_name");
                        item.ApplicationPath = reader.GetString("application_path");
                        item.UserName = reader.GetString("username");
                        // The nested Client is filled from the same row, and its Username repeats
                        // the username column already stored on the item.
                        item.Client = new Client() { ClientId = reader.GetInt32("client_id"), ComputerName = reader.GetString("computer_name"), Username = reader.GetString("username"), DomainName = reader.GetString("domain_name") };
                        apps.Add(item);
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return apps;
        }

        /// <summary>
        /// Counts all on-access incidents matching the filter without paging. It reads only the
        /// first row and returns 0 when the procedure returns none.
        /// </summary>
        public static int GetAppConOnAccessScanReportsCount(ReportsFilter reportFilter)
        {
            int count = 0;
            using (MySqlConnection conn = GetConnection())
            {
                string sproc_name = "appcon_oa_rpt_get_count_pr";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(sproc_name, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    // Unlike GetCurrentAssetReportsCount, this reads a single row with if rather
                    // than looping.
                    if (reader.Read())
                    {
                        count = reader.GetInt32("record_count");
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return count;
        }

        /// <summary>
        /// Returns one page of on-demand scan results for the date range, group and computer. Each
        /// row holds the module, summary, authorized, unauthorized and installed application
        /// counts, and scan info.
        /// </summary>
        public static List<AppConApplicationInstalled> GetAppConApplicationInstalledReportsTable(ReportsFilter reportFilter)
        {
            List<AppConApplicationInstalled> apps = new List<AppConApplicationInstalled>();
            using (MySqlConnection conn = GetConnection())
            {
                string sproc_name = "appcon_od_rpt_get_table_pr";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(sproc_name, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    // This report has no user-name parameter, unlike the on-access report.
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        AppConApplicationInstalled item = new AppConApplicationInstalled();
                        item.IncDateTime = reader.GetDateTime("incident_date");
                        item.ModuleName = reader.GetString("module");
                        item.Summary = reader.GetString("summary");
                        item.UnAuthorizedAppCnt = reader.GetInt32("unauthorized_app_cnt");
                        item.AuthorizedAppCnt = reader.GetInt32("authorized_app_cnt");
                        // scan_info_type is read as an integer and scan_info_id as a string; each
                        // is stored as returned, with no conversion.
                        item.ScanInfoType = reader.GetInt32("scan_info_type");
                        item.InstalledAppCnt = reader.GetInt32("installed_app_cnt");
                        item.ScanInfoId = reader.GetString("scan_info_id");
                        // The nested Client also gets a Group that has only its Name set from
                        // group_name.
                        item.Client = new Client() { ClientId = reader.GetInt32("client_id"), ComputerName = reader.GetString("computer_name"), DomainName = reader.GetString("domain_name"), Group = new Group() { Name = reader.GetString("group_name") } };
                        apps.Add(item);
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return apps;
        }

        /// <summary>
        /// Counts all on-demand scan results for the same four filter parameters as
        /// GetAppConApplicationInstalledReportsTable, without paging. It returns 0 when no row
        /// comes back.
        /// </summary>
        public static int GetAppConApplicationInstalledReportsCount(ReportsFilter reportFilter)
        {
            int count = 0;
            using (MySqlConnection conn = GetConnection())
            {
                string sproc_name = "appcon_od_rpt_get_count_pr";

                conn.Open();

                using (MySqlCommand cmd = new MySqlCommand(sproc_name, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    // Only the first row is read for record_count, and any further rows are
                    // ignored.
                    if (reader.Read())
                    {
                        count = reader.GetInt32("record_count");
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return count;
        }
    }
}
