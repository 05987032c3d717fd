/*
 * Reads security report data from MySQL stored procedures for device control, IPS, port scan, DDoS
 * and asset management, and maps the rows into model objects or plain counts. Every method follows
 * the same path: it opens its own connection from GetConnection, binds fields of a ReportsFilter
 * as procedure parameters, applies the class-wide CommandTimeout, reads the rows and closes the
 * reader. Table methods also send StartIndex and MaxRecords so they return one page. The matching
 * count methods send the same filters without paging and return a single record_count, so a caller
 * can show a page together with the total it belongs to.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using epswebapp.Models;
using System.Data;
using Newtonsoft.Json;
using epswebapp.ViewModels.Reports;

namespace epswebapp.DBHelpers
{
    public static partial class ReportsDbHelper
    {
        /// <summary>
        /// Returns one page of device control events filtered by date range, group, computer, user,
        /// device type and action. Each row becomes a DeviceControl with a nested Client. If the
        /// procedure returns no rows, the result is an empty list, never null.
        /// </summary>
        public static List<DeviceControl> GetDeviceControlChartSummaryDetails2(ReportsFilter reportFilter)
        {
            var logList = new List<DeviceControl>();
            // Each call gets its own connection, and the using block disposes it even if opening,
            // executing or reading throws.
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "device_rpt_get_chart_summ_2_details_pr";
                conn.Open();
                // The command text is the procedure name, not SQL, because CommandType is set to
                // StoredProcedure on the next line.
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Both dates are bound as MySqlDbType.Date, so the procedure receives calendar
                    // dates built from the filter's start and end DateTime values.
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // A null computer or user name is sent as an empty string rather than a
                    // database NULL, so these parameters always carry a string value into the
                    // procedure.
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_device_type_id", MySqlDbType.Int32).Value = reportFilter.DeviceTypeId;
                    cmd.Parameters.Add("@par_action_id", MySqlDbType.Int32).Value = reportFilter.ActionId;
                    // StartIndex and MaxRecords are passed through unchanged and declared as
                    // String parameters. How they select a page is decided by the procedure.
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    // The same class-wide CommandTimeout is applied to every command in these
                    // methods, so one slow report procedure is limited the same way as the others.
                    cmd.CommandTimeout = CommandTimeout;
                    // The reader is not wrapped in a using. It is closed and disposed explicitly
                    // once the loop ends.
                    MySqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        var dc = new DeviceControl();
                        // Columns are read by name, so the procedure's result set must keep these
                        // column names for the mapping to work.
                        dc.DeviceName = reader.GetString("device_name");
                        dc.Manufacturer = reader.GetString("manufacturer");
                        // The username column is read twice: once into DeviceControl.UserName and
                        // once into the nested Client. Both therefore carry the same value for the
                        // same row.
                        dc.UserName = reader.GetString("username");
                        dc.Client = new Client() {
                            Username = reader.GetString("username"),
                            ComputerName = reader.GetString("computer_name")
                        };
                        dc.SerialNumber = reader.GetString("serial_number");
                        // ActionTakenId keeps the raw numeric action id from the row; no label is
                        // attached here.
                        dc.ActionTakenId = reader.GetInt32("action_id");
                        logList.Add(dc);
                    }
                    // Close and Dispose run only after the loop finishes normally. If a read
                    // throws, the enclosing using blocks still dispose the command and the
                    // connection.
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return logList;
        }

        /// <summary>
        /// Turns the blocked-access counts from the chart procedure into label/value pairs for a
        /// tabular display. It filters by date, group, computer, user and device type, but sends no
        /// action id and no paging values.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetDeviceControlTabularCount(ReportsFilter reportFilter)
        {
            var keyValuePairList = new List<KeyValuePair<string, int>>();
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "device_rpt_get_chart_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_device_type_id", MySqlDbType.Int32).Value = reportFilter.DeviceTypeId;

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // A row where both counts are zero adds nothing to the list. If every row
                        // is all zeros, the method returns an empty list, which a caller can treat
                        // as nothing to show.
                        if (reader.GetInt32("access_blocked_record_count") != 0 || reader.GetInt32("write_access_blocked_record_count") != 0)
                        {
                            // Once either count is nonzero, both labels are added, including a
                            // zero one. For example, counts of 3 and 0 give ("Access Blocked", 3)
                            // and then ("Write Access Blocked", 0). With several rows the labels
                            // repeat per row and are not summed.
                            KeyValuePair<string, int> accessBlocked = new KeyValuePair<string, int>("Access Blocked", reader.GetInt32("access_blocked_record_count"));
                            keyValuePairList.Add(accessBlocked);

                            KeyValuePair<string, int> accessWriteBlocked = new KeyValuePair<string, int>("Write Access Blocked", reader.GetInt32("write_access_blocked_record_count"));
                            keyValuePairList.Add(accessWriteBlocked);
                        }
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return keyValuePairList;
        }

        /// <summary>
        /// Returns one page of IPS incidents for the date, group, computer and user filters.
        /// GetIpsReportsCount gives the matching total without paging.
        /// </summary>
        public static List<IdsIps> GetIpsReportsTable(ReportsFilter reportFilter)
        {
            var dataList = new List<IdsIps>();
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "ips_rpt_get_table_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // These are the only two parameters that GetIpsReportsCount does not send, so
                    // its total covers every row this filter could page through.
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        IdsIps data = new IdsIps();

                        // The incident timestamp is read with GetDateTime, so it keeps its time of
                        // day, unlike the Date-typed filter bounds.
                        data.IncDateTime = reader.GetDateTime("incident_date");
                        data.VulnerabilityDetected = reader.GetString("vulnerability");
                        data.ActionTaken = reader.GetString("action_taken");
                        data.RuleDescription = reader.GetString("rule_desc");
                        data.RuleReference = reader.GetString("rule_ref");

                        // A new Client is built for each row with id, computer, domain and user.
                        // Of the three IdsIps readers here, only this one fills Username on the
                        // Client.
                        data.Client = new Client()
                        {
                            ClientId = reader.GetInt32("client_id"),
                            ComputerName = reader.GetString("computer_name"),
                            DomainName = reader.GetString("domain_name"),
                            Username = reader.GetString("username")
                        };
                        dataList.Add(data);
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return dataList;
        }

        /// <summary>
        /// Returns the number of IPS incidents matching the same filters as GetIpsReportsTable,
        /// minus paging.
        /// </summary>
        public static int GetIpsReportsCount(ReportsFilter reportFilter)
        {
            int count = 0;
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "ips_rpt_get_count_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    // Only the first row is read. If the procedure returns no row, count stays at
                    // its initial 0, so an empty result and a zero count look the same to the
                    // caller.
                    if (reader.Read())
                    {
                        count = reader.GetInt32("record_count");
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return count;
        }

        /// <summary>
        /// Returns one page of port scan incidents. Unlike the IPS and asset reports, it sends no
        /// username filter, only date, group and computer name.
        /// </summary>
        public static List<IdsIps> GetPortScanReportsTable(ReportsFilter reportFilter)
        {
            var dataList = new List<IdsIps>();
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "portscan_rpt_get_table_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        IdsIps data = new IdsIps();

                        data.IncDateTime = reader.GetDateTime("incident_date");
                        // The attacker IP and MAC are kept as the strings the procedure returns;
                        // no parsing or format check happens here.
                        data.AttackerIP = reader.GetString("attacker_ip");
                        data.ActionTaken = reader.GetString("action_taken");
                        data.AttackerMacAddress = reader.GetString("attacker_mac");
                        // The scanned ports arrive as one string column and are stored as-is.
                        // Splitting them into individual ports, if needed, is left to the
                        // consumer.
                        data.ScannedPorts = reader.GetString("scanports");

                        // Client here gets id, computer and domain only, so Client.Username keeps
                        // its default for port scan rows.
                        data.Client = new Client()
                        {
                            ClientId = reader.GetInt32("client_id"),
                            ComputerName = reader.GetString("computer_name"),
                            DomainName = reader.GetString("domain_name")
                        };
                        dataList.Add(data);
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return dataList;
        }

        /// <summary>
        /// Returns the port scan total for the same date, group and computer filters as
        /// GetPortScanReportsTable. It also has no username parameter, so the two stay consistent.
        /// </summary>
        public static int GetPortScanReportsCount(ReportsFilter reportFilter)
        {
            int count = 0;
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "portscan_rpt_get_count_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    // Only the first row's record_count is used, and no row leaves the result at
                    // 0.
                    if (reader.Read())
                    {
                        count = reader.GetInt32("record_count");
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return count;
        }

        /// <summary>
        /// Returns one page of DDoS incidents with the same filters and paging as the port scan
        /// table. It reads the DDoS procedure instead.
        /// </summary>
        public static List<IdsIps> GetDdosReportsTable(ReportsFilter reportFilter)
        {
            var dataList = new List<IdsIps>();
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "ddos_rpt_get_table_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        IdsIps data = new IdsIps();

                        data.IncDateTime = reader.GetDateTime("incident_date");
                        // The attacker fields match the port scan mapping except that there is no
                        // scanports column. ScannedPorts therefore keeps its default on DDoS rows.
                        data.AttackerIP = reader.GetString("attacker_ip");
                        data.ActionTaken = reader.GetString("action_taken");
                        data.AttackerMacAddress = reader.GetString("attacker_mac");

                        // Client carries id, computer and domain; no username is read for DDoS
                        // rows.
                        data.Client = new Client()
                        {
                            ClientId = reader.GetInt32("client_id"),
                            ComputerName = reader.GetString("computer_name"),
                            DomainName = reader.GetString("domain_name")
                        };
                        dataList.Add(data);
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return dataList;
        }

        /// <summary>
        /// Returns the DDoS total for the date, group and computer filters. These are the table's
        /// filters without StartIndex and MaxRecords.
        /// </summary>
        public static int GetDdosReportsCount(ReportsFilter reportFilter)
        {
            int count = 0;
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "ddos_rpt_get_count_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    // As in the other count methods, a missing row yields 0 rather than an error.
                    if (reader.Read())
                    {
                        count = reader.GetInt32("record_count");
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return count;
        }

        /// <summary>
        /// Returns one page of asset management changes, filtered by date, group, computer, user
        /// and asset category.
        /// </summary>
        public static List<AssetMgmt> GetAssetMgmtReportsTable(ReportsFilter reportFilter)
        {
            var dataList = new List<AssetMgmt>();
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "assets_rpt_get_table_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // CategoryId is bound as a String parameter, whatever its type on the filter,
                    // and is sent as it stands.
                    cmd.Parameters.Add("@par_category_id", MySqlDbType.String).Value = reportFilter.CategoryId;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        AssetMgmt data = new AssetMgmt();

                        data.IncDateTime = reader.GetDateTime("incident_date");
                        // The asset_name column is stored in DeviceName, and the incident time is
                        // read with its time of day.
                        data.DeviceName = reader.GetString("asset_name");
                        data.Details = reader.GetString("details");
                        // Here the username goes on the AssetMgmt object itself, while the nested
                        // Client gets only id, computer and domain.
                        data.UserName = reader.GetString("username");
                        data.Client = new Client()
                        {
                            ClientId = reader.GetInt32("client_id"),
                            ComputerName = reader.GetString("computer_name"),
                            DomainName = reader.GetString("domain_name")
                        };
                        dataList.Add(data);
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return dataList;
        }

        /// <summary>
        /// Returns the asset change total for the same category, computer, user, date and group
        /// filters as GetAssetMgmtReportsTable, minus paging.
        /// </summary>
        public static int GetAssetMgmtReportsCount(ReportsFilter reportFilter)
        {
            int count = 0;
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "assets_rpt_get_count_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_category_id", MySqlDbType.String).Value = reportFilter.CategoryId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    // Only the first row is read, and no row leaves the count at 0.
                    if (reader.Read())
                    {
                        count = reader.GetInt32("record_count");
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return count;
        }

        /// <summary>
        /// Returns one chart entry per row from the asset summary procedure, each with a computer
        /// name, its client id and its incident count. No paging is sent, so every row the
        /// procedure returns ends up in the list.
        /// </summary>
        public static List<ReportChartSummary> GetAssetMgmtReportsChart(ReportsFilter reportFilter)
        {
            var dataList = new List<ReportChartSummary>();
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "assets_rpt_get_chart_summ_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_category_id", MySqlDbType.String).Value = reportFilter.CategoryId;
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        ReportChartSummary data = new ReportChartSummary();
                        // incident_count goes into Changes and client_id into ComputerId. For
                        // example, a row for a computer with id 7 and 12 incidents gives
                        // ComputerName set, Changes = 12 and ComputerId = 7.
                        data.ComputerName = reader.GetString("computer_name");
                        data.Changes = reader.GetInt32("incident_count");
                        data.ComputerId = reader.GetInt32("client_id");
                        dataList.Add(data);
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return dataList;
        }

        /// <summary>
        /// Returns a total from a different procedure than GetAssetMgmtReportsCount, the
        /// summary-details count. It uses the same six filter parameters, so it can differ from the
        /// table total only by what that procedure counts.
        /// </summary>
        public static int GetAssetMgmtReportsSummaryCount(ReportsFilter reportFilter)
        {
            int count = 0;
            using (MySqlConnection conn = GetConnection())
            {
                string procName = "assets_rpt_get_summ_details_count_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_category_id", MySqlDbType.String).Value = reportFilter.CategoryId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";

                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    // Only the first row's record_count is taken, and an empty result returns 0.
                    if (reader.Read())
                    {
                        count = reader.GetInt32("record_count");
                    }
                    reader.Close();  // close data reader
                    reader.Dispose(); // dispose data reader
                }
            }
            return count;
        }

    }
}
