/*
 * Reads on-demand data loss prevention incident tables and device control report data from MySQL
 * stored procedures, and maps each result row into model objects. Each public method opens its own
 * connection from GetConnection and runs a stored procedure with parameters taken from a
 * ReportsFilter. It reads the rows in order and returns a list, a count or a chart object. The
 * filter carries all request state, and calls share nothing except the connection factory and the
 * CommandTimeout value. GetDeviceControlReportsChart runs three procedures in sequence on one
 * connection, and two of them are the same procedures, with the same mapping, that
 * GetDeviceControlSummary1 and GetDeviceControlSummary2 run on their own.
 */
using epswebapp.Models;
using epswebapp.Util;
using epswebapp.ViewModels.Reports;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Web;

namespace epswebapp.DBHelpers
{
    public static partial class ReportsDbHelper
    {
        /// <summary>
        /// Returns one page of on-demand data loss prevention incidents for a single matched item
        /// id, with one DataLossPrev per row in the order the procedure returns them. A result with
        /// no rows gives an empty list, not null.
        /// </summary>
        public static List<DataLossPrev> GetDlpODChartDetailsTable(ReportsFilter reportFilter)
        {
            List<DataLossPrev> records = new List<DataLossPrev>();

            // The using block disposes the connection when the method leaves, including when a
            // read throws, so no connection outlives the call.
            using (MySqlConnection conn = GetConnection())
            {
                string qryStr = "dlp_od_rpt_get_chart_details_table_pr";
                conn.Open();
                using (MySqlCommand command = new MySqlCommand(qryStr, conn))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    // The parameter names must match the procedure's declared parameters, since
                    // Connector/NET binds stored procedure parameters by name; renaming one here
                    // without changing the procedure breaks the call.
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // A null computer name or user name is sent as an empty string, so these two
                    // parameters always carry a string value rather than null.
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = (reportFilter.ComputerName ?? "");
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = (reportFilter.UserName ?? "");
                    // A single integer matched item id goes into this position;
                    // GetDlpODChartDetailsTable_forOther sends an other-item value here instead.
                    command.Parameters.Add("@par_matched_item_id", MySqlDbType.Int32).Value = reportFilter.MatchedItemId;
                    command.Parameters.Add("@par_content_type_id", MySqlDbType.Int32).Value = reportFilter.ContentTypeId;
                    // StartIndex and MaxRecords are passed straight through; how they cut the
                    // result into a page is decided inside the procedure.
                    command.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    command.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    command.CommandTimeout = CommandTimeout;

                    // Columns are read by name, so the procedure's result set must keep these
                    // names. A missing column, or a NULL in a column read with GetString or
                    // GetDateTime, throws and ends the whole call without returning a partial
                    // list.
                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        DataLossPrev record = new DataLossPrev();
                        record.IncDateTime = reader.GetDateTime("incident_date");
                        record.FileType = reader.GetString("file_type");
                        record.FilePath = reader.GetString("file_path");
                        record.Username = reader.GetString("username");

                        // Each record gets its own new Client filled from the same row, so no two
                        // records share a Client instance.
                        record.Client = new Client();
                        record.Client.ComputerName = reader.GetString("computer_name");
                        record.Client.IPAddress = reader.GetString("str_ip_address");
                        record.Client.DomainName = reader.GetString("domain_name");
                        
                        records.Add(record);
                    }

                    // The reader is closed before the command and the connection are disposed as
                    // their using blocks end.
                    reader.Close();
                    reader.Dispose();
                }
            }

