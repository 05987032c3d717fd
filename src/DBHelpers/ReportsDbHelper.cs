/*
 * Reads report data for the web app from a MySQL database, with each public method calling one
 * stored procedure. Every call builds and opens its own connection through GetConnection, binds
 * values taken from a ReportsFilter, and copies the reader's rows into lists of models or
 * name/number pairs. The using blocks then close everything. The only shared state is the
 * configured connection string name and the static CommandTimeout. The virus scan and web security
 * sections each pair a chart query, a paged table query and a count query that takes the same
 * filters without the paging values, while the file activity section pairs a chart, a summary and
 * a paged table.
 */
using System.Configuration;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using MySql.Data.MySqlClient;

using epswebapp.Models;
using epswebapp.ViewModels;
using epswebapp.ViewModels.Reports;

namespace epswebapp.DBHelpers
{
    public static partial class ReportsDbHelper
    {
        /// <summary>
        /// Set command timeout
        /// </summary>
        private static int CommandTimeout = 1800;

        /// <summary>
        /// Returns a new, unopened connection on each call. The caller must Open it and owns its
        /// disposal, which every method here does with a using block.
        /// </summary>
        private static MySqlConnection GetConnection()
        {
            // The connection string is the "EpsDbConnection" entry of the application
            // configuration. If that entry is missing, the indexer yields null and ToString
            // throws, so every database method fails at this line before any Open is attempted.
            return (new MySqlConnection(ConfigurationManager.ConnectionStrings["EpsDbConnection"].ToString()));
        }

        /// <summary>
        /// Opens a connection to the database; throws when the database can't be reached.
        /// </summary>
        public static void CheckDatabaseConnection()
        {
            using (MySqlConnection oMySQLConn = GetConnection())
            {
                // Opening the connection is the whole check: no command runs, and the using block
                // closes the connection at once. Success only shows that the server accepted a
                // connection at that moment.
                oMySQLConn.Open();
            }
        }

