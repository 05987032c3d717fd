/*
 * Reads dashboard data from a MySQL database and turns it into chart, summary and drill-down lists
 * for the home page. Every public method is static and opens its own connection through
 * GetConnection. Each one runs one query or stored procedure, maps each row into a view-model
 * object and disposes the connection before it returns. So calls can come in any order and share
 * no state beyond the CommandTimeout value. Most chart methods first set the session time zone to
 * UTC on that connection, then filter on a window of days that ends just before the day after
 * GetCurrentDate(). Drill-downs come in pairs: a count method for paging totals and a table method
 * that returns one page of rows for the same DashboardFilter.
 */
using System;
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;
using epswebapp.Models;
using epswebapp.ViewModels;
using System.Text;
using epswebapp.Util;
using epswebapp.ViewModels.Home;
using epswebapp.Resources;
using System.Collections.Generic;
using System.Web.Configuration;

namespace epswebapp.DBHelpers
{
    /// <summary>
    /// Holds no instance state: every member is static, and the grouping, filtering and ordering
    /// happen in SQL, with C# only mapping columns to properties and, in a few charts, folding or
    /// scaling the values.
    /// </summary>
    public class HomeDbHelper
    {
        /// <summary>
        /// Timeout in seconds for the session time-zone statement and the inline queries. The
        /// stored-procedure calls set 3000 instead, and GetVulnAffectedEndpoints and
        /// GetTotalEndpoints set none, so the driver default applies there.
        /// </summary>
        private static int CommandTimeout = 1800;
        private static MySqlConnection GetConnection()
        {
            // Returns a new, unopened connection from the EpsDbConnection entry. The caller must
            // Open it and dispose of it, which every method here does with a using block. If the
            // entry is missing, the indexer yields null and ToString throws
            // NullReferenceException.
            return new MySqlConnection(ConfigurationManager.ConnectionStrings["EpsDbConnection"].ToString());
        }

        private static string GetSortDirection(string orderBy)
        {
            // Reduces a caller-supplied direction to one of two fixed keywords, so only "ASC" or
            // "DESC" is appended to ORDER BY. The comparison ignores case: "desc" gives "DESC",
            // while null, "" or "down" give "ASC".
            return string.Equals(orderBy, "DESC", StringComparison.OrdinalIgnoreCase) ? "DESC" : "ASC";
        }

        /// <summary>
        /// Builds per-day rows from dash_summary for one chart type over the last chartDays days.
        /// Each row carries its machine count and that count as a percentage of the current number
        /// of clients.
        /// </summary>
        public static List<NetChartItem> GetNetChartItems(int chartType, int chartDays)
        {
            var netChartItems = new List<NetChartItem>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                //set UTC time for current session
                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    // The time-zone setting is scoped to the session, so it must run on this same
                    // open connection before the data query. from_unixtime and unix_timestamp then
                    // convert in UTC; without it, the day boundaries follow the server's zone.
                    mySqlCommand.ExecuteNonQuery();
                }

                // Stays 0 if the count query returns no row, and the dash_summary query below is
                // then skipped.
                int TotalClients = 0;

                // Counts clients whose client_status lacks the
                // ClientStatusList.CSP_CSTATUS_DELETED bit. The bitwise AND isolates that one bit,
                // so other bits set in client_status do not affect the test.
                using (var mySqlCommand = new MySqlCommand("SELECT COUNT(*) AS total_clients FROM client_master WHERE client_status & " + ClientStatusList.CSP_CSTATUS_DELETED + " != " + ClientStatusList.CSP_CSTATUS_DELETED + ";", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();
                    // COUNT(*) always yields exactly one row, so this loop runs once and the value
                    // is read by column name.
                    while (myReader.Read())
                    {
                        TotalClients = myReader.GetInt32("total_clients");
                    }
                    myReader.Close();
                    myReader.Dispose();
                }

                // With no clients the method returns an empty list, and the percentage division
                // below never runs with a zero divisor.
                if (TotalClients > 0)
                {
                    var query = new StringBuilder();
                    // incident_date is compared with unix_timestamp values, so it holds epoch
                    // seconds. DATE(from_unixtime(...)) turns it into a UTC calendar date, which
                    // the reader returns as a DateTime at midnight.
                    query.AppendLine("SELECT DATE(from_unixtime(incident_date)) as incident_date, sod, name, namecnt, machcnt, charttype, orgtype");
                    query.AppendLine("FROM dash_summary");
                    query.AppendLine("WHERE (");
                    // The lower bound is inclusive, chartDays-1 days before GetCurrentDate(); the
                    // upper bound is exclusive, one day after it. For chartDays 7 the window runs
                    // from GetCurrentDate() minus 6 days up to but not including GetCurrentDate()
                    // plus 1 day, which is seven calendar days counting the current one.
                    query.AppendLine("incident_date >= unix_timestamp(GetCurrentDate() - interval (" + chartDays + "-1) day) AND incident_date < unix_timestamp(GetCurrentDate() + interval 1 day)");
                    query.AppendLine(")");
                    // chartType is an int, so only its decimal digits are appended to the filter.
                    query.AppendLine("AND charttype=" + chartType + ";");

                    //get reader object
                    using (var mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                    {
                        mySqlCommand.CommandTimeout = CommandTimeout;
                        MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                        var tempNetChartItem = new NetChartItem();
                        while (myReader.Read())
                        {
                            // A new object is made for each row, so every list entry is distinct
                            // rather than one instance reused.
                            tempNetChartItem = new NetChartItem();

                            tempNetChartItem.IncidentDate = myReader.GetDateTime("incident_date");
                            tempNetChartItem.AttackName = myReader.GetString("name");
                            tempNetChartItem.AttackTypeId = myReader.GetInt32("orgtype");
                            tempNetChartItem.ChartTypeId = myReader.GetInt32("charttype");

                            //set number of machines infected and infection percentage
                            tempNetChartItem.MachinesInfected = myReader.GetInt32("machcnt");
                            // Integer arithmetic truncates: 3 machines out of 8 clients gives 300
                            // / 8 = 37. Multiplying by 100 before dividing keeps the fraction;
                            // dividing first would give 0 for any count below TotalClients.
                            tempNetChartItem.InfectionPercentage = (myReader.GetInt32("machcnt") * 100) / TotalClients;

                            //add to result list
                            netChartItems.Add(tempNetChartItem);
                        }
                        // The reader is not in a using block, so it is closed and disposed by
                        // hand. If a read throws, the reader is released with the connection at
                        // the end of its using block.
                        myReader.Close();
                        myReader.Dispose();
                    }
                }
            }
            // Empty when there are no clients or no dash_summary rows in the window for the chart
            // type.
            return netChartItems;
        }