            return records;
        }
        public static List<DataLossPrev> GetDlpODChartDetailsTable_forOther(ReportsFilter reportFilter)
        {
            List<DataLossPrev> records = new List<DataLossPrev>();

            using (MySqlConnection conn = GetConnection())
            {
                string qryStr = "dlp_od_rpt_get_chart_details_table_for_other_pr";
                conn.Open();
                using (MySqlCommand command = new MySqlCommand(qryStr, conn))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = (reportFilter.ComputerName ?? "");
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = (reportFilter.UserName ?? "");
                    // OtherItemIds is passed as it stands, without the null-to-empty coalescing
                    // used for the two name parameters above.
                    command.Parameters.Add("@par_other_item_id", MySqlDbType.String).Value = (reportFilter.OtherItemIds);
                    command.Parameters.Add("@par_content_type_id", MySqlDbType.Int32).Value = reportFilter.ContentTypeId;
                    command.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    command.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    command.CommandTimeout = CommandTimeout;

                    // The column names and the mapping below must stay in step with
                    // GetDlpODChartDetailsTable, because both methods fill the same DataLossPrev
                    // and Client fields.
                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        DataLossPrev record = new DataLossPrev();
                        record.IncDateTime = reader.GetDateTime("incident_date");
                        record.FileType = reader.GetString("file_type");
                        record.FilePath = reader.GetString("file_path");
                        record.Username = reader.GetString("username");

                        record.Client = new Client();
                        record.Client.ComputerName = reader.GetString("computer_name");
                        record.Client.IPAddress = reader.GetString("str_ip_address");
                        record.Client.DomainName = reader.GetString("domain_name");

                        records.Add(record);
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return records;
        }
        /// <summary>
        /// Builds the device control chart from three stored procedures run one after another on
        /// one open connection. The first gives the blocked-access totals for the chart, the second
        /// a per-user summary and the third a per-device-type summary. All three receive the same
        /// six filter parameters, so the three parts cover the same dates, group, names and device
        /// type.
        /// </summary>
        public static DeviceControlChart GetDeviceControlReportsChart(ReportsFilter reportFilter)
        {
            DeviceControlChart deviceControlChart = new DeviceControlChart();
            // The pair list is created before any query, so it is empty rather than null when no
            // row passes the nonzero check below.
            deviceControlChart.keyValuePairList = new List<KeyValuePair<string, int>>();

            using (MySqlConnection conn = GetConnection())
            {
                string qryStr = "device_rpt_get_chart_pr";
                conn.Open();
                using (MySqlCommand command = new MySqlCommand(qryStr, conn))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = (reportFilter.ComputerName ?? "");
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = (reportFilter.UserName ?? "");
                    command.Parameters.Add("@par_device_type_id", MySqlDbType.Int32).Value = reportFilter.DeviceTypeId;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // A row with both counts zero adds nothing. Otherwise the row adds two
                        // pairs in a fixed order, access first and write second, even when one of
                        // the counts is zero. For example, access 5 and write 0 adds (Access
                        // Blocked, 5) and then (Write Access Blocked, 0). If more than one row
                        // qualified, the two labels would repeat once per row.
                        if (reader.GetInt32("access_blocked_record_count") != 0 || reader.GetInt32("write_access_blocked_record_count") != 0)
                        {
                            KeyValuePair<string, int> pair = new KeyValuePair<string, int>("Access Blocked", reader.GetInt32("access_blocked_record_count"));
                            deviceControlChart.keyValuePairList.Add(pair);

                            pair = new KeyValuePair<string, int>("Write Access Blocked", reader.GetInt32("write_access_blocked_record_count"));
                            deviceControlChart.keyValuePairList.Add(pair);
                        }
                    }

                    // The reader must be closed before the next command runs, because the same
                    // MySqlConnection is reused for the next two procedures and a MySqlConnection
                    // allows only one open data reader at a time.
                    reader.Close();
                    reader.Dispose();
                }

                // This block repeats GetDeviceControlSummary1: it uses the same procedure,
                // parameters and column mapping, so this table matches that method's result for
                // the same filter. No nonzero check applies here, and every row becomes an entry.
                deviceControlChart.topUserTable = new List<ReportChartSummary>();
                qryStr = "device_rpt_get_chart_summ_1_pr";
                using (MySqlCommand command = new MySqlCommand(qryStr, conn))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = (reportFilter.ComputerName ?? "");
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = (reportFilter.UserName ?? "");
                    command.Parameters.Add("@par_device_type_id", MySqlDbType.Int32).Value = reportFilter.DeviceTypeId;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        ReportChartSummary reportChartSummary = new ReportChartSummary();
                        reportChartSummary.Username = reader.GetString("username");
                        reportChartSummary.ComputerName = reader.GetString("computer_name");
                        reportChartSummary.Count = reader.GetInt32("incident_count");
                        reportChartSummary.ComputerId = reader.GetInt32("client_id");
                        reportChartSummary.userId = reader.GetInt32("user_id");

                        deviceControlChart.topUserTable.Add(reportChartSummary);
                    }

                    // This reader is closed for the same reason as the first: the third procedure
                    // runs next on the same connection.
                    reader.Close();
                    reader.Dispose();
                }


                // This block repeats the query and mapping of GetDeviceControlSummary2, including
                // its rule for which rows are kept.
                deviceControlChart.deviceTypeTable = new List<ReportChartSummary>();
                qryStr = "device_rpt_get_chart_summ_2_pr";
                using (MySqlCommand command = new MySqlCommand(qryStr, conn))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = (reportFilter.ComputerName ?? "");
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = (reportFilter.UserName ?? "");
                    command.Parameters.Add("@par_device_type_id", MySqlDbType.Int32).Value = reportFilter.DeviceTypeId;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // This keeps a device type when either count is nonzero. For example,
                        // access 3 and write 0 is kept here. GetDeviceControlSummary2 uses the
                        // same procedure and the same rule, so the two lists agree for the same
                        // filter.
                        if (reader.GetInt32("access_blocked_record_count") != 0 || reader.GetInt32("write_access_blocked_record_count") != 0)
                        {
                            ReportChartSummary reportChartSummary = new ReportChartSummary();
                            // The display name is derived from the numeric device type id by
                            // MyFormat.GetDeviceTypeName, and the raw id is also kept in
                            // DeviceTypeId for later lookups.
                            reportChartSummary.DeviceType = MyFormat.GetDeviceTypeName(reader.GetInt32("device_type_id"));
                            reportChartSummary.AccessBlockedCount = reader.GetInt32("access_blocked_record_count");
                            reportChartSummary.WriteAccessBlockedCount = reader.GetInt32("write_access_blocked_record_count");
                            reportChartSummary.DeviceTypeId = reader.GetInt32("device_type_id");
                            deviceControlChart.deviceTypeTable.Add(reportChartSummary);
                        }
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            // Each of the three lists is created before its query runs, so all three are non-null
            // on return even when every procedure yields no rows.
            return deviceControlChart;
        }

        /// <summary>
        /// Returns one page of device control incidents, one DeviceControl per row, for the
        /// filter's dates, group, names and device type. Compared with GetDeviceControlReportsCount
        /// it only adds the two paging parameters, so that method gives the total across all pages
        /// for the same filter.
        /// </summary>
        public static List<DeviceControl> GetDeviceControlReportsTable(ReportsFilter reportFilter)
        {
            List<DeviceControl> records = new List<DeviceControl>();

            using (MySqlConnection conn = GetConnection())
            {
                string qryStr = "device_rpt_get_table_pr";
                conn.Open();
                using (MySqlCommand command = new MySqlCommand(qryStr, conn))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = (reportFilter.ComputerName ?? "");
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = (reportFilter.UserName ?? "");
                    command.Parameters.Add("@par_device_type_id", MySqlDbType.Int32).Value = reportFilter.DeviceTypeId;
                    command.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    command.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    command.CommandTimeout = CommandTimeout;

                    // Every column below is read by name, and a NULL in any of them makes the
                    // typed getter throw, so the whole page fails rather than skipping the row.
                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        DeviceControl record = new DeviceControl();
                        record.IncDateTime = reader.GetDateTime("incident_date");
                        record.DeviceName = reader.GetString("device_name");
                        // Only the formatted type name is stored on the record; the numeric device
                        // type id is not kept here.
                        record.DeviceTypeName = MyFormat.GetDeviceTypeName(reader.GetInt32("device_type_id"));
                        record.SerialNumber = reader.GetString("serial_number");
                        // The username column fills both the record's UserName and, further down,
                        // the Client's Username, so the two always hold the same value for a row.
                        record.UserName = reader.GetString("username");
                        // ActionTakenId keeps the raw action id, and this method looks up no name
                        // for it.
                        record.ActionTakenId = reader.GetInt32("action_id");

                        record.Client = new Client();
                        // Unlike the data loss prevention records, the Client here carries its
                        // numeric id and no IP address.
                        record.Client.ClientId = reader.GetInt32("client_id");
                        record.Client.ComputerName = reader.GetString("computer_name");
                        record.Client.Username = reader.GetString("username");
                        record.Client.DomainName = reader.GetString("domain_name");
                        
                        records.Add(record);
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return records;
        }

        /// <summary>
        /// Returns the number of device control incidents for the same filters as
        /// GetDeviceControlReportsTable, without paging. Only the first row is read, and when the
        /// procedure returns no row the result stays 0.
        /// </summary>
        public static int GetDeviceControlReportsCount(ReportsFilter reportFilter)
        {
            int totalRecords = 0;

            using (MySqlConnection conn = GetConnection())
            {
                string qryStr = "device_rpt_get_count_pr";
                conn.Open();
                using (MySqlCommand command = new MySqlCommand(qryStr, conn))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = (reportFilter.ComputerName ?? "");
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = (reportFilter.UserName ?? "");
                    command.Parameters.Add("@par_device_type_id", MySqlDbType.Int32).Value = reportFilter.DeviceTypeId;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        // A NULL in record_count throws here instead of giving 0; the 0 default
                        // covers only the case where no row comes back.
                        totalRecords = reader.GetInt32("record_count");
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return totalRecords;
        }

        /// <summary>
        /// Returns the per-user, per-computer incident counts from the first summary procedure,
        /// each with its client id and user id. Every row is kept in the procedure's order, with no
        /// nonzero check.
        /// </summary>
        public static List<ReportChartSummary> GetDeviceControlSummary1(ReportsFilter reportFilter)
        {
            List<ReportChartSummary> reportChartSummaryList = new List<ReportChartSummary>();

            using (MySqlConnection conn = GetConnection())
            {
                string qryStr = "device_rpt_get_chart_summ_1_pr";
                conn.Open();
                using (MySqlCommand command = new MySqlCommand(qryStr, conn))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = (reportFilter.ComputerName ?? "");
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = (reportFilter.UserName ?? "");
                    command.Parameters.Add("@par_device_type_id", MySqlDbType.Int32).Value = reportFilter.DeviceTypeId;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        ReportChartSummary reportChartSummary = new ReportChartSummary();
                        reportChartSummary.Username = reader.GetString("username");
                        reportChartSummary.ComputerName = reader.GetString("computer_name");
                        reportChartSummary.Count = reader.GetInt32("incident_count");
                        reportChartSummary.ComputerId = reader.GetInt32("client_id");
                        reportChartSummary.userId = reader.GetInt32("user_id");
                        reportChartSummaryList.Add(reportChartSummary);
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return reportChartSummaryList;
        }

        /// <summary>
        /// Returns the per-device-type blocked counts from the second summary procedure, in the
        /// procedure's order, keeping only the rows that pass the check in the loop.
        /// </summary>
        public static List<ReportChartSummary> GetDeviceControlSummary2(ReportsFilter reportFilter)
        {
            List<ReportChartSummary> reportChartSummaryList = new List<ReportChartSummary>();

            using (MySqlConnection conn = GetConnection())
            {
                string qryStr = "device_rpt_get_chart_summ_2_pr";
                conn.Open();
                using (MySqlCommand command = new MySqlCommand(qryStr, conn))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = (reportFilter.ComputerName ?? "");
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = (reportFilter.UserName ?? "");
                    command.Parameters.Add("@par_device_type_id", MySqlDbType.Int32).Value = reportFilter.DeviceTypeId;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // A row is kept when either count is nonzero. For example, access 3 and
                        // write 0 is kept here, as in the chart's device type table.
                        if (reader.GetInt32("access_blocked_record_count") != 0 || reader.GetInt32("write_access_blocked_record_count") != 0)
                        {
                            ReportChartSummary reportChartSummary = new ReportChartSummary();
                            // The device type name comes from MyFormat.GetDeviceTypeName, and the
                            // numeric id is stored as well in DeviceTypeId.
                            reportChartSummary.DeviceType = MyFormat.GetDeviceTypeName(reader.GetInt32("device_type_id"));
                            reportChartSummary.AccessBlockedCount = reader.GetInt32("access_blocked_record_count");
                            reportChartSummary.WriteAccessBlockedCount = reader.GetInt32("write_access_blocked_record_count");
                            reportChartSummary.DeviceTypeId = reader.GetInt32("device_type_id");
                            reportChartSummaryList.Add(reportChartSummary);
                        }
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return reportChartSummaryList;
        }

        /// <summary>
        /// Returns one page of device control incidents for one user and one client, chosen by
        /// numeric ids instead of the group and name filters used by the other device methods. The
        /// device type filter and the paging values still apply.
        /// </summary>
        public static List<DeviceControl> GetDeviceControlChartSummaryDetails1(ReportsFilter reportFilter)
        {
            List<DeviceControl> records = new List<DeviceControl>();

            using (MySqlConnection conn = GetConnection())
            {
                string qryStr = "device_rpt_get_chart_summ_1_details_pr";
                conn.Open();
                using (MySqlCommand command = new MySqlCommand(qryStr, conn))
                {
                    command.CommandType = System.Data.CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    // UserId and ClientId take the place of the group, computer name and user name
                    // parameters used elsewhere in this class.
                    command.Parameters.Add("@par_user_id", MySqlDbType.Int32).Value = reportFilter.UserId;
                    command.Parameters.Add("@par_client_id", MySqlDbType.Int32).Value = reportFilter.ClientId;
                    command.Parameters.Add("@par_device_type_id", MySqlDbType.Int32).Value = reportFilter.DeviceTypeId;
                    command.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    command.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        DeviceControl record = new DeviceControl();
                        record.IncDateTime = reader.GetDateTime("incident_date");
                        record.DeviceName = reader.GetString("device_name");
                        // Unlike GetDeviceControlReportsTable, records here carry a manufacturer.
                        // This mapping sets no Client or UserName, so those fields keep whatever a
                        // new DeviceControl holds.
                        record.Manufacturer = reader.GetString("manufacturer");
                        record.DeviceTypeName = MyFormat.GetDeviceTypeName(reader.GetInt32("device_type_id"));
                        record.SerialNumber = reader.GetString("serial_number");
                        record.ActionTakenId = reader.GetInt32("action_id");
                        records.Add(record);
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            // A result with no rows gives an empty list, and an exception from any read escapes
            // after the using blocks dispose the command and the connection.
            return records;
        }
    }
}