        /// <summary>
        /// Loads every row from pr_get_group_list into Group objects, in the order the procedure
        /// returns them. It takes no filter, and an empty result gives an empty list.
        /// </summary>
        public static List<Group> GetGroupList()
        {
            List<Group> groups = new List<Group>();

            // The using block disposes the connection even when ExecuteReader or a column read
            // throws, so a failing procedure or a renamed column does not leave the connection
            // open.
            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "pr_get_group_list";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    // With CommandType.StoredProcedure the command text is taken as a procedure
                    // name rather than as SQL, so sSqlStr must name an existing procedure exactly.
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    // The shared CommandTimeout is in seconds, so 1800 lets a procedure run for up
                    // to 30 minutes before the command fails.
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Group group = new Group();
                            // The column names mix styles ("GroupId", "ParentGrpId", "policy_id",
                            // "group_name"). Each must match the procedure's result set exactly,
                            // or the by-name lookup throws and the whole list is lost.
                            group.GroupId = reader.GetInt32("GroupId");
                            group.ParentGroupId = reader.GetInt32("ParentGrpId");
                            group.PolicyId = reader.GetInt32("policy_id");
                            group.Name = reader.GetString("group_name");

                            // A new Group is created for each row, so the list entries share no
                            // state.
                            groups.Add(group);
                        } // while int Main Loop Close Here

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }
            return groups;
        }

        /// <summary>
        /// Returns the report-for choices as pairs built from the reportfor_name and reportfor_id
        /// columns. No entry is added beyond the rows the procedure returns, so an empty result
        /// gives an empty list.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetReportForList()
        {
            List<KeyValuePair<string, int>> items = new List<KeyValuePair<string,int>>();

            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "pr_get_reportfor_list";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The order matters: the name goes first as the Key and the id second
                            // as the Value. Callers that read the id from the Key get the display
                            // text instead.
                            items.Add(
                                new KeyValuePair<string, int>(
                                    reader.GetString("reportfor_name"),
                                    reader.GetInt32("reportfor_id")));
                        } // while int Main Loop Close Here

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }
            return items;
        }

        /// <summary>
        /// Returns the vendor choices in the same name-then-id shape as GetReportForList, but with
        /// one extra entry placed first.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetVendorList()
        {
            List<KeyValuePair<string, int>> items = new List<KeyValuePair<string, int>>();

            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "vuln_rpt_get_vendor_list";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        // The Resources.Common.All entry with id 0 is added before any row is
                        // read. The list therefore always holds at least one item, with this entry
                        // at index 0. A vendor row whose id is also 0 would add a second pair with
                        // that same value.
                        items.Add(new KeyValuePair<string, int>(Resources.Common.All, 0));

                        while (reader.Read())
                        {
                            items.Add(
                                new KeyValuePair<string, int>(
                                    reader.GetString("vendor_name"),
                                    reader.GetInt32("vendor_id")));
                        } // while int Main Loop Close Here

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }
            return items;
        }

        #region Virus Scan Reports Section

        /// <summary>
        /// Returns one chart point per row of virusscan_rpt_get_chart_pr, pairing a formatted date
        /// label with that row's incident count.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetVirusScanReportsChart(ReportsFilter reportFilter)
        {
            List<KeyValuePair<string, int>> chartData = new List<KeyValuePair<string, int>>();

            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "virusscan_rpt_get_chart_pr";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    // The five filter parameters (start, end, group, client name and user name)
                    // are bound the same way in every virus scan, web security and file activity
                    // method. A change to this filter contract has to be repeated in each of them.
                    oMySqlCmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    oMySqlCmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    oMySqlCmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // A null computer name or user name becomes an empty string, so the procedure
                    // receives empty text for these two filters and never NULL.
                    oMySqlCmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    oMySqlCmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The label uses "dd MMM yyyy", which gives a two-digit day, the
                            // current culture's abbreviated month name and a four-digit year.
                            // Nothing here merges rows, so two rows for the same day produce two
                            // points with the same label.
                            var item = new KeyValuePair<string, int>(reader.GetDateTime("inc_date").ToString("dd MMM yyyy"), reader.GetInt32("incident_count"));
                            chartData.Add(item);
                        } // while int Main Loop Close Here

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }
            
            // Returns an empty list when no row matches. The points keep the order in which the
            // procedure returns them.
            return chartData;
        }

        /// <summary>
        /// Returns one page of virus incidents, mapping each row to a Virus that holds its own
        /// Client built from the same row.
        /// </summary>
        public static List<Virus> GetVirusScanReportsTable(ReportsFilter reportFilter)
        {
            List<Virus> viruses = new List<Virus>();

            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "virusscan_rpt_get_table_pr";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    oMySqlCmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    oMySqlCmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    oMySqlCmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    oMySqlCmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    oMySqlCmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // StartIndex and MaxRecords carry the paging window. GetVirusScanReportsCount
                    // takes the same filters without them, so the two calls together give a page
                    // and the total it belongs to.
                    oMySqlCmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    oMySqlCmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    // This command alone uses a literal 3000 seconds (50 minutes) in place of the
                    // shared CommandTimeout of 1800.
                    oMySqlCmd.CommandTimeout = 3000;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Virus virus = new Virus();

                            virus.IncDateTime = reader.GetDateTime("incident_date");
                            virus.InfectedFile = reader.GetString("infected_file");
                            virus.VirusName = reader.GetString("virus_name");
                            virus.ActionTaken = reader.GetString("action_taken");
                            virus.Module = reader.GetString("module");
                            virus.ModuleId = reader.GetInt32("module_id");
                            virus.UserName = reader.GetString("username");
                            virus.Version = reader.GetString("version");
                            virus.InfectionSource = reader.GetString("infection_source");
                            // Each row yields a fresh Client from client_id, computer_name and
                            // domain_name. Incidents from the same computer therefore hold
                            // separate Client objects with equal values.
                            virus.Client = new Client() 
                            { 
                                ClientId = reader.GetInt32("client_id"), 
                                ComputerName = reader.GetString("computer_name"),
                                DomainName = reader.GetString("domain_name")
                            };

                            viruses.Add(virus);
                        } // while int Main Loop Close Here

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }

            return viruses;
        }

        /// <summary>
        /// Returns the total number of matching virus incidents, read from the record_count column.
        /// </summary>
        public static int GetVirusScanReportsCount(ReportsFilter reportFilter)
        {
            int totalCount = 0;
            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "virusscan_rpt_get_count_pr";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    oMySqlCmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    oMySqlCmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    oMySqlCmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    oMySqlCmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    oMySqlCmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        // Only the first row is read. If the procedure returns no rows, the method
                        // returns the initial value of 0.
                        if (reader.Read())
                        {
                            totalCount = reader.GetInt32("record_count");
                        }

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }

            return totalCount;
        }

        #endregion

        #region Web Security Reports Section

        /// <summary>
        /// Returns one chart slice per row of web_security_rpt_get_chart_pr, each carrying a
        /// category and that category's incident count.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetWebSecurityReportsChart(ReportsFilter reportFilter)
        {
            List<KeyValuePair<string, int>> chartData = new List<KeyValuePair<string, int>>();

            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "web_security_rpt_get_chart_pr";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    oMySqlCmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    oMySqlCmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    oMySqlCmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    oMySqlCmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    oMySqlCmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The key packs the category name and id into one string joined by
                            // "<~>". For example, a category "Ads" with id "12" becomes
                            // "Ads<~>12", so a consumer must split on that marker to recover both
                            // parts. The id is read as a string, not as an integer.
                            var item = new KeyValuePair<string, int>(reader.GetString("category") + "<~>" + reader.GetString("category_id"), reader.GetInt32("incident_count"));
                            chartData.Add(item);
                        } // while int Main Loop Close Here

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }

            return chartData;
        }

        /// <summary>
        /// Returns one page of web security incidents, mapping each row to a WebSecurity that holds
        /// its own Client built from the same row.
        /// </summary>
        public static List<WebSecurity> GetWebSecurityReportsTable(ReportsFilter reportFilter)
        {
            List<WebSecurity> websecurities = new List<WebSecurity>();

            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "web_security_rpt_get_table_pr";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    oMySqlCmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    oMySqlCmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    oMySqlCmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    oMySqlCmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    oMySqlCmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // This is the same paging pair as in the virus table query. Unlike that
                    // method, this command keeps the shared CommandTimeout.
                    oMySqlCmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    oMySqlCmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            WebSecurity webSecurity = new WebSecurity();

                            webSecurity.IncDateTime = reader.GetDateTime("incident_date");
                            webSecurity.Website = reader.GetString("website");
                            webSecurity.Category = reader.GetString("category");
                            webSecurity.UserName = reader.GetString("username");
                            webSecurity.Client = new Client()
                            { 
                                ClientId = reader.GetInt32("client_id"), 
                                ComputerName = reader.GetString("computer_name"),
                                DomainName = reader.GetString("domain_name")
                            };

                            websecurities.Add(webSecurity);
                        } // while int Main Loop Close Here

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }

            return websecurities;
        }

        /// <summary>
        /// Returns the total count for the web security filters the same way
        /// GetVirusScanReportsCount does, reading only the first row and returning 0 when none
        /// comes back.
        /// </summary>
        public static int GetWebSecurityReportsCount(ReportsFilter reportFilter)
        {
            int totalCount = 0;
            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "web_security_rpt_get_count_pr";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    oMySqlCmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    oMySqlCmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    oMySqlCmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    oMySqlCmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    oMySqlCmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            totalCount = reader.GetInt32("record_count");
                        }

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }

            return totalCount;
        }

        #endregion

        #region File Activity Reports Section

        /// <summary>
        /// Returns the file activity chart as a flat list of integers, taking every column of every
        /// row in order.
        /// </summary>
        public static List<int> GetFamReportsChart(ReportsFilter reportFilter)
        {
            List<int> chartData = new List<int>();

            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "fam_rpt_get_chart_pr";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    oMySqlCmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    oMySqlCmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    oMySqlCmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    oMySqlCmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    oMySqlCmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // EventId and LocationId narrow the file activity queries. The chart, summary
                    // and table methods in this section all bind them from the same filter fields.
                    oMySqlCmd.Parameters.Add("@par_event_id", MySqlDbType.Int32).Value = reportFilter.EventId;
                    oMySqlCmd.Parameters.Add("@par_location_id", MySqlDbType.Int32).Value = reportFilter.LocationId;
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        // The column count is read once before the loop, so every row is assumed
                        // to have the same width.
                        var columnsCount = reader.FieldCount;

                        while (reader.Read())
                        {
                            // Values are appended row by row, left to right. For example, two rows
                            // of three columns give six entries: row 0 columns 0 to 2, then row 1
                            // columns 0 to 2. The list keeps no row boundaries, so the caller must
                            // know the column count to regroup the values. Every column is read as
                            // an Int32.
                            for (int i = 0; i < columnsCount; i++)
                                chartData.Add(reader.GetInt32(i));
                        } // while int Main Loop Close Here

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }

            return chartData;
        }

        /// <summary>
        /// Returns per-user, per-computer count rows for the file activity summary, or an empty
        /// list when none of the counts is above zero.
        /// </summary>
        public static List<ChartSummary> GetFamReportsChartSummary(ReportsFilter reportFilter)
        {
            List<ChartSummary> chartData = new List<ChartSummary>();

            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "fam_rpt_get_chart_summ_pr";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    oMySqlCmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    oMySqlCmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    oMySqlCmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    oMySqlCmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    oMySqlCmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    oMySqlCmd.Parameters.Add("@par_event_id", MySqlDbType.Int32).Value = reportFilter.EventId;
                    oMySqlCmd.Parameters.Add("@par_location_id", MySqlDbType.Int32).Value = reportFilter.LocationId;
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        // The row shape is chosen from the column count: 5 columns carry one
                        // combined count and 7 columns carry three separate counts.
                        var columnsCount = reader.FieldCount;

                        // This flag starts true and turns false as soon as any row has a count
                        // above zero, and it decides whether the collected rows are kept.
                        bool zeroRecord = true;
                        
                        while (reader.Read())
                        {
                            var reportUser = new ChartSummary();

                            // In both shapes, columns 0 to 3 are the username, computer name, user
                            // id and client id; only the trailing counts differ.
                            if (columnsCount == 5)
                            {
                                reportUser.Username = reader.GetString(0);
                                reportUser.ComputerName = reader.GetString(1);
                                reportUser.UserId = reader.GetInt32(2);
                                reportUser.ClientId = reader.GetInt32(3);
                                // With 5 columns, the single count goes to CommonRecordCount, and
                                // RecordCount1 to RecordCount3 are left unset.
                                reportUser.CommonRecordCount = reader.GetInt32(4);

                                if(reader.GetInt32(4) > 0)
                                    zeroRecord = false;
                            }
                            else if (columnsCount == 7)
                            {
                                reportUser.Username = reader.GetString(0);
                                reportUser.ComputerName = reader.GetString(1);
                                reportUser.UserId = reader.GetInt32(2);
                                reportUser.ClientId = reader.GetInt32(3);
                                reportUser.RecordCount1 = reader.GetInt32(4);
                                reportUser.RecordCount2 = reader.GetInt32(5);
                                // With 7 columns, the three counts fill RecordCount1, RecordCount2
                                // and RecordCount3, and CommonRecordCount is left unset.
                                reportUser.RecordCount3 = reader.GetInt32(6);

                                // A single nonzero count in any of the three columns is enough to
                                // keep the whole result, including rows whose counts are all zero.
                                if(reader.GetInt32(4) > 0 || reader.GetInt32(5) > 0 || reader.GetInt32(6) > 0)
                                    zeroRecord = false;
                            }

                            // The row is added whatever the column count. With any count other
                            // than 5 or 7, each row stays a default ChartSummary and zeroRecord
                            // never turns false, so the list is cleared below and the method
                            // returns empty. For example, with 5 columns, rows with counts 0 and 0
                            // are both dropped, while rows with counts 0 and 3 are both returned.
                            chartData.Add(reportUser);

                        } // while int Main Loop Close Here

                        // If every count is zero, remove all items
                        if (zeroRecord)
                            chartData.Clear();

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }

            return chartData;          
        }

        /// <summary>
        /// Returns one page of file activity events, mapping each row to a FileActivity that holds
        /// its own Client. It uses the same filters as the chart and summary, plus the paging pair.
        /// </summary>
        public static List<FileActivity> GetFamReportsTable(ReportsFilter reportFilter)
        {
            List<FileActivity> fam = new List<FileActivity>();

            using (MySqlConnection oMySQLConn = GetConnection())
            {
                string sSqlStr = "fam_rpt_get_table_pr";
                oMySQLConn.Open();
                using (MySqlCommand oMySqlCmd = new MySqlCommand(sSqlStr, oMySQLConn))
                {
                    oMySqlCmd.CommandType = CommandType.StoredProcedure;
                    oMySqlCmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    oMySqlCmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    oMySqlCmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    oMySqlCmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    oMySqlCmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    oMySqlCmd.Parameters.Add("@par_event_id", MySqlDbType.Int32).Value = reportFilter.EventId;
                    oMySqlCmd.Parameters.Add("@par_location_id", MySqlDbType.Int32).Value = reportFilter.LocationId;
                    // This section has no count query, so the total behind a page cannot be taken
                    // from this class.
                    oMySqlCmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    oMySqlCmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    oMySqlCmd.CommandTimeout = CommandTimeout;
                    using (MySqlDataReader reader = oMySqlCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            FileActivity fileActitivy = new FileActivity();

                            fileActitivy.IncDateTime = reader.GetDateTime("incident_date");
                            fileActitivy.LocationId = reader.GetInt32("location_id");
                            fileActitivy.EventId = reader.GetInt32("event_id"); 
                            fileActitivy.EventDetails = reader.GetString("event_details");
                            fileActitivy.FileName = reader.GetString("file_name");
                            fileActitivy.Username = reader.GetString("username");
                            fileActitivy.Client = new Client()
                            { 
                                ClientId = reader.GetInt32("client_id"), 
                                ComputerName = reader.GetString("computer_name"),
                                DomainName = reader.GetString("domain_name")
                            };

                            // Each event is appended in the order the procedure returns it. No
                            // sorting or de-duplication happens here.
                            fam.Add(fileActitivy);
                        } // while int Main Loop Close Here

                        reader.Close();
                        reader.Dispose();
                    } // using reader close here
                } //using Command Close here 
            }

            // Returns an empty list when no event matches the filters or the page starts past the
            // last matching row.
            return fam;
        }

        #endregion
    }
}