        /// <summary>
        /// Returns up to five attack names from dash_top_attacks for one chart type. The period is
        /// chosen through the lastxdays code, not a date range.
        /// </summary>
        public static List<NetChartSummaryItem> GetNetChartSummaryItems(int chartType, int chartDays)
        {
            //convert integer chartdays value to match lastxdays column value
            switch (chartDays)
            {
                // Only 1, 7, 15 and 30 are recognised, and they become codes 1 to 4. Example:
                // chartDays 15 becomes 3, so the query filters lastxdays=3. Any other value, such
                // as 10 or 0, falls to the default and selects the same rows as 1.
                case 1:
                    chartDays = 1;
                    break;
                case 7:
                    chartDays = 2;
                    break;
                case 15:
                    chartDays = 3;
                    break;
                case 30:
                    chartDays = 4;
                    break;
                default:
                    chartDays = 1;
                    break;
            }

            var netChartSummaryItems = new List<NetChartSummaryItem>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                //set UTC time for current session
                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT name, machcnt, charttype, orgtype FROM dash_top_attacks");
                // GROUP BY name gives one row per attack name. ORDER BY machcnt DESC LIMIT 5 keeps
                // the five highest machine counts, or fewer when there are fewer names.
                query.AppendLine("WHERE charttype=" + chartType + " AND lastxdays=" + chartDays + " GROUP BY name ORDER BY machcnt DESC LIMIT 5;");

                //execute query and get reader object
                using (var mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        // Only the name, type ids and machine count are filled; there is no date
                        // or percentage in the summary form.
                        NetChartSummaryItem tempNetChartSummaryItem = new NetChartSummaryItem();
                        tempNetChartSummaryItem.AttackName = myReader.GetString("name");
                        tempNetChartSummaryItem.AttackTypeId = myReader.GetInt32("orgtype");
                        tempNetChartSummaryItem.ChartTypeId = myReader.GetInt32("charttype");
                        tempNetChartSummaryItem.MachinesInfected = myReader.GetInt32("machcnt");
                        netChartSummaryItems.Add(tempNetChartSummaryItem);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }
            // Empty when no row matches the chart type and period code.
            return netChartSummaryItems;
        }

