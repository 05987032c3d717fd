/*
 * Fetches report data from MySQL through stored procedures and maps each result row into report
 * view-model objects. Every method follows the same path: open a fresh connection from
 * GetConnection, build a stored-procedure command whose parameters come from a ReportsFilter,
 * apply the class-wide CommandTimeout, then read rows with a MySqlDataReader until it is
 * exhausted. The methods share no instance state, only the connection factory and timeout, so they
 * can be called in any order and independently. Chart and count methods return aggregates, while
 * the table methods pass the filter's StartIndex and MaxRecords so the procedure can return one
 * page of rows.
 */
using epswebapp.Models;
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
        /// Returns chart summary for On Demand Report.
        /// </summary>
        /// <param name="reportFilter"></param>
        /// <returns></returns>
        public static DlpOnDemandChart GetOnDemandChart(ReportsFilter reportFilter)
        {
            // All four lists are created before any query runs, so the caller always gets non-null
            // lists, even when a branch below is skipped or its procedure returns no rows.
            DlpOnDemandChart chart = new DlpOnDemandChart();
            chart.keyValuePairListForConfData = new List<KeyValuePair<string, int>>();
            chart.keyValuePairListForUserDefinedDict = new List<KeyValuePair<string, int>>();

            chart.dlpConfDataSummary = new List<ReportChartSummary>();
            chart.dlpUserDefinedDictSummary = new List<ReportChartSummary>();

            // One connection serves both branches. Each branch closes its reader before the next
            // command executes, because a MySQL connection can have only one open data reader at a
            // time.
            using (MySqlConnection dbConnection = GetConnection())
            {
                dbConnection.Open();

                // A ContentTypeId of 0 runs both branches. A value equal to ConfidentialData runs
                // only this one. Any other value skips both, and the chart comes back with four
                // empty lists.
                if (reportFilter.ContentTypeId == 0 || reportFilter.ContentTypeId == (int)Constants.EnumProtectionType.ConfidentialData)
                {
                    string query = "dlp_od_rpt_get_chart_pr";
                    using (MySqlCommand dbCommand = new MySqlCommand(query, dbConnection))
                    {
                        dbCommand.CommandType = System.Data.CommandType.StoredProcedure;

                        dbCommand.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                        dbCommand.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                        dbCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                        // A null computer or user name is sent as an empty string, so this
                        // parameter's value is never null. How the procedure treats an empty
                        // string is decided in the database.
                        dbCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                        dbCommand.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                        // The content type is fixed to this branch's constant rather than copied
                        // from the filter. When the filter holds 0, the procedure still receives a
                        // concrete type on each of the two calls.
                        dbCommand.Parameters.Add("@par_content_type_id", MySqlDbType.Int32).Value = (int)Constants.EnumProtectionType.ConfidentialData;

                        dbCommand.CommandTimeout = CommandTimeout;

                        MySqlDataReader dbReader = dbCommand.ExecuteReader();

                        while (dbReader.Read())
                        {
                            // Each row feeds two parallel lists: a label and count pair for
                            // plotting, and a summary that also keeps the item id. Both are
                            // appended in row order, so index i in one list describes the same row
                            // as index i in the other.
                            KeyValuePair<string, int> pair = new KeyValuePair<string, int>(dbReader.GetString("matched_item"), dbReader.GetInt32("incident_count"));
                            chart.keyValuePairListForConfData.Add(pair);

                            ReportChartSummary item = new ReportChartSummary();
                            item.MatchedItemId = dbReader.GetInt32("matched_item_id");
                            item.MatchedItem = dbReader.GetString("matched_item");
                            item.Count = dbReader.GetInt32("incident_count");

                            chart.dlpConfDataSummary.Add(item);
                        }
                        // Closing the reader here, inside the command's using block, frees the
                        // shared connection so the second branch can execute its own reader.
                        dbReader.Close();
                        dbReader.Dispose();
                    }
                }

                // This branch repeats the first one with the same procedure and the same filter
                // values. It differs only in the content type constant it sends and in the two
                // lists it fills.
                if (reportFilter.ContentTypeId == 0 || reportFilter.ContentTypeId == (int)Constants.EnumProtectionType.UserDefinedDict)
                {
                    string query = "dlp_od_rpt_get_chart_pr";
                    using (MySqlCommand dbCommand = new MySqlCommand(query, dbConnection))
                    {
                        dbCommand.CommandType = System.Data.CommandType.StoredProcedure;

                        dbCommand.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                        dbCommand.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                        dbCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                        dbCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                        dbCommand.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                        dbCommand.Parameters.Add("@par_content_type_id", MySqlDbType.Int32).Value = (int)Constants.EnumProtectionType.UserDefinedDict;

                        dbCommand.CommandTimeout = CommandTimeout;

                        MySqlDataReader dbReader = dbCommand.ExecuteReader();

                        while (dbReader.Read())
                        {
                            KeyValuePair<string, int> pair = new KeyValuePair<string, int>(dbReader.GetString("matched_item"), dbReader.GetInt32("incident_count"));
                            chart.keyValuePairListForUserDefinedDict.Add(pair);

                            ReportChartSummary item = new ReportChartSummary();
                            item.MatchedItemId = dbReader.GetInt32("matched_item_id");
                            item.MatchedItem = dbReader.GetString("matched_item");
                            item.Count = dbReader.GetInt32("incident_count");

                            chart.dlpUserDefinedDictSummary.Add(item);
                        }
                        dbReader.Close();
                        dbReader.Dispose();
                    }
                }
            }


            return chart;
        }

        /// <summary>
        /// Returns a list of details table for top users in data loss prevention report.
        /// </summary>
        /// <param name="reportFilter"></param>
        /// <returns></returns>
        public static List<DataLossPrev> GetDlpOATopUsersTable(ReportsFilter reportFilter)
        {
            // Unlike the other detail tables, this one filters by UserId and ClientId instead of
            // computer and user names. It fills only DomainName on the Client.
            List<DataLossPrev> list = new List<DataLossPrev>();

            using (MySqlConnection dbConnection = GetConnection())
            {
                string query = "dlp_oa_rpt_get_chart_summary_1_details_pr";

                dbConnection.Open();
                using (MySqlCommand dbCommand = new MySqlCommand(query, dbConnection))
                {
                    dbCommand.CommandType = System.Data.CommandType.StoredProcedure;

                    dbCommand.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    dbCommand.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    dbCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // Concatenating with an empty string sends UserId in its string form, and a
                    // null value becomes an empty string rather than null.
                    dbCommand.Parameters.Add("@par_user_id", MySqlDbType.String).Value = reportFilter.UserId + "";
                    dbCommand.Parameters.Add("@par_client_id", MySqlDbType.Int32).Value = reportFilter.ClientId;
                    dbCommand.Parameters.Add("@par_channel_type_id", MySqlDbType.Int32).Value = reportFilter.ChannelId;
                    // StartIndex and MaxRecords are handed to the procedure as the paging window.
                    // Rows come back already limited by the database, and the loop below adds
                    // every row it receives.
                    dbCommand.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    dbCommand.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    dbCommand.CommandTimeout = CommandTimeout;

                    MySqlDataReader dbReader = dbCommand.ExecuteReader();

                    while (dbReader.Read())
                    {
                        DataLossPrev detail = new DataLossPrev();

                        // The date and the string columns up to action_taken are read without a
                        // null check, so the procedure must return non-null values for them or the
                        // read throws. Only sender, receiver and subject are guarded.
                        detail.IncDateTime = dbReader.GetDateTime("incident_date");

                        detail.FilePath = dbReader.GetString("file_path");
                        detail.ContentType = dbReader.GetString("content_type");
                        detail.MatchedItem = dbReader.GetString("matched_item");
                        detail.ChannelType = dbReader.GetString("channel_type");
                        detail.ChannelDetails = dbReader.GetString("channel_details");
                        detail.ActionTaken = dbReader.GetString("action_taken");

                        // IsDBNull needs a column ordinal, so GetOrdinal looks up the index by
                        // name first. A database NULL becomes an empty string, which lets the view
                        // use these fields without null checks.
                        detail.Sender = dbReader.IsDBNull(dbReader.GetOrdinal("sender")) ? "" : dbReader.GetString("sender");
                        detail.Receiver = dbReader.IsDBNull(dbReader.GetOrdinal("receiver")) ? "" : dbReader.GetString("receiver");
                        detail.Subject = dbReader.IsDBNull(dbReader.GetOrdinal("subject")) ? "" : dbReader.GetString("subject");

                        // Only DomainName is set on this Client. Its other properties keep their
                        // defaults because this procedure's rows are not read for them.
                        detail.Client = new Client
                        {
                            DomainName = dbReader.GetString("domain_name")
                        };

                        list.Add(detail);
                    }
                    dbReader.Close();
                    dbReader.Dispose();
                }
            }

            return list;
        }


        /// <summary>
        /// Returns one page of incident detail rows filtered by date range, group, computer and
        /// user name, channel and content type. Each row also carries full client identity:
        /// computer name, IP address, domain and user.
        /// </summary>
        public static List<DataLossPrev> GetDlpOAContentTypeTable(ReportsFilter reportFilter)
        {
            List<DataLossPrev> list = new List<DataLossPrev>();

            using (MySqlConnection dbConnection = GetConnection())
            {
                string query = "dlp_oa_rpt_get_chart_summary_2_details_pr";

                dbConnection.Open();
                using (MySqlCommand dbCommand = new MySqlCommand(query, dbConnection))
                {
                    dbCommand.CommandType = System.Data.CommandType.StoredProcedure;

                    dbCommand.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    dbCommand.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    dbCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    dbCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    dbCommand.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    dbCommand.Parameters.Add("@par_channel_type_id", MySqlDbType.Int32).Value = reportFilter.ChannelId;
                    // ContentTypeId is passed through unchanged, including 0. Unlike
                    // GetOnDemandChart, this method does not split the work by type.
                    dbCommand.Parameters.Add("@par_content_type_id", MySqlDbType.Int32).Value = reportFilter.ContentTypeId;
                    dbCommand.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    dbCommand.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    dbCommand.CommandTimeout = CommandTimeout;

                    MySqlDataReader dbReader = dbCommand.ExecuteReader();

                    while (dbReader.Read())
                    {
                        DataLossPrev detail = new DataLossPrev();

                        detail.IncDateTime = dbReader.GetDateTime("incident_date");

                        detail.FilePath = dbReader.GetString("file_path");
                        detail.ContentType = dbReader.GetString("content_type");
                        detail.MatchedItem = dbReader.GetString("matched_item");
                        detail.ChannelType = dbReader.GetString("channel_type");
                        detail.ChannelDetails = dbReader.GetString("channel_details");
                        detail.ActionTaken = dbReader.GetString("action_taken");

                        detail.Sender = dbReader.IsDBNull(dbReader.GetOrdinal("sender")) ? "" : dbReader.GetString("sender");
                        detail.Receiver = dbReader.IsDBNull(dbReader.GetOrdinal("receiver")) ? "" : dbReader.GetString("receiver");
                        detail.Subject = dbReader.IsDBNull(dbReader.GetOrdinal("subject")) ? "" : dbReader.GetString("subject");
                        // The username column is read twice, once into the detail's Username and
                        // once into Client.Username, so both always hold the same value for a row.
                        detail.Username = dbReader.GetString("username");

                        detail.Client = new Client
                        {
                            ComputerName = dbReader.GetString("computer_name"),
                            IPAddress = dbReader.GetString("str_ip_address"),
                            DomainName = dbReader.GetString("domain_name"),
                            Username = dbReader.GetString("username")
                        };

                        list.Add(detail);
                    }
                    dbReader.Close();
                    dbReader.Dispose();
                }
            }

            return list;
        }


        /// <summary>
        /// Returns details for app vs user report.
        /// </summary>
        /// <param name="reportFilter"></param>
        /// <returns></returns>
        public static List<DataLossPrev> GetDlpOAApplicationTable(ReportsFilter reportFilter)
        {
            List<DataLossPrev> list = new List<DataLossPrev>();

            using (MySqlConnection dbConnection = GetConnection())
            {
                string query = "dlp_oa_rpt_get_chart_summary_3_details_pr";

                dbConnection.Open();
                using (MySqlCommand dbCommand = new MySqlCommand(query, dbConnection))
                {
                    dbCommand.CommandType = System.Data.CommandType.StoredProcedure;

                    dbCommand.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    dbCommand.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    dbCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    dbCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    dbCommand.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    dbCommand.Parameters.Add("@par_channel_type_id", MySqlDbType.Int32).Value = reportFilter.ChannelId;
                    // This filter differs from the content type table's: an application id takes
                    // the place of the content type id, and the other filters stay the same.
                    dbCommand.Parameters.Add("@par_application_id", MySqlDbType.Int32).Value = reportFilter.applicationId;
                    dbCommand.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    dbCommand.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    dbCommand.CommandTimeout = CommandTimeout;

                    MySqlDataReader dbReader = dbCommand.ExecuteReader();

                    while (dbReader.Read())
                    {
                        DataLossPrev detail = new DataLossPrev();

                        detail.IncDateTime = dbReader.GetDateTime("incident_date");

                        detail.FilePath = dbReader.GetString("file_path");
                        detail.ContentType = dbReader.GetString("content_type");
                        detail.MatchedItem = dbReader.GetString("matched_item");
                        detail.ChannelType = dbReader.GetString("channel_type");
                        // The channel_details column is not read in this method, so ChannelDetails
                        // on these rows keeps its default value.
                        detail.ActionTaken = dbReader.GetString("action_taken");

                        detail.Sender = dbReader.IsDBNull(dbReader.GetOrdinal("sender")) ? "" : dbReader.GetString("sender");
                        detail.Receiver = dbReader.IsDBNull(dbReader.GetOrdinal("receiver")) ? "" : dbReader.GetString("receiver");
                        detail.Subject = dbReader.IsDBNull(dbReader.GetOrdinal("subject")) ? "" : dbReader.GetString("subject");
                        detail.Username = dbReader.GetString("username");

                        detail.Client = new Client
                        {
                            ComputerName = dbReader.GetString("computer_name"),
                            IPAddress = dbReader.GetString("str_ip_address"),
                            DomainName = dbReader.GetString("domain_name"),
                            Username = dbReader.GetString("username")
                        };

                        list.Add(detail);
                    }
                    dbReader.Close();
                    dbReader.Dispose();
                }
            }

            return list;
        }

        /// <summary>
        /// Returns total number of records for `on demand`.
        /// </summary>
        /// <param name="reportFilter"></param>
        /// <returns></returns>
        public static int GetDlpOnDemandScanCount(ReportsFilter reportFilter)
        {
            // recordCount starts at 0, so the method returns 0 when the procedure yields no row.
            int recordCount = 0;

            using (MySqlConnection dbConnection = GetConnection())
            {
                string query = "dlp_od_rpt_get_count_pr";

                dbConnection.Open();
                using (MySqlCommand dbCommand = new MySqlCommand(query, dbConnection))
                {
                    dbCommand.CommandType = System.Data.CommandType.StoredProcedure;

                    dbCommand.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    dbCommand.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    dbCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    dbCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    dbCommand.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // The content type comes from the filter here, so a count for the filter's own
                    // type, or for 0, uses the same value GetDlpOnDemandScanTable sends.
                    dbCommand.Parameters.Add("@par_content_type_id", MySqlDbType.Int32).Value = reportFilter.ContentTypeId;


                    dbCommand.CommandTimeout = CommandTimeout;

                    MySqlDataReader dbReader = dbCommand.ExecuteReader();
                    // Only the first row is read, and any further rows are ignored. The procedure
                    // is expected to return the total in a column named record_count.
                    if (dbReader.Read())
                    {
                        recordCount = dbReader.GetInt32("record_count");
                    }
                    dbReader.Close();
                    dbReader.Dispose();
                }
            }

            return recordCount;
        }


        /// <summary>
        /// Works like GetDlpOnDemandScanCount but calls a different procedure and takes the content
        /// type from the contentTypeId argument instead of the filter. This lets a caller count a
        /// type other than the one the filter holds without changing the filter. Returns 0 when no
        /// row comes back.
        /// </summary>
        public static int GetDlpOnDemandScanCount_forOther(ReportsFilter reportFilter,int contentTypeId)
        {
            int recordCount = 0;

            using (MySqlConnection dbConnection = GetConnection())
            {
                string query = "dlp_od_rpt_get_real_count_pr";

                dbConnection.Open();
                using (MySqlCommand dbCommand = new MySqlCommand(query, dbConnection))
                {
                    dbCommand.CommandType = System.Data.CommandType.StoredProcedure;

                    dbCommand.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    dbCommand.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    dbCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    dbCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    dbCommand.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // This is the only value here not taken from reportFilter. The other filters,
                    // from the dates to the user name, still come from it.
                    dbCommand.Parameters.Add("@par_content_type_id", MySqlDbType.Int32).Value = contentTypeId;

                    dbCommand.CommandTimeout = CommandTimeout;

                    MySqlDataReader dbReader = dbCommand.ExecuteReader();
                    if (dbReader.Read())
                    {
                        recordCount = dbReader.GetInt32("record_count");
                    }
                    dbReader.Close();
                    dbReader.Dispose();
                }
            }

            return recordCount;
        }

        /// <summary>
        /// Returns a list of scan summary for On Demand Scan.
        /// </summary>
        /// <param name="reportFilter"></param>
        /// <returns></returns>
        public static List<DataLossPrev> GetDlpOnDemandScanTable(ReportsFilter reportFilter)
        {
            // Returns one page of scan rows. Each row holds the scan's start time, id and type, a
            // separate incident count for each of the two content categories, and the client that
            // ran the scan.
            List<DataLossPrev> list = new List<DataLossPrev>();

            using (MySqlConnection dbConnection = GetConnection())
            {
                string query = "dlp_od_rpt_get_table_pr";

                dbConnection.Open();
                using (MySqlCommand dbCommand = new MySqlCommand(query, dbConnection))
                {
                    dbCommand.CommandType = System.Data.CommandType.StoredProcedure;

                    dbCommand.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    dbCommand.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    dbCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    dbCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    dbCommand.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // Together with the paging values below, this content type shapes the page.
                    // GetDlpOnDemandScanCount sends the same filter values without paging, which
                    // gives the matching total.
                    dbCommand.Parameters.Add("@par_content_type_id", MySqlDbType.Int32).Value = reportFilter.ContentTypeId;
                    dbCommand.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    dbCommand.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    dbCommand.CommandTimeout = CommandTimeout;

                    MySqlDataReader dbReader = dbCommand.ExecuteReader();

                    while (dbReader.Read())
                    {
                        DataLossPrev item = new DataLossPrev();
                        // In these rows IncDateTime holds scan_start_date, not an incident date,
                        // so the same property means a scan's start when it comes from this
                        // method.
                        item.IncDateTime = dbReader.GetDateTime("scan_start_date");

                        // The scan id is read as a string, the same type
                        // GetDlpODTabularDetailsTable sends as @par_scan_info_id.
                        item.ScanInfoId = dbReader.GetString("scan_info_id");
                        item.ScanType = dbReader.GetString("scan_type");
                        // Both per-category counts are read as non-null integers, so the procedure
                        // must supply a number, such as 0, for a scan with no incidents of a
                        // category.
                        item.ConfidentialDataIncidents = dbReader.GetInt32("confident_data_inc_count");
                        item.DataDictionaryIncidents = dbReader.GetInt32("data_dictionary_inc_count");
                        item.Username = dbReader.GetString("username");

                        // As in the detail tables, username fills both item.Username and
                        // Client.Username from one column.
                        item.Client = new Client
                        {
                            ComputerName = dbReader.GetString("computer_name"),
                            IPAddress = dbReader.GetString("str_ip_address"),
                            DomainName = dbReader.GetString("domain_name"),
                            Username = dbReader.GetString("username")
                        };

                        list.Add(item);
                    }
                    dbReader.Close();
                    dbReader.Dispose();
                }
            }



            return list;
        }


        /// <summary>
        /// Returns list of incident details for On demand scan.
        /// </summary>
        /// <param name="reportFilter"></param>
        /// <returns></returns>
        public static List<DataLossPrev> GetDlpODTabularDetailsTable(ReportsFilter reportFilter)
        {
            // Returns one page of incident rows for a single scan. Unlike the other methods, it
            // sends no date, group or name filters, so the rows are chosen only by content type
            // and scan id.
            List<DataLossPrev> list = new List<DataLossPrev>();

            using (MySqlConnection dbConnection = GetConnection())
            {
                string query = "dlp_od_rpt_get_table_details_pr";

                dbConnection.Open();
                using (MySqlCommand dbCommand = new MySqlCommand(query, dbConnection))
                {
                    dbCommand.CommandType = System.Data.CommandType.StoredProcedure;

                    dbCommand.Parameters.Add("@par_content_type_id", MySqlDbType.Int32).Value = reportFilter.ContentTypeId;
                    // ScanInfoId must identify the scan whose incidents are wanted. The procedure
                    // receives it as a string, matching how GetDlpOnDemandScanTable reads it.
                    dbCommand.Parameters.Add("@par_scan_info_id", MySqlDbType.String).Value = reportFilter.ScanInfoId;
                    dbCommand.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    dbCommand.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    dbCommand.CommandTimeout = CommandTimeout;

                    MySqlDataReader dbReader = dbCommand.ExecuteReader();

                    while (dbReader.Read())
                    {
                        DataLossPrev item = new DataLossPrev();
                        item.IncDateTime = dbReader.GetDateTime("incident_date");

                        // Each of these string columns is read without a null check, so a NULL in
                        // any of them makes the read throw instead of yielding an empty string.
                        item.FileType = dbReader.GetString("file_type");
                        item.FilePath = dbReader.GetString("file_path");
                        item.ContentType = dbReader.GetString("content_type");

                        // The conf_data_cat column fills the generic Type property. This method is
                        // the only one here that sets Type or FileType.
                        item.Type = dbReader.GetString("conf_data_cat");
                        item.MatchedItem = dbReader.GetString("matched_item");

                        list.Add(item);
                    }
                    dbReader.Close();
                    dbReader.Dispose();
                }
            }



            return list;
         }
    }
}
