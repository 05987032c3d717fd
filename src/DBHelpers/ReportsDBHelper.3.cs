using System;
using System.Data;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using epswebapp.ViewModels.Reports;
using epswebapp.Models;
using epswebapp.Util;

namespace epswebapp.DBHelpers {
    public static partial class ReportsDbHelper {

        #region WiFi Report
        /// <summary>
        /// Returns one page of Wi-Fi connection events filtered by date range, group, computer and
        /// user. Paging is handled inside the stored procedure through start index and max records.
        /// </summary>
        public static List<WiFi> GetWiFiReportsTable(ReportsFilter reportFilter) {
            var resultList = new List<WiFi>(); 

            using (var connection = GetConnection()) {
                var sqlString = "wifi_rpt_get_table_pr";
                connection.Open();

                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // Null computer and user names are sent as empty strings so the procedure
                    // always receives a value.
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    // The start index and max records are bound as strings even though they are
                    // paging numbers.
                    command.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    command.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;

                    command.CommandTimeout = CommandTimeout;

                    // The reader is not in a using block. If a column is missing or a typed Get
                    // fails on a null, it is left open until the command and connection are
                    // disposed.
                    MySqlDataReader reader = command.ExecuteReader();

                    while (reader.Read()) {
                        var result = new WiFi();
                        result.IncDateTime = reader.GetDateTime("incident_date");
                        result.WiFiName = reader.GetString("wifi_name");
                        result.PhysicalAddress = reader.GetString("physical_address");
                        result.Event = reader.GetInt32("event");
                        result.UserName = reader.GetString("username");
                        result.Client = new Client {
                                                ClientId = reader.GetInt32("client_id"),
                                                ComputerName = reader.GetString("computer_name"),
                                                DomainName = reader.GetString("domain_name")
                                            };
                        resultList.Add(result);
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return resultList;
        }

        /// <summary>
        /// Takes the same filters as the table query, without paging, so the count matches the
        /// total number of pages. Returns 0 when no row comes back.
        /// </summary>
        public static int GetWiFiReportsCount(ReportsFilter reportFilter) {
            var resultCount = 0;
            using (var connection = GetConnection()) {
                var sqlString = "wifi_rpt_get_count_pr";
                connection.Open();

                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";

                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();

                    if (reader.Read()) {
                        resultCount = reader.GetInt32("record_count");
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return resultCount;
        }
        #endregion

        #region TuneUp
        /// <summary>
        /// The tune-up chart filters by group only. The date, computer and user filters are
        /// ignored.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetTuneUpReportsChart(ReportsFilter reportFilter) {
            var chartList = new List<KeyValuePair<string, int>>();
            using (var connection = GetConnection()) {
                var sqlString = "tuneup_rpt_get_chart_pr";
                connection.Open();

                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();

                    // Each row read adds three slices in a fixed order: tuned in 7, tuned in 15,
                    // then not tuned. If the procedure returned more than one row, the list would
                    // repeat that group of three.
                    while (reader.Read()) {
                        var currentValue = new KeyValuePair<string, int>(epswebapp.Resources.Common.TuneUpChartMsg_1, reader.GetInt32("tuned_in_7"));
                        var pastValue = new KeyValuePair<string, int>(epswebapp.Resources.Common.TuneUpChartMsg_2,
                            reader.GetInt32("tuned_in_15"));
                        var highValue = new KeyValuePair<string, int>(epswebapp.Resources.Common.TuneUpChartMsg_3, reader.GetInt32("not_tuned"));

                        chartList.Add(currentValue);
                        chartList.Add(pastValue);
                        chartList.Add(highValue);
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return chartList;
        }

        /// <summary>
        /// Returns one page of tune-up status per computer, filtered by group only.
        /// </summary>
        public static List<TuneUp> GetTuneUpReportsTable(ReportsFilter reportFilter) {
            var resultsList = new List<TuneUp>();

            using (var connection = GetConnection()) {
                var sqlString = "tuneup_rpt_get_table_pr";
                connection.Open();

                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    command.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();

                    while (reader.Read()) {
                        var result = new TuneUp();
                        result.IncDateTime = reader.GetDateTime("incident_date");
                        // Both the status and the last-performed columns go through the same
                        // formatter, so both must be integer codes it understands.
                        result.TuneUpStatus = MyFormat.GetTuneUpInfo(reader.GetInt32("tuneup_status"));
                        result.LastPerformed = MyFormat.GetTuneUpInfo(reader.GetInt32("last_performed"));

                        result.Client = new Client
                        {
                            ComputerName = reader.GetString("computer_name"),
                            DomainName = reader.GetString("domain_name")
                        };
                        resultsList.Add(result);
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }
            return resultsList;
        }

        /// <summary>
        /// Takes the same group filter as the table query and returns 0 when no row comes back.
        /// </summary>
        public static int GetTuneUpReportsCount(ReportsFilter reportFilter) {
            var resultCount = 0;
            using (var connection = GetConnection()) {
                var sqlString = "tuneup_rpt_get_count_pr";
                connection.Open();

                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();

                    if (reader.Read()) {
                        resultCount = reader.GetInt32("record_count");
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return resultCount;
        }
        #endregion

        #region Vulnerability

        #region Vuln Scan

        /// <summary>
        /// Returns one page of vulnerability incidents matching the date range, group, computer,
        /// user, vendor and severity filters. Vendor and severity are always sent here, whatever
        /// the category.
        /// </summary>
        public static List<Vulnerability> GetVulnScanTable(ReportsFilter reportFilter) {
            var resultsList = new List<Vulnerability>();

            using (var connection = GetConnection()) {
                var sqlString = "vuln_rpt_get_table_pr";
                connection.Open();
                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    command.Parameters.Add("@par_vendor_id", MySqlDbType.Int32).Value = reportFilter.VendorId;
                    command.Parameters.Add("@par_severity", MySqlDbType.Int32).Value = reportFilter.SeverityId;
                    command.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    command.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();

                    while (reader.Read()) {
                        var result = new Vulnerability();
                        result.RowId = reader.GetInt32("rowid");
                        result.VulnerabilityId = reader.GetInt32("vuln_id");
                        result.IncDateTime = reader.GetDateTime("incident_date");
                        result.CveId = reader.GetString("cve_id");
                        result.VulnerabilityTitle = reader.GetString("vuln_title");
                        result.SeverityId = reader.GetInt32("severity");
                        result.Vendor = reader.GetString("vendor_name");
                        result.UserName = reader.GetString("username");
                        result.UserId = reader.GetInt32("user_id");
                        result.Client = new Client
                        {
                            ClientId = reader.GetInt32("client_id"),
                            ComputerName = reader.GetString("computer_name"),
                            DomainName = reader.GetString("domain_name")
                        };
                        resultsList.Add(result);
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }
            return resultsList;
        }

        /// <summary>
        /// Counts the rows for the vulnerability view selected by CategoryId. The total is used for
        /// paging and is 0 when the procedure returns no row.
        /// </summary>
        public static int GetVulnScanCount(ReportsFilter reportFilter) {
            var resultCount = 0;
            using (var connection = GetConnection()) {
                string sqlString = "vuln_allvuln_rpt_get_count_pr";

                // The procedure is picked from the category. A category of 1 with severity 0, a
                // category of 2 with vendor 0, or any other value keeps the all-vulnerabilities
                // count set above.
                if (reportFilter.CategoryId == 0) {
                    sqlString = "vuln_allvuln_rpt_get_count_pr";

                } else if (reportFilter.CategoryId == 3) {
                    sqlString = "vuln_topvuln_rpt_get_count_pr";

                } else if (reportFilter.CategoryId == 1 && reportFilter.SeverityId != 0) {
                    sqlString = "vuln_severity_rpt_get_count_pr";

                } else if (reportFilter.CategoryId == 2 && reportFilter.VendorId != 0) {
                    sqlString = "vuln_vendor_rpt_get_count_pr";
                }

                connection.Open();

                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    command.CommandTimeout = CommandTimeout;

                    // These conditions must match the ones used to pick sqlString, so the severity
                    // or vendor parameter is added only for the procedure that takes it. The other
                    // count procedures receive just the five common parameters.
                    if (reportFilter.CategoryId == 1 && reportFilter.SeverityId != 0) {
                        command.Parameters.Add("@par_severity", MySqlDbType.Int32).Value = reportFilter.SeverityId;

                    } else if (reportFilter.CategoryId == 2 && reportFilter.VendorId != 0) {
                        command.Parameters.Add("@par_vendor_id", MySqlDbType.Int32).Value = reportFilter.VendorId;
                    }

                    MySqlDataReader reader = command.ExecuteReader();

                    if (reader.Read()) {
                        resultCount = reader.GetInt32("record_count");
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return resultCount;

        }
        #endregion

        #region Top Vulnerability

        /// <summary>
        /// Returns one page of the most frequent vulnerabilities, each with the number of clients
        /// it was found on.
        /// </summary>
        public static List<Vulnerability> GetTopVulnScanTable(ReportsFilter reportFilter) {
            var resultsList = new List<Vulnerability>();
            using (var connection = GetConnection()) {
                var sqlString = "vuln_topvuln_rpt_get_table_pr";
                connection.Open();

                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    command.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    command.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();

                    while (reader.Read()) {
                        var result = new Vulnerability();
                        // In this table RowId holds vuln_id, not a row number. VulnerabilityId,
                        // IncDateTime and the user and client fields are left unset.
                        result.RowId = reader.GetInt32("vuln_id");
                        result.CveId = reader.GetString("cve_id");
                        result.VulnerabilityTitle = reader.GetString("vuln_title");
                        result.SeverityId = reader.GetInt32("severity");
                        result.Vendor = reader.GetString("vendor_name");
                        result.ClientCount = reader.GetInt32("client_count");
                        resultsList.Add(result);
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return resultsList;
        }
        #endregion

        #region Severity

        /// <summary>
        /// Returns the High, Medium and Low percentages for the filtered range, or an empty list
        /// when all of them are zero.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetVulnSeverityChart(ReportsFilter reportFilter) {
            var chartList = new List<KeyValuePair<string, int>>();
            using (var connection = GetConnection()) {
                var sqlString = "vuln_severity_rpt_get_chart_pr";
                connection.Open();

                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();

                    while (reader.Read()) {
                        // A severity row is charted only when at least one of its percentages is
                        // above zero, so an all-zero result gives an empty list rather than three
                        // zero slices. Slices are added in the order High, Medium, Low.
                        if (reader.GetInt32("low_severity_percentage") > 0 || reader.GetInt32("medium_severity_percentage") > 0 ||
                            reader.GetInt32("high_severity_percentage") > 0) {

                            var highValue = new KeyValuePair<string, int>(epswebapp.Resources.Common.High,
                                reader.GetInt32("high_severity_percentage"));
                            chartList.Add(highValue);

                            var mediumValue = new KeyValuePair<string, int>(epswebapp.Resources.Common.Medium,
                                reader.GetInt32("medium_severity_percentage"));
                            chartList.Add(mediumValue);

                            var lowValue = new KeyValuePair<string, int>(epswebapp.Resources.Common.Low, 
                                reader.GetInt32("low_severity_percentage"));
                            chartList.Add(lowValue);

                        }
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            return chartList;
        }

        #endregion

        #region Vendor

        /// <summary>
        /// Builds a pie series from each vendor's share of vulnerabilities, in the order the
        /// procedure returns them. At most five named vendors are shown, plus an "Other" slice.
        /// </summary>
        public static List<KeyValuePair<string, decimal>> GetVulnVendorChart(ReportsFilter reportFilter) {
            var chartList = new List<KeyValuePair<string, decimal>>();
            using (var connection = GetConnection()) {
                var sqlString = "vuln_vendor_rpt_get_chart_pr";
                decimal sum = 0;
                int rowCount = 0;
                connection.Open();

                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();

                    while (reader.Read()) {
                        rowCount++;
                        // Only the first five rows become slices, and sum collects only their
                        // percentages. Later rows are still read so rowCount tells whether an
                        // "Other" slice is needed.
                        if (rowCount <= 5) {
                            sum += reader.GetDecimal("record_percentage");
                            var chartValue = new KeyValuePair<string, decimal>(reader.GetString("vendor_name"),
                                reader.GetDecimal("record_percentage"));
                            chartList.Add(chartValue);
                        }
                    }

                    // Reached only when the procedure returned six or more vendors. "Other" is 100
                    // minus the top five percentages, so it assumes record_percentage is a share
                    // of 100 across all vendors. Example: top five at 30, 20, 15, 10 and 5 give an
                    // "Other" slice of 20.
                    if (rowCount >= 6) {
                        var otherVendor = new KeyValuePair<string, decimal>(epswebapp.Resources.Common.Other, 100 - sum);
                        chartList.Add(otherVendor);
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }
            return chartList;
        }

        #endregion

        #region Top Vulnerability
        /// <summary>
        /// Builds a series of the most frequent CVE ids with their incident counts, plus an "Other"
        /// slice computed from the overall total.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetVulnTopChart(ReportsFilter reportFilter) {
            var chartList = new List<KeyValuePair<string, int>>();
            using (var connection = GetConnection()) {
                var sqlString = "vuln_topvuln_rpt_get_chart_pr";
                int sum = 0;
                int allsum = 0;
                int rowCount = 0;
                connection.Open();

                using (var command = new MySqlCommand(sqlString, connection)) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    command.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    command.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    command.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    command.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    command.CommandTimeout = CommandTimeout;

                    MySqlDataReader reader = command.ExecuteReader();

                    while (reader.Read()) {
                        sum += reader.GetInt32("incident_count");
                        // Each row is expected to carry the same overall total, so keeping the
                        // last row's value is enough. If no rows come back, allsum stays 0.
                        allsum = reader.GetInt32("total_record_count");
                        var topVuln = new KeyValuePair<string, int>(reader.GetString("cve_id"), reader.GetInt32("incident_count"));
                        chartList.Add(topVuln);
                        rowCount ++;
                    }

                    // "Other" is added only when exactly five rows came back. Fewer rows produce
                    // no "Other" slice, and more than five produce none either. Its value is the
                    // total from the last row read minus the counts shown. Example: counts 40, 30,
                    // 20, 10 and 5 with total_record_count 150 give an "Other" of 45.
                    if (rowCount == 5) {
                        var otherValue = new KeyValuePair<string, int>(epswebapp.Resources.Common.Other, allsum - sum);
                        chartList.Add(otherValue);    
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }
            return chartList;
        }
        #endregion

    #endregion
    }
}