        /// <summary>
        /// Asks a stored procedure how many detail rows lie behind one chart point, as the paging
        /// total for GetNetChartDetailsTable.
        /// </summary>
        public static int GetNetChartDetailsCount(DashboardFilter filter)
        {
            int recordCount = 0;

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string procName = "dash_network_health_get_chart_detail_count_pr";
                mySqlConnection.Open();

                using (MySqlCommand cmd = new MySqlCommand(procName, mySqlConnection))
                {
                    // The procedure gets named, typed parameters: DetailsDate as Date and
                    // ChartTypeId as Int32. No session time-zone statement runs first, so the
                    // connection's default zone is in effect.
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = filter.DetailsDate;
                    cmd.Parameters.Add("@par_netchart_chart_type", MySqlDbType.Int32).Value = filter.ChartTypeId;
                    // Set to 3000 seconds, longer than the 1800 used by the inline queries.
                    cmd.CommandTimeout = 3000;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    // Only the first row is read; if the procedure returns none, 0 is returned.
                    if (reader.Read())
                    {
                        recordCount = reader.GetInt32("total_count");
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return recordCount;
        }

        /// <summary>
        /// Returns one page of incident rows for a chart point. The stored procedure receives the
        /// date, chart type, start index and page size.
        /// </summary>
        public static List<NetChartDetailsItem> GetNetChartDetailsTable(DashboardFilter filter)
        {
            var netChartDetailsList = new List<NetChartDetailsItem>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string procName = "dash_network_health_get_chart_detail_table_pr";
                mySqlConnection.Open();

                using (MySqlCommand cmd = new MySqlCommand(procName, mySqlConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = filter.DetailsDate;
                    cmd.Parameters.Add("@par_netchart_chart_type", MySqlDbType.Int32).Value = filter.ChartTypeId;
                    // StartIndex and MaxRecords are bound with MySqlDbType.String rather than an
                    // integer type.
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = filter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = filter.MaxRecords;
                    cmd.CommandTimeout = 3000;
                    MySqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        NetChartDetailsItem netChartDetailsItem = new NetChartDetailsItem();
                        netChartDetailsItem.IncDateTime = reader.GetDateTime("incident_date");
                        // For ChartTypeId 3, infected_file and module are not read, so
                        // InfectedFile and Module keep their default values. Every other chart
                        // type reads both, and GetString throws if either comes back NULL.
                        if (filter.ChartTypeId != 3)
                        {
                            netChartDetailsItem.InfectedFile = reader.GetString("infected_file");
                            netChartDetailsItem.Module = reader.GetString("module");
                        }
                        netChartDetailsItem.AttackName = reader.GetString("attack_name");
                        netChartDetailsItem.ActionTaken = reader.GetString("action_taken");
                        netChartDetailsItem.AttackTypeId = reader.GetInt32("attack_type");

                        // A Client is created for each row, and only ComputerName is filled; its
                        // other properties keep their defaults.
                        netChartDetailsItem.Client = new Client();
                        netChartDetailsItem.Client.ComputerName = reader.GetString("computer_name");
                        netChartDetailsList.Add(netChartDetailsItem);
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            // The list holds the rows in the order the procedure returns them; it is empty when
            // there are none.
            return netChartDetailsList;
        }

        /// <summary>
        /// Count for the summary drill-down. It takes the same date and chart-type parameters as
        /// GetNetChartDetailsCount but calls a different procedure, and it is the paging total for
        /// GetNetChartSummaryDetailsTable.
        /// </summary>
        public static int GetNetChartSummaryDetailsCount(DashboardFilter filter)
        {
            int recordCount = 0;

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string procName = "dash_network_health_get_summary_detail_count_pr";
                mySqlConnection.Open();

                using (MySqlCommand cmd = new MySqlCommand(procName, mySqlConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = filter.DetailsDate;
                    cmd.Parameters.Add("@par_netchart_chart_type", MySqlDbType.Int32).Value = filter.ChartTypeId;

                    cmd.CommandTimeout = 3000;

                    MySqlDataReader reader = cmd.ExecuteReader();
                    // Zero is returned when the procedure yields no row.
                    if (reader.Read())
                    {
                        recordCount = reader.GetInt32("total_count");
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return recordCount;
        }

        /// <summary>
        /// One page of summary detail rows. Unlike GetNetChartDetailsTable, it reads infected_file
        /// and module for every chart type and also fills ChartType and the client's DomainName.
        /// </summary>
        public static List<NetChartDetailsItem> GetNetChartSummaryDetailsTable(DashboardFilter filter)
        {
            var netChartDetailsList = new List<NetChartDetailsItem>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string procName = "dash_network_health_get_summary_detail_table_pr";
                mySqlConnection.Open();

                using (MySqlCommand cmd = new MySqlCommand(procName, mySqlConnection))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = filter.DetailsDate;
                    cmd.Parameters.Add("@par_netchart_chart_type", MySqlDbType.Int32).Value = filter.ChartTypeId;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = filter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = filter.MaxRecords;

                    cmd.CommandTimeout = 3000;

                    MySqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        NetChartDetailsItem netChartDetailsItem = new NetChartDetailsItem();
                        netChartDetailsItem.IncDateTime = reader.GetDateTime("incident_date");
                        netChartDetailsItem.InfectedFile = reader.GetString("infected_file");
                        netChartDetailsItem.AttackName = reader.GetString("attack_name");
                        netChartDetailsItem.ActionTaken = reader.GetString("action_taken");
                        // ChartType comes from each row's charttype column, not from
                        // filter.ChartTypeId.
                        netChartDetailsItem.ChartType = reader.GetInt32("charttype");
                        netChartDetailsItem.Module = reader.GetString("module");
                        netChartDetailsItem.Client = new Client();
                        netChartDetailsItem.Client.ComputerName = reader.GetString("computer_name");
                        // computer_name and domain_name must be non-NULL, because GetString throws
                        // on a NULL value.
                        netChartDetailsItem.Client.DomainName = reader.GetString("domain_name");
                        netChartDetailsList.Add(netChartDetailsItem);
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return netChartDetailsList;
        }

        /// <summary>
        /// Totals web-security events by category over a seven-day window. The four largest
        /// categories get their own entries, and the rest are summed into one Other entry.
        /// </summary>
        public static List<DashboardChart> GetWebSecurityChartItems()
        {
            List<DashboardChart> webFilters = new List<DashboardChart>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT category, SUM(count) AS cnt, category_id");
                query.AppendLine("FROM web_security_optm");
                query.AppendLine("WHERE");
                query.AppendLine("(");
                // Going back 6 days and stopping before GetCurrentDate() plus 1 day gives seven
                // days counting the current one; the same window is used by the other seven-day
                // charts below.
                query.AppendLine("  incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - interval 6 day)");
                query.AppendLine("  AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY)");
                query.AppendLine(")");
                // The categories come back largest first, and the top-four split below depends on
                // that order.
                query.AppendLine("GROUP BY category_id ORDER BY cnt DESC;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    // dataLimit is the 1-based position of the current row. Positions 1 to 4 are
                    // kept as their own entries; position 5 and later go into otherCount.
                    int dataLimit = 1;
                    int otherCount = 0;
                    string otherIds = "";
                    while (myReader.Read())
                    {
                        if (dataLimit < 5)
                        {
                            DashboardChart webFilter = new DashboardChart();
                            webFilter.Key = myReader.GetString("category");
                            webFilter.Value = myReader.GetInt32("cnt");
                            webFilter.Id = myReader.GetInt32("category_id");
                            webFilters.Add(webFilter);

                            // otherIds collects the ids of the entries shown on their own,
                            // comma-separated with no leading comma: ids 12, 5, 9 and 3 become
                            // "12,5,9,3". It is attached to the Other entry, so that entry records
                            // exactly which categories it does not include.
                            if (otherIds == "")
                            {
                                otherIds = myReader.GetInt32("category_id") + "";
                            }
                            else
                            {
                                otherIds = otherIds + "," + myReader.GetInt32("category_id");
                            }
                        }
                        else
                        {
                            // For rows past the fourth, only cnt is added up; their names and ids
                            // are not kept.
                            otherCount = otherCount + myReader.GetInt32("cnt");
                        }
                        dataLimit++;
                    }
                    myReader.Close();
                    myReader.Dispose();

                    // After the loop, dataLimit equals the number of rows read plus 1. With 6 rows
                    // it is 7, and Other gets the sum of rows 5 and 6. With 3 rows it is 4, and no
                    // Other entry is added. With exactly 4 rows it is 5, so Other is added with
                    // Value 0.
                    if (dataLimit >= 5)
                    {
                        // The Other entry uses Id -1 alongside the real category ids and carries
                        // otherIds.
                        webFilters.Add(new DashboardChart { Key = Common.Other, Value = otherCount, Id = -1, OtherIds = otherIds });
                    }
                }
            }

            return webFilters;
        }
        /// <summary>
        /// Returns the top five blocked-URL and category pairs by total count over the same
        /// seven-day window.
        /// </summary>
        public static List<DashboardChartSummary> GetWebSecurityChartSummaryItems()
        {
            List<DashboardChartSummary> webFilters = new List<DashboardChartSummary>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT blocked_url, category, SUM(count) AS cnt, category_id");
                query.AppendLine("FROM web_security_optm");
                query.AppendLine("WHERE");
                query.AppendLine("(");
                query.AppendLine("  incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - INTERVAL 6 DAY)");
                query.AppendLine("  AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY)");
                query.AppendLine(")");
                // Grouping on both columns means a URL blocked under two categories yields two
                // separate rows.
                query.AppendLine("GROUP BY blocked_url, category_id ORDER BY cnt DESC LIMIT 5;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    // At most five rows arrive because of LIMIT 5, and each maps to one summary
                    // entry.
                    while (myReader.Read())
                    {
                        DashboardChartSummary webFilter = new DashboardChartSummary();
                        webFilter.UrlBlocked = myReader.GetString("blocked_url");
                        webFilter.UrlCategory = myReader.GetString("category");
                        webFilter.Count = myReader.GetInt32("cnt");
                        webFilter.UrlCategoryId = myReader.GetInt32("category_id");
                        webFilters.Add(webFilter);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }

            }

            return webFilters;
        }

        // Dlp Chart queries
        public static List<DashboardChart> GetDlpChartItems()
        {
            // DLP event totals per content type over seven days. Every group is returned, largest
            // first, with no Other bucket.
            List<DashboardChart> dlpFilters = new List<DashboardChart>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT content_type_id, SUM(count) AS cnt");
                query.AppendLine("FROM dlp_optm_chart");
                query.AppendLine("WHERE");
                query.AppendLine("(");
                query.AppendLine("  incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - interval 6 day)");
                query.AppendLine("  AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY)");
                query.AppendLine(")");
                query.AppendLine("GROUP BY content_type_id ORDER BY cnt DESC;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        DashboardChart dlpFilter = new DashboardChart();
                        var contenttypeId = myReader.GetInt32("content_type_id");
                        // Labels are chosen in order. Id 1 gets Common.FilesCopied, the id equal
                        // to EnumProtectionType.ConfidentialData gets Common.ConfidentialData, and
                        // any other id falls back to Common.UserDefinedDictionary.
                        if (contenttypeId == 1)
                        {
                            dlpFilter.Key = Common.FilesCopied;
                        }
                        else if (contenttypeId == (int)Constants.EnumProtectionType.ConfidentialData)
                        {
                            dlpFilter.Key = Common.ConfidentialData;
                        }
                        else
                        {
                            dlpFilter.Key = Common.UserDefinedDictionary;
                        }
                        dlpFilter.Value = myReader.GetInt32("cnt");
                        // Id keeps the raw content_type_id, so entries that share the fallback
                        // label can still be told apart.
                        dlpFilter.Id = myReader.GetInt32("content_type_id");
                        dlpFilters.Add(dlpFilter);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return dlpFilters;
        }
        /// <summary>
        /// Top five user and machine pairs by DLP event count over seven days, with computer_name
        /// taken from client_master.
        /// </summary>
        public static List<DashboardChartSummary> GetDlpChartSummaryItems()
        {
            List<DashboardChartSummary> dlpFilters = new List<DashboardChartSummary>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT a.user, b.computer_name, SUM(a.count) AS cnt, a.m_id");
                // The comma join with a.m_id = b.guid acts as an inner join, so summary rows whose
                // machine id has no client_master row are dropped.
                query.AppendLine("FROM dlp_optm_summary AS a, client_master AS b");
                query.AppendLine("WHERE");
                query.AppendLine("(");
                query.AppendLine("  incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - INTERVAL 6 DAY)");
                query.AppendLine("  AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY)");
                query.AppendLine(")");
                query.AppendLine("AND a.m_id = b.guid");
                // Grouping by user and machine id means the same user on two machines gives two
                // rows.
                query.AppendLine("GROUP BY a.user, a.m_id ORDER BY cnt DESC LIMIT 5;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        DashboardChartSummary dlpFilter = new DashboardChartSummary();
                        dlpFilter.Username = myReader.GetString("user");
                        dlpFilter.ComputerName = myReader.GetString("computer_name");
                        dlpFilter.Count = myReader.GetInt32("cnt");
                        // m_id is read as a string and returned as MachineGuid next to the joined
                        // computer name.
                        dlpFilter.MachineGuid = myReader.GetString("m_id");
                        dlpFilters.Add(dlpFilter);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return dlpFilters;
        }

        //Vulnerabilities Chart
        public static int GetVulnAffectedEndpoints()
        {
            // Number of distinct machines with vulnerability rows in the seven-day window. Only
            // machines present in client_master whose client_status lacks bit value 8 are counted.
            int cnt = 0;

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                var query = new StringBuilder();
                query.AppendLine("SELECT COUNT(DISTINCT m_id) AS cnt");
                query.AppendLine("FROM vulnscan_optm_summary AS a, client_master AS b");
                // No time-zone statement runs on this connection, so the unix_timestamp
                // conversions use the session's default zone.
                query.AppendLine("WHERE (incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - INTERVAL 6 DAY) AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY))");
                query.AppendLine("AND a.m_id = b.guid");
                // The deleted bit is tested, as in the other client filters.
                query.AppendLine("AND b.client_status & 8 <> 8;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    // COUNT returns one row even when nothing matches, so cnt is 0 in that case.
                    if (myReader.Read())
                    {
                        cnt = myReader.GetInt32("cnt");
                    }
                }
            }

            return cnt;
        }

        public static int GetTotalEndpoints()
        {
            // Number of client_master rows whose client_status lacks bit value 8. COUNT(guid)
            // skips rows where guid is NULL.
            int cnt = 0;

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                var query = new StringBuilder();
                query.AppendLine("SELECT COUNT(guid) AS cnt");
                query.AppendLine("FROM client_master");
                query.AppendLine("WHERE client_status & 8 != 8;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    // Only one aggregate row is expected, so a single Read is enough.
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    if (myReader.Read())
                    {
                        cnt = myReader.GetInt32("cnt");
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return cnt;
        }

        /// <summary>
        /// Share of vulnerability findings per severity over seven days, as whole-number
        /// percentages, highest severity first.
        /// </summary>
        public static List<DashboardChart> GetVulnChartItems()
        {
            List<DashboardChart> vulnFilters = new List<DashboardChart>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT severity, SUM(indcnt) AS cnt");
                query.AppendLine("FROM");
                query.AppendLine("(");
                // The inner query counts, for each cve_id, the distinct machines it was seen on.
                // The outer query sums those counts per severity. Example: two severity-3 CVEs on
                // 4 and 2 machines give 6 for severity 3, and a machine with both is counted
                // twice.
                query.AppendLine("  SELECT cve_id, severity, COUNT(DISTINCT m_id) AS 'indcnt'");
                query.AppendLine("  FROM vulnscan_optm_summary");
                query.AppendLine("  WHERE");
                query.AppendLine("  (");
                query.AppendLine("      incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - INTERVAL 6 DAY)");
                query.AppendLine("      AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY)");
                query.AppendLine("  )");
                query.AppendLine("  GROUP BY cve_id");
                query.AppendLine(") AS t1");
                query.AppendLine("GROUP BY severity");
                // Descending order puts severity 3 first when it is present.
                query.AppendLine("ORDER BY severity DESC;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    var sumCount = 0;
                    while (myReader.Read())
                    {
                        DashboardChart vulnFilter = new DashboardChart();
                        var severityId = myReader.GetInt32("severity");
                        // Severity 3 is labelled High and 2 is Medium; every other value,
                        // including 1 or 0, is Low. Id keeps the raw severity number.
                        if (severityId == 3)
                        {
                            vulnFilter.Key = Common.High;
                        }
                        else if (severityId == 2)
                        {
                            vulnFilter.Key = Common.Medium;
                        }
                        else
                        {
                            vulnFilter.Key = Common.Low;
                        }
                        vulnFilter.Value = myReader.GetInt32("cnt");
                        vulnFilter.Id = myReader.GetInt32("severity");
                        // sumCount is the grand total of all rows. It is used after the reader
                        // closes to turn each count into a percentage.
                        sumCount = sumCount + myReader.GetInt32("cnt");
                        vulnFilters.Add(vulnFilter);
                    }
                    myReader.Close();
                    myReader.Dispose();

                    foreach (var vulnFilter in vulnFilters)
                    {
                        // Each Value becomes its integer share of sumCount: counts 30, 15 and 5
                        // (sum 50) become 60, 30 and 10. Truncation means the shares need not add
                        // up to 100; three equal counts give 33 each. With no rows the list is
                        // empty and this loop does nothing.
                        vulnFilter.Value = vulnFilter.Value * 100 / sumCount;
                    }
                }
            }

            return vulnFilters;
        }
        /// <summary>
        /// Top five CVE ids by summed count over seven days, each returned with a severity and an
        /// m_id value from its row.
        /// </summary>
        public static List<DashboardChartSummary> GetVulnSummaryItems()
        {
            List<DashboardChartSummary> vulnFilters = new List<DashboardChartSummary>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT cve_id, severity, sum(count) as cnt, m_id");
                query.AppendLine("FROM vulnscan_optm_summary");
                query.AppendLine("WHERE");
                query.AppendLine("(");
                query.AppendLine("  incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - INTERVAL 6 DAY)");
                query.AppendLine("  AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY)");
                query.AppendLine(")");
                query.AppendLine("GROUP BY cve_id ORDER BY cnt DESC LIMIT 5;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        DashboardChartSummary vulnFilter = new DashboardChartSummary();
                        // cve_id and m_id are read as strings, and GetString throws if either is
                        // NULL.
                        vulnFilter.CveId = myReader.GetString("cve_id");
                        vulnFilter.SeverityId = myReader.GetInt32("severity");
                        vulnFilter.Count = myReader.GetInt32("cnt");
                        vulnFilter.MachineGuid = myReader.GetString("m_id");
                        vulnFilters.Add(vulnFilter);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }
            return vulnFilters;
        }

        // Device Control Chart
        public static List<DashboardChart> GetDeviceConChartItems()
        {
            // Device-control event counts per device type over seven days. It uses the same
            // top-four-plus-Other split as GetWebSecurityChartItems.
            List<DashboardChart> devFilters = new List<DashboardChart>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT device_type, sum(count) as cnt");
                query.AppendLine("FROM devctrl_optm_chart");
                query.AppendLine("WHERE");
                query.AppendLine("(");
                query.AppendLine("  incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - interval 6 day)");
                query.AppendLine("  AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY)");
                query.AppendLine(")");
                query.AppendLine("GROUP BY device_type ORDER BY cnt DESC;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    var dataLimit = 1;
                    var otherCount = 0;
                    string otherIds = "";
                    while (myReader.Read())
                    {
                        if (dataLimit < 5)
                        {
                            DashboardChart devFilter = new DashboardChart();
                            var deviceTypeId = myReader.GetInt32("device_type");
                            // The label comes from MyFormat.GetDeviceTypeName for the numeric
                            // type, and Id keeps the number itself.
                            devFilter.Key = MyFormat.GetDeviceTypeName(deviceTypeId);
                            devFilter.Value = myReader.GetInt32("cnt");
                            devFilter.Id = myReader.GetInt32("device_type");
                            devFilters.Add(devFilter);

                            if(otherIds=="")
                            {
                                // Builds the comma-separated list of the device type ids shown on
                                // their own, for example "2,7,1,4" after four rows.
                                otherIds = myReader.GetInt32("device_type") + "";
                            }
                            else
                            {
                                otherIds = otherIds + "," + myReader.GetInt32("device_type");
                            }
                        }
                        else
                        {
                            // Rows past the fourth add only their count; their device types are
                            // not kept.
                            otherCount = otherCount + myReader.GetInt32("cnt");
                        }
                        dataLimit++;
                    }
                    myReader.Close();
                    myReader.Dispose();

                    // Other is appended whenever at least four rows were read, so exactly four
                    // rows give an Other entry with Value 0.
                    if (dataLimit >= 5)
                    {
                        devFilters.Add(new DashboardChart { Key = Common.Other, Value = otherCount, Id = -1, OtherIds = otherIds });
                    }
                }
            }

            return devFilters;
        }

        public static List<DashboardChartSummary> GetDeviceConChartSummaryItems()
        {
            // Top five user and machine pairs for device-control events over seven days, joined to
            // client_master for the computer name.
            List<DashboardChartSummary> devFilters = new List<DashboardChartSummary>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT a.user, b.computer_name, SUM(a.count) as cnt, a.m_id");
                query.AppendLine("FROM devctrl_optm_summary AS a, client_master AS b");
                query.AppendLine("WHERE");
                query.AppendLine("(");
                query.AppendLine("  incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - INTERVAL 6 DAY)");
                query.AppendLine("  AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY)");
                query.AppendLine(")");
                query.AppendLine("AND a.m_id = b.guid");
                // One row per user and machine id; summary rows without a matching client_master
                // guid are dropped by the join.
                query.AppendLine("GROUP BY a.user, a.m_id ORDER BY cnt DESC LIMIT 5;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        DashboardChartSummary devFilter = new DashboardChartSummary();
                        devFilter.Username = myReader.GetString("user");
                        devFilter.ComputerName = myReader.GetString("computer_name");
                        devFilter.Count = myReader.GetInt32("cnt");
                        devFilter.MachineGuid = myReader.GetString("m_id");
                        devFilters.Add(devFilter);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return devFilters;
        }

        //Application Control Chart
        public static List<DashboardChart> GetAppConChartItems()
        {
            // App-control counts per application category over seven days, with the top four shown
            // on their own plus Other, as in the web and device charts.
            List<DashboardChart> appFilters = new List<DashboardChart>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT application_category, sum(count) as cnt, app_category_id");
                query.AppendLine("FROM appctrl_optm_chart");
                query.AppendLine("WHERE");
                query.AppendLine("(");
                query.AppendLine("  incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - interval 6 day)");
                query.AppendLine("  AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY)");
                query.AppendLine(")");
                query.AppendLine("GROUP BY app_category_id ORDER BY cnt DESC;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    var dataLimit = 1;
                    var otherCount = 0;
                    string otherIds = "";
                    while (myReader.Read())
                    {
                        if (dataLimit < 5)
                        {
                            DashboardChart appFilter = new DashboardChart();
                            // application_category is read as raw bytes and decoded as UTF-8 for
                            // the label. The cast needs the provider to return a byte array for
                            // this column; a NULL value comes back as DBNull and the cast throws
                            // InvalidCastException.
                            byte[] bytes = (byte[])myReader["application_category"];
                            appFilter.Key = System.Text.Encoding.UTF8.GetString(bytes);
                            appFilter.Value = myReader.GetInt32("cnt");
                            appFilter.Id = myReader.GetInt32("app_category_id");
                            appFilters.Add(appFilter);

                            if (otherIds == "")
                            {
                                // The ids of the categories shown on their own are joined with
                                // commas and attached to the Other entry.
                                otherIds = myReader.GetInt32("app_category_id") + "";
                            }
                            else
                            {
                                otherIds = otherIds + "," + myReader.GetInt32("app_category_id");
                            }
                        }
                        else
                        {
                            otherCount = otherCount + myReader.GetInt32("cnt");
                        }
                        dataLimit++;
                    }
                    myReader.Close();
                    myReader.Dispose();

                    if (dataLimit >= 5)
                    {
                        // Appended under the same rule: at least four rows read, even if
                        // otherCount is 0.
                        appFilters.Add(new DashboardChart { Key = Common.Other, Value = otherCount, Id = -1, OtherIds = otherIds });
                    }
                }
            }

            return appFilters;
        }
               
        public static List<DashboardChartSummary> GetAppConChartSummaryItems()
        {
            // Top five user and machine pairs for app-control events over seven days. The summary
            // table's column here is user_name, not user as in the DLP and device queries.
            List<DashboardChartSummary> appFilters = new List<DashboardChartSummary>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT a.user_name, b.computer_name, sum(a.count) as cnt, a.m_id");
                query.AppendLine("FROM appctrl_optm_summary AS a, client_master AS b");
                query.AppendLine("WHERE");
                query.AppendLine("(");
                query.AppendLine("  incident_date >= UNIX_TIMESTAMP(GetCurrentDate() - INTERVAL 6 DAY)");
                query.AppendLine("  AND incident_date < UNIX_TIMESTAMP(GetCurrentDate() + INTERVAL 1 DAY)");
                query.AppendLine(")");
                query.AppendLine("AND a.m_id = b.guid");
                query.AppendLine("GROUP BY a.user_name, a.m_id ORDER BY cnt DESC LIMIT 5;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        DashboardChartSummary appFilter = new DashboardChartSummary();
                        // The user_name column fills the same Username property that the other
                        // summary methods fill from user.
                        appFilter.Username = myReader.GetString("user_name");
                        appFilter.ComputerName = myReader.GetString("computer_name");
                        appFilter.Count = myReader.GetInt32("cnt");
                        appFilter.MachineGuid = myReader.GetString("m_id");
                        appFilters.Add(appFilter);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return appFilters;
        }

        public static List<DashboardChart> GetPlatformsChartItems(int osPlatform)
        {
            // Endpoint counts per operating system among clients whose client_status lacks bit
            // value 8. The result is either per platform or per OS within one platform.
            List<DashboardChart> platformsFilters = new List<DashboardChart>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                // A value of -1 selects the platform view: one row per OsPlatform value across all
                // clients. Any other value keeps only that OsPlatform and groups by OsID, which
                // breaks the platform down into its OSes. Both queries alias their columns as
                // os_id and os_count, so one reader loop serves both.
                if (osPlatform == -1)
                {
                    query.AppendLine("SELECT OsPlatform AS os_id, COUNT( OsPlatform ) AS os_count");
                    query.AppendLine("FROM client_master, clientos");
                    query.AppendLine("WHERE");
                    query.AppendLine("client_master.guid = clientos.guid");
                    query.AppendLine("AND");
                    query.AppendLine("client_status&8 != 8");
                    query.AppendLine("GROUP BY OsPlatform ORDER BY OsPlatform;");
                }
                else
                {
                    query.AppendLine("SELECT OsID AS os_id, COUNT( OsID ) AS os_count");
                    query.AppendLine("FROM clientos, client_master");
                    query.AppendLine("WHERE");
                    // osPlatform is an int, so only its digits are appended to the filter.
                    query.AppendLine("OsPlatform = " + osPlatform + " AND clientos.guid = client_master.guid");
                    query.AppendLine("AND");
                    query.AppendLine("client_status&8 != 8");
                    query.AppendLine("GROUP BY os_id ORDER BY os_id;");
                }
                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        DashboardChart platformFilter = new DashboardChart();
                        var osId = myReader.GetInt32("os_id");
                        // MyFormat.GetOsName receives osPlatform as passed. In the platform view
                        // that is -1 with a platform value as osId; otherwise it is the platform
                        // with an OsID.
                        platformFilter.Key = MyFormat.GetOsName(osPlatform, osId);
                        platformFilter.Value = myReader.GetInt32("os_count");
                        // Id is the grouped value: a platform value in the -1 view, an OsID
                        // otherwise. The drill-down methods compare filter.OsId with OsPlatform
                        // when filter.OsPlatform is -1 and with OsID otherwise, which matches
                        // these two meanings.
                        platformFilter.Id = myReader.GetInt32("os_id");
                        platformsFilters.Add(platformFilter);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return platformsFilters;
        }

        public static List<DashboardChart> GetSoftwaresInstalledChartItems(int type)
        {
            // Install counts per program Name across clients whose client_status lacks bit value
            // 8; every program is returned and there is no limit.
            List<DashboardChart> softwareFilters = new List<DashboardChart>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                // count(*) counts joined Installed_Programs rows per Name, so a client that lists
                // the same program twice adds 2.
                query.AppendLine("SELECT `Name`, count(*) cnt");
                query.AppendLine("FROM Installed_Programs, client_master");
                query.AppendLine("WHERE");
                query.AppendLine("client_master.guid = Installed_Programs.ClientGuid");
                query.AppendLine("AND");
                query.AppendLine("client_status&8 != 8");
                // type 1 sorts the least-installed programs first; any other value sorts the
                // most-installed first.
                if (type == 1)
                {
                    query.AppendLine("GROUP BY `Name` ORDER BY cnt ASC;");
                }
                else
                {
                    query.AppendLine("GROUP BY `Name` ORDER BY cnt DESC;");
                }

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        DashboardChart softwareFilter = new DashboardChart();
                        softwareFilter.Value = myReader.GetInt32("cnt");
                        softwareFilter.Key = myReader.GetString("Name");
                        // Only Key and Value are set; Id keeps its default.
                        softwareFilters.Add(softwareFilter);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return softwareFilters;
        }

        public static int GetPlatformsChartDetailsTableCount(DashboardFilter filter)
        {
            // Total number of clients for the platforms drill-down. It applies the same filters as
            // GetPlatformsChartDetailsTable, so the page count and the pages agree.
            int recordCount = 0;

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT COUNT(*) AS record_count");
                query.AppendLine("FROM client_master, clientos");
                query.AppendLine("WHERE");
                query.AppendLine("client_master.guid = clientos.guid");
                // When OsPlatform is -1 the clicked chart item was a platform, so OsId is compared
                // with the OsPlatform column; otherwise it is compared with OsID.
                if (filter.OsPlatform == -1)
                {
                    query.AppendLine("AND");
                    query.AppendLine("OsPlatform = " + filter.OsId);
                }
                else
                {
                    query.AppendLine("AND");
                    query.AppendLine("OsID = " + filter.OsId);
                }
                // A null or empty SearchString means no name filter. The same flag controls both
                // the LIKE clause and the parameter, so the SQL text and its parameters stay in
                // step.
                bool hasSearch = filter.SearchString != null && filter.SearchString != "";
                if (hasSearch)
                {
                    query.AppendLine("AND");
                    query.AppendLine("computer_name LIKE @searchString");
                }
                query.AppendLine("AND");
                // The statement ends here, after the status test, because a count needs no ORDER
                // BY or LIMIT.
                query.AppendLine("client_status&8 != 8;");


                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    if (hasSearch)
                    {
                        // The term is wrapped in % for a contains-match: "lab" becomes "%lab%". It
                        // goes in as a parameter value, not as SQL text, but any % or _ inside the
                        // term still act as LIKE wildcards.
                        mySqlCommand.Parameters.AddWithValue("@searchString", "%" + filter.SearchString + "%");
                    }
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    if (myReader.Read())
                    {
                        // One aggregate row is returned, and record_count is read from it.
                        recordCount = myReader.GetInt32("record_count");
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return recordCount;
        }

        public static List<Client> GetPlatformsChartDetailsTable(DashboardFilter filter)
        {
            // One page of clients, with name, IP address and OS version, for the platforms
            // drill-down, filtered and searched as in GetPlatformsChartDetailsTableCount.
            List<Client> clientList = new List<Client>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT computer_name, ip_address, OsVersion");
                query.AppendLine("FROM client_master, clientos");
                query.AppendLine("WHERE");
                query.AppendLine("client_master.guid = clientos.guid");
                if (filter.OsPlatform == -1)
                {
                    query.AppendLine("AND");
                    query.AppendLine("OsPlatform = " + filter.OsId);
                }
                else
                {
                    query.AppendLine("AND");
                    query.AppendLine("OsID = " + filter.OsId);
                }
                bool hasSearch = filter.SearchString != null && filter.SearchString != "";
                if (hasSearch)
                {
                    query.AppendLine("AND");
                    query.AppendLine("computer_name LIKE @searchString");
                }
                query.AppendLine("AND");
                query.AppendLine("client_status&8 != 8");
                // An unrecognised OrderByField adds no ORDER BY, so row order is left to the
                // database. When a field does match, the direction always passes through
                // GetSortDirection.
                switch (filter.OrderByField)
                {
                    case "ComputerName":
                        query.AppendLine("ORDER BY computer_name " + GetSortDirection(filter.OrderBy));
                        break;
                    case "IPAddress":
                        query.AppendLine("ORDER BY ip_address " + GetSortDirection(filter.OrderBy));
                        break;
                    case "OperatingSystem":
                        query.AppendLine("ORDER BY OsVersion " + GetSortDirection(filter.OrderBy));
                        break;
                }
                // MySQL LIMIT takes offset and then count: StartIndex 20 with MaxRecords 10
                // returns rows 21 to 30 of the filtered set.
                query.AppendLine("LIMIT " + filter.StartIndex + "," + filter.MaxRecords + ";");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    if (hasSearch)
                    {
                        mySqlCommand.Parameters.AddWithValue("@searchString", "%" + filter.SearchString + "%");
                    }
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        Client client = new Client();
                        client.ComputerName = myReader.GetString("computer_name");
                        // GetString throws if ip_address or OsVersion is NULL for a row.
                        client.IPAddress = myReader.GetString("ip_address");
                        client.OperatingSystem = myReader.GetString("OsVersion");
                        clientList.Add(client);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return clientList;
        }

        public static List<string> SearchByEndpointNameOrIp(DashboardFilter filter)
        {
            // Up to 100 computer names, in alphabetical order, for search within one platform or
            // OS. Only computer_name is matched.
            List<string> computerNames = new List<string> ();
            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                var query = new StringBuilder();
                query.AppendLine("SELECT computer_name");
                query.AppendLine("FROM client_master, clientos");
                query.AppendLine("WHERE");
                query.AppendLine("client_master.guid = clientos.guid");
                query.AppendLine("AND");
                query.AppendLine("client_status&8 != 8");
                if (filter.OsPlatform == -1)
                {
                    query.AppendLine("AND");
                    // Same OsPlatform and OsID choice as the drill-down methods: -1 means OsId
                    // holds a platform value.
                    query.AppendLine("OsPlatform = " + filter.OsId);
                }
                else
                {
                    query.AppendLine("AND");
                    query.AppendLine("OsID = " + filter.OsId);
                }
                query.AppendLine("AND");
                query.AppendLine("computer_name LIKE @searchString");
                // No time-zone statement runs here because the query has no date conversion.
                query.AppendLine("ORDER BY computer_name LIMIT 100;");

                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    // There is no empty check here. Concatenating null in C# gives "", so a null
                    // or empty SearchString becomes "%%" and matches every name, capped at 100 by
                    // LIMIT.
                    mySqlCommand.Parameters.AddWithValue("@searchString", "%" + filter.SearchString + "%");
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        computerNames.Add(myReader.GetString("computer_name"));
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }
            return computerNames;
        }

        public static int GetSoftwaresInstalledChartDetailsTableCount(DashboardFilter filter)
        {
            // Paging total for the installed-software drill-down. It counts client_master joined
            // with clientos, using the same OsPlatform or OsID choice and search filter as the
            // platforms count.
            int recordCount = 0;

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                query.AppendLine("SELECT COUNT(*) AS record_count");
                query.AppendLine("FROM client_master, clientos");
                query.AppendLine("WHERE");
                query.AppendLine("client_master.guid = clientos.guid");
                if (filter.OsPlatform == -1)
                {
                    query.AppendLine("AND");
                    query.AppendLine("OsPlatform = " + filter.OsId);
                }
                else
                {
                    query.AppendLine("AND");
                    query.AppendLine("OsID = " + filter.OsId);
                }
                bool hasSearch = filter.SearchString != null && filter.SearchString != "";
                if (hasSearch)
                {
                    query.AppendLine("AND");
                    query.AppendLine("computer_name LIKE @searchString");
                }
                query.AppendLine("AND");
                query.AppendLine("client_status&8 != 8;");


                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    if (hasSearch)
                    {
                        // The parameter is added only when hasSearch is true, matching the clause
                        // added above.
                        mySqlCommand.Parameters.AddWithValue("@searchString", "%" + filter.SearchString + "%");
                    }
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    if (myReader.Read())
                    {
                        recordCount = myReader.GetInt32("record_count");
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return recordCount;
        }

        public static List<Client> GetSoftwaresInstalledChartDetailsTable(DashboardFilter filter)
        {
            // One page of clients from Installed_Programs joined with SysInfo and client_master,
            // with search, sort and paging as in GetPlatformsChartDetailsTable.
            List<Client> clientList = new List<Client>();

            using (var mySqlConnection = GetConnection())
            {
                mySqlConnection.Open();

                using (var mySqlCommand = new MySqlCommand("SET TIME_ZONE='+00:00';", mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    mySqlCommand.ExecuteNonQuery();
                }

                var query = new StringBuilder();
                // OSName is aliased as OsVersion, so the OperatingSystem sort case and the reader
                // use the same column name as in GetPlatformsChartDetailsTable.
                query.AppendLine("SELECT computer_name, ip_address, OSName AS OsVersion");
                query.AppendLine("FROM Installed_Programs, SysInfo, client_master");
                query.AppendLine("WHERE");
                // The join yields one row per Installed_Programs row, so a client appears once for
                // each program it lists.
                query.AppendLine("SysInfo.ClientGuid = Installed_Programs.ClientGuid and SysInfo.ClientGuid = client_master.guid");
                if (filter.OsPlatform == -1)
                {
                    query.AppendLine("AND");
                    // With OsPlatform -1, OsId is compared with PlatformID; otherwise it is
                    // compared with OsID.
                    query.AppendLine("PlatformID = " + filter.OsId);
                }
                else
                {
                    query.AppendLine("AND");
                    query.AppendLine("OsID = " + filter.OsId);
                }
                bool hasSearch = filter.SearchString != null && filter.SearchString != "";
                if (hasSearch)
                {
                    query.AppendLine("AND");
                    query.AppendLine("computer_name LIKE @searchString");
                }
                query.AppendLine("AND");
                query.AppendLine("client_status&8 != 8");
                switch (filter.OrderByField)
                {
                    case "ComputerName":
                        query.AppendLine("ORDER BY computer_name " + GetSortDirection(filter.OrderBy));
                        break;
                    case "IPAddress":
                        query.AppendLine("ORDER BY ip_address " + GetSortDirection(filter.OrderBy));
                        break;
                    case "OperatingSystem":
                        query.AppendLine("ORDER BY OsVersion " + GetSortDirection(filter.OrderBy));
                        break;
                }
                // Offset and count come from StartIndex and MaxRecords, as in the platforms table.
                query.AppendLine("LIMIT " + filter.StartIndex + "," + filter.MaxRecords + ";");


                using (MySqlCommand mySqlCommand = new MySqlCommand(query.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    if (hasSearch)
                    {
                        mySqlCommand.Parameters.AddWithValue("@searchString", "%" + filter.SearchString + "%");
                    }
                    MySqlDataReader myReader = mySqlCommand.ExecuteReader();

                    while (myReader.Read())
                    {
                        Client client = new Client();
                        client.ComputerName = myReader.GetString("computer_name");
                        client.IPAddress = myReader.GetString("ip_address");
                        // OperatingSystem is filled from the aliased OSName column.
                        client.OperatingSystem = myReader.GetString("OsVersion");
                        clientList.Add(client);
                    }
                    myReader.Close();
                    myReader.Dispose();
                }
            }

            return clientList;
        }
    }
}
