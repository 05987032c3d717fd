/*
 * Reads vulnerability report details and data loss prevention (DLP) on-access report data from
 * MySQL stored procedures and maps the rows into report models. Every method gets a new connection
 * from GetConnection, sets the command type to StoredProcedure, applies the shared CommandTimeout
 * and reads rows by column name or position. GetVulnDetails calls the three list helpers for each
 * row it reads, and each helper opens its own connection while the outer reader is still open. The
 * count methods take the same filter values as their paged table counterparts, without the paging
 * values. GetOnAccessChart runs up to four procedures in turn on one connection, closing each
 * reader before the next command runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using epswebapp.Models;
using epswebapp.ViewModels.Reports;
using MySql.Data.MySqlClient;

namespace epswebapp.DBHelpers
{
    public static partial class ReportsDbHelper
    {
        /// <summary>
        /// Returns a single Vulnerability for rowId, scoped by clientId and userId. If the
        /// procedure returns no rows, the object is returned as constructed, with Client and the
        /// other properties left unset. If it returns several rows, each row overwrites the
        /// previous values, so the last row wins.
        /// </summary>
        public static Vulnerability GetVulnDetails(int rowId, int clientId, int userId)
        {
            var vulnerability = new Vulnerability();
            // The connection is disposed at the end of this block, after the reader has been
            // closed explicitly below.
            using (MySqlConnection conn = GetConnection())
            {
                string sp = "vuln_rpt_get_vuln_details_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(sp, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // Each parameter name must match the name declared by the stored procedure,
                    // because the connector binds these parameters by name.
                    cmd.Parameters.Add("@par_rowid", MySqlDbType.Int32).Value = rowId;
                    cmd.Parameters.Add("@par_client_id", MySqlDbType.Int32).Value = clientId;
                    cmd.Parameters.Add("@par_user_id", MySqlDbType.Int32).Value = userId;
                    // CommandTimeout is a shared member of the partial ReportsDbHelper class, so
                    // it is not declared here.
                    cmd.CommandTimeout = CommandTimeout;
                    // The reader is not wrapped in a using block. It is closed and disposed
                    // explicitly after the loop.
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    while (objMyDataReader.Read())
                    {

                        // None of these typed getters checks for NULL, so a NULL in any of these
                        // columns makes the read throw. base_metrics is the only column in this
                        // row with a NULL check.
                        vulnerability.IncDateTime = objMyDataReader.GetDateTime("incident_date");
                        vulnerability.OS = objMyDataReader.GetString("osVersion");
                        vulnerability.ScanTypeId = objMyDataReader.GetInt32("scan_type");
                        vulnerability.CveId = objMyDataReader.GetString("cve_id");
                        vulnerability.VulnerabilityTitle = objMyDataReader.GetString("vuln_title");
                        vulnerability.SeverityId = objMyDataReader.GetInt32("severity");
                        // A NULL base_metrics value becomes an empty string, so callers never get
                        // null for BaseMetrics.
                        vulnerability.BaseMetrics = objMyDataReader.IsDBNull(objMyDataReader.GetOrdinal("base_metrics")) ? "" : objMyDataReader.GetString("base_metrics");
                        vulnerability.Vendor = objMyDataReader.GetString("vendor_name");
                        // Each helper call opens a separate connection, because a MySQL connection
                        // can serve only one open reader at a time and this reader is still open
                        // on conn. One row therefore costs three extra connections and three extra
                        // procedure calls, all keyed by the same cve_id.
                        vulnerability.AffectedProducts = GetVulnAffectedProducts(objMyDataReader.GetString("cve_id"));
                        vulnerability.AffectedPlatforms = GetVulnAffectedPlatforms(objMyDataReader.GetString("cve_id"));
                        vulnerability.ReferenceLinks = GetVulnReferenceLinks(objMyDataReader.GetString("cve_id"));
                        vulnerability.Description = objMyDataReader.GetString("description");
                        // A new Client is built for every row, so only the values from the last
                        // row remain.
                        vulnerability.Client = new Client()
                        {
                            ClientId = objMyDataReader.GetInt32("client_id"),
                            ComputerName = objMyDataReader.GetString("computer_name"),
                            DomainName = objMyDataReader.GetString("domain_name"),
                            Username = objMyDataReader.GetString("username")
                        };

                    }
                    objMyDataReader.Close();
                    objMyDataReader.Dispose();
                }
            }
            return vulnerability;
        }


        /// <summary>
        /// Returns one string per row of the affected-products procedure, or an empty list if there
        /// are no rows. Each value is read by position from the first column, so the column's name
        /// in the result does not matter.
        /// </summary>
        public static List<string> GetVulnAffectedProducts(string cveId)
        {
            var products = new List<string>();
            using (MySqlConnection conn = GetConnection())
            {
                string sp = "vuln_rpt_get_affected_products_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(sp, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_cve_id", MySqlDbType.String).Value = cveId;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    while (objMyDataReader.Read())
                    {
                        products.Add(objMyDataReader.GetString(0));
                    }
                }
                // The list is returned from inside the using block, so the connection is disposed
                // after the return value has been produced.
                return products;
            }
        }


        /// <summary>
        /// Same pattern as GetVulnAffectedProducts, but it reads the affected-platforms procedure
        /// and returns its first column as a list, which is empty when there are no rows.
        /// </summary>
        public static List<string> GetVulnAffectedPlatforms(string cveId)
        {
            var platforms = new List<string>();
            using (MySqlConnection conn = GetConnection())
            {
                string sp = "vuln_rpt_get_affected_platforms_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(sp, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_cve_id", MySqlDbType.String).Value = cveId;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    while (objMyDataReader.Read())
                    {
                        platforms.Add(objMyDataReader.GetString(0));
                    }
                }
                return platforms;
            }
        }


        /// <summary>
        /// Same pattern as the other CVE helpers: it returns the first column of each row of the
        /// references procedure, or an empty list.
        /// </summary>
        public static List<string> GetVulnReferenceLinks(string cveId)
        {
            var referenceLinks = new List<string>();
            using (MySqlConnection conn = GetConnection())
            {
                string sp = "vuln_rpt_get_references_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(sp, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_cve_id", MySqlDbType.String).Value = cveId;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    while (objMyDataReader.Read())
                    {
                        referenceLinks.Add(objMyDataReader.GetString(0));
                    }
                }
                return referenceLinks;
            }
        }


        /// <summary>
        /// Returns one page of the clients reported for the vulnerability identified by rowId,
        /// using the report filter's dates, group, names and paging. Only UserName,
        /// Client.ComputerName, Client.DomainName and OS are filled in on each Vulnerability.
        /// GetVulnDetailsClientCount supplies the matching total.
        /// </summary>
        public static List<Vulnerability> GetVulnDetailsClient(ReportsFilter reportFilter, int rowId)
        {
            var vulnerabilities = new List<Vulnerability>();
            using (MySqlConnection conn = GetConnection())
            {
                string sp = "vuln_rpt_get_topvuln_clients_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(sp, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The start and end values come from the filter's own methods and are typed as
                    // Date parameters.
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // Null computer or user names are sent as empty strings, so the procedure
                    // never receives NULL for these two parameters.
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // rowId is passed as the vulnerability id. The same value is passed in
                    // GetVulnDetailsClientCount, so a page and its total describe the same
                    // vulnerability.
                    cmd.Parameters.Add("@par_vuln_id", MySqlDbType.Int32).Value = rowId;
                    // StartIndex and MaxRecords are declared as String parameters. Only this
                    // method sends them; the count method omits them.
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    while (objMyDataReader.Read())
                    {
                        var vulnerability = new Vulnerability();
                        vulnerability.UserName = objMyDataReader.GetString("username");
                        vulnerability.Client = new Client()
                        {
                            ComputerName = objMyDataReader.GetString("computer_name"),
                            DomainName = objMyDataReader.GetString("domain_name")
                        };

                        vulnerability.OS = objMyDataReader.GetString("osVersion");

                        // Rows are appended in the order the procedure returns them, and an empty
                        // result gives an empty list.
                        vulnerabilities.Add(vulnerability);
                    }
                    objMyDataReader.Close();
                    objMyDataReader.Dispose();
                }
            }
            return vulnerabilities;
        }

        /// <summary>
        /// Counts the client rows for the vulnerability rowId under the same filters as
        /// GetVulnDetailsClient, without paging. Only the first row's record_count is read, and the
        /// result is 0 if the procedure returns no rows.
        /// </summary>
        public static int GetVulnDetailsClientCount(ReportsFilter reportFilter, int rowId)
        {
            int count = 0;
            using (MySqlConnection conn = GetConnection())
            {
                string sp = "vuln_topvuln_clients_rpt_get_count_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(sp, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_vuln_id", MySqlDbType.Int32).Value = rowId;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    // A single Read is enough because only the first row is used. Any further rows
                    // are left unread when the reader is closed.
                    if (objMyDataReader.Read())
                    {
                        count = objMyDataReader.GetInt32("record_count");
                    }
                    objMyDataReader.Close();
                    objMyDataReader.Dispose();
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the total number of DLP on-access rows for the filter. This total pairs with the
        /// paged GetDlpOnAccessScanTable and is 0 when no row comes back.
        /// </summary>
        public static int GetDlpOnAccessScanCount(ReportsFilter reportFilter)
        {
            int count = 0;
            using (MySqlConnection conn = GetConnection())
            {
                string sp = "dlp_oa_rpt_get_count_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(sp, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // This procedure declares the channel parameter as @par_channel_type_id, while
                    // the table and chart procedures use @par_channel_id. Each name has to match
                    // its own procedure's declaration.
                    cmd.Parameters.Add("@par_channel_type_id", MySqlDbType.Int32).Value = reportFilter.ChannelId;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    // Only the first row is read, because the count procedure is expected to
                    // return a single record_count.
                    if (objMyDataReader.Read())
                    {
                        count = objMyDataReader.GetInt32("record_count");
                    }
                    objMyDataReader.Close();
                    objMyDataReader.Dispose();
                }
            }
            return count;
        }


        /// <summary>
        /// Returns one page of DLP on-access incidents, one DataLossPrev per row, in the order the
        /// procedure returns them, or an empty list if there are none.
        /// </summary>
        public static List<DataLossPrev> GetDlpOnAccessScanTable(ReportsFilter reportFilter)
        {
            var incidents = new List<DataLossPrev>();
            using (MySqlConnection conn = GetConnection())
            {
                string sp = "dlp_oa_rpt_get_table_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(sp, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_channel_id", MySqlDbType.Int32).Value = reportFilter.ChannelId;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;
                    // This reader is closed and disposed explicitly after the loop, before the
                    // connection is disposed.
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    while (objMyDataReader.Read())
                    {
                        var dataLossPrev = new DataLossPrev();
                        // These columns are read without NULL checks, so a NULL in any of them
                        // makes the read throw.
                        dataLossPrev.IncDateTime = objMyDataReader.GetDateTime("incident_date");
                        dataLossPrev.FilePath = objMyDataReader.GetString("file_path");
                        dataLossPrev.ContentType = objMyDataReader.GetString("content_type");
                        dataLossPrev.MatchedItem = objMyDataReader.GetString("matched_item");
                        dataLossPrev.ChannelType = objMyDataReader.GetString("channel_type");
                        dataLossPrev.ChannelDetails = objMyDataReader.GetString("channel_details");
                        dataLossPrev.ActionTaken = objMyDataReader.GetString("action_taken");
                        // Sender, receiver and subject can be NULL, so each one is checked by
                        // ordinal and mapped to an empty string.
                        dataLossPrev.Sender = objMyDataReader.IsDBNull(objMyDataReader.GetOrdinal("sender")) ? "" : objMyDataReader.GetString("sender");
                        dataLossPrev.Receiver = objMyDataReader.IsDBNull(objMyDataReader.GetOrdinal("receiver")) ? "" : objMyDataReader.GetString("receiver");
                        dataLossPrev.Subject = objMyDataReader.IsDBNull(objMyDataReader.GetOrdinal("subject")) ? "" : objMyDataReader.GetString("subject");
                        // The username column is written twice: once to the incident itself and
                        // once to its Client.
                        dataLossPrev.Username = objMyDataReader.GetString("username");
                        // Each incident gets its own Client, which carries the IP address read as
                        // text from str_ip_address.
                        dataLossPrev.Client = new Client()
                        {
                            ComputerName = objMyDataReader.GetString("computer_name"),
                            IPAddress = objMyDataReader.GetString("str_ip_address"),
                            DomainName = objMyDataReader.GetString("domain_name"),
                            Username = objMyDataReader.GetString("username"),
                        };
                        incidents.Add(dataLossPrev);
                    }
                    objMyDataReader.Close();
                    objMyDataReader.Dispose();
                }
            }
            return incidents;
        }


        /// <summary>
        /// Builds the on-access chart model from up to four stored procedures run one after another
        /// on a single connection: channel totals, a per-user summary, three content counts and,
        /// for the Application channel only, a per-application summary. Each reader is closed
        /// before the next command is created.
        /// </summary>
        public static DlpOnAccessChart GetOnAccessChart(ReportsFilter reportFilter)
        {
            var dlpOnAccessChart = new DlpOnAccessChart();
            // This list is created once, outside the read loop. If the first procedure returned
            // two rows, it would hold twelve pairs, six per row, and the same list would be
            // assigned again.
            var keyValuePairList = new List<KeyValuePair<string, int>>();
            // Both summary lists are created before any query runs, so an empty result leaves them
            // empty rather than null.
            dlpOnAccessChart.dlpUserWiseSummary = new List<ReportChartSummary>();
            dlpOnAccessChart.dlpApplicationSummary = new List<ReportChartSummary>();

            using (MySqlConnection conn = GetConnection())
            {
                string sp = "dlp_oa_rpt_get_chart_pr";
                conn.Open();
                using (MySqlCommand cmd = new MySqlCommand(sp, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_channel_id", MySqlDbType.Int32).Value = reportFilter.ChannelId;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    while (objMyDataReader.Read())
                    {
                        // The pair labels come from the Resources.Common strings. The pairs are
                        // always added in the same order: removable devices, applications, network
                        // share, clipboard, print screen and printer activity.
                        var removableDevices = new KeyValuePair<string, int>(Resources.Common.RemovableDevices,
                                                                         objMyDataReader.GetInt32("removable_device_count"));
                        keyValuePairList.Add(removableDevices);
                        var applications = new KeyValuePair<string, int>(Resources.Common.Applications,
                                                                         objMyDataReader.GetInt32("application_count"));
                        keyValuePairList.Add(applications);
                        var networkShare = new KeyValuePair<string, int>(Resources.Common.NetworkShare,
                                                                         objMyDataReader.GetInt32("network_share_count"));
                        keyValuePairList.Add(networkShare);
                        var clipboard = new KeyValuePair<string, int>(Resources.Common.Clipboard,
                                                                         objMyDataReader.GetInt32("clipboard_count"));
                        keyValuePairList.Add(clipboard);
                        var printScreen = new KeyValuePair<string, int>(Resources.Common.PrintScreen,
                                                                         objMyDataReader.GetInt32("print_screen_count"));
                        keyValuePairList.Add(printScreen);
                        var printerActivity = new KeyValuePair<string, int>(Resources.Common.PrinterActivity,
                                                                         objMyDataReader.GetInt32("print_count"));
                        keyValuePairList.Add(printerActivity);
                        // The print screen and printer counts are also stored in their own
                        // properties. If there are several rows, the last row's values remain.
                        dlpOnAccessChart.PrintScreenCount = objMyDataReader.GetInt32("print_screen_count");
                        dlpOnAccessChart.PrintActivityCount = objMyDataReader.GetInt32("print_count");
                        // keyValuePairList is assigned only inside the loop. If the procedure
                        // returns no rows, the chart keeps whatever value DlpOnAccessChart gives
                        // this property by default.
                        dlpOnAccessChart.keyValuePairList = keyValuePairList;
                    }
                    // This reader must be closed before the next command runs on the same
                    // connection, because a MySQL connection allows only one open reader at a
                    // time.
                    objMyDataReader.Close();
                    objMyDataReader.Dispose();
                }
                // The second procedure reuses conn, which is still open, and takes the same six
                // filter parameters as the first.
                string query = "dlp_oa_rpt_get_chart_summary_1_pr";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_channel_id", MySqlDbType.Int32).Value = reportFilter.ChannelId;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    // Each row becomes one per-user summary entry, linking user_id, client_id, IP
                    // address and computer name to that row's record_count.
                    while (objMyDataReader.Read())
                    {
                        var userSummary = new ReportChartSummary();
                        userSummary.userId = objMyDataReader.GetInt32("user_id");
                        userSummary.Username = objMyDataReader.GetString("username");
                        userSummary.ComputerId = objMyDataReader.GetInt32("client_id");
                        userSummary.IPAddress = objMyDataReader.GetString("str_ip_address");
                        userSummary.ComputerName = objMyDataReader.GetString("computer_name");
                        userSummary.Count = objMyDataReader.GetInt32("record_count");
                        dlpOnAccessChart.dlpUserWiseSummary.Add(userSummary);
                    }
                    objMyDataReader.Close();
                    objMyDataReader.Dispose();
                }

                // The query variable is reused for the procedure name. A new command object is
                // created, so no parameters carry over from the previous call.
                query = "dlp_oa_rpt_get_chart_summary_2_pr";
                using (MySqlCommand cmd = new MySqlCommand(query, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_channel_id", MySqlDbType.Int32).Value = reportFilter.ChannelId;
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                    // If there are several rows, each overwrites the three counts and the last row
                    // wins. If there are no rows, the counts keep their defaults.
                    while (objMyDataReader.Read())
                    {
                        dlpOnAccessChart.FileCopied = objMyDataReader.GetInt32("files_copied_count");
                        dlpOnAccessChart.ConfidentialData = objMyDataReader.GetInt32("confidential_data_count");
                        dlpOnAccessChart.UserDefinedDictionary = objMyDataReader.GetInt32("user_define_dictionary_count");

                    }
                    // Closing this reader frees the connection for the optional application
                    // summary below.
                    objMyDataReader.Close();
                    objMyDataReader.Dispose();
                }

                // The application summary runs only when the filter's ChannelId equals the
                // Application value of ChannelType. For any other channel, dlpApplicationSummary
                // stays the empty list created earlier.
                if (reportFilter.ChannelId == (int)ChannelType.Application)
                {
                    query = "dlp_oa_rpt_get_chart_summary_3_pr";
                    using (MySqlCommand cmd = new MySqlCommand(query, conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                        cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                        cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                        cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                        cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                        // Unlike the other chart procedures, this call sends no channel parameter.
                        // The channel is already fixed by the check above.
                        cmd.CommandTimeout = CommandTimeout;
                        MySqlDataReader objMyDataReader = cmd.ExecuteReader();
                        while (objMyDataReader.Read())
                        {
                            // Each row adds one application entry with its id, name, channel type
                            // text and record_count.
                            var applicationSummary = new ReportChartSummary();
                            applicationSummary.ApplicationId = objMyDataReader.GetInt32("application_id");
                            applicationSummary.ApplicationName = objMyDataReader.GetString("application_name");
                            applicationSummary.ChannelType = objMyDataReader.GetString("channel_type");
                            applicationSummary.Count = objMyDataReader.GetInt32("record_count");

                            dlpOnAccessChart.dlpApplicationSummary.Add(applicationSummary);
                        }
                        objMyDataReader.Close();
                        objMyDataReader.Dispose();
                    }
                }
            }
            // The returned model always has both summary lists set. The other counts are filled in
            // only from whichever procedures returned rows.
            return dlpOnAccessChart;
        }
    }
}
