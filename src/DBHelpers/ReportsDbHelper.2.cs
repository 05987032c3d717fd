using System;
using System.Collections.Generic;
using System.Web;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Data.Common;
using System.Text;
using epswebapp.ViewModels.Reports;
using epswebapp.Models;

namespace epswebapp.DBHelpers
{
    public static partial class ReportsDbHelper
    {
        /// <summary>
        /// Reads one page of file-activity detail rows from fam_rpt_get_summ_details_pr, filtered
        /// by client id and user id rather than by name. It calls the same procedure with the same
        /// parameters as GetFamSummaryDetails, so both return identical rows for the same filter.
        /// </summary>
        public static List<FileActivity> GetFamReportsChartSummDetailsTable(ReportsFilter reportFilter)
        {
            List<FileActivity> friviList = new List<FileActivity>();
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "fam_rpt_get_summ_details_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // The client id is concatenated with an empty string, so the Int32 parameter
                    // receives a string and the provider converts it when the command runs. If
                    // ClientId is a nullable type with no value, this gives an empty string, not
                    // DBNull.
                    cmd.Parameters.Add("@par_client_id", MySqlDbType.Int32).Value = reportFilter.ClientId + "";

                    cmd.Parameters.Add("@par_event_id", MySqlDbType.Int32).Value = reportFilter.EventId;
                    cmd.Parameters.Add("@par_location_id", MySqlDbType.Int32).Value = reportFilter.LocationId;
                    cmd.Parameters.Add("@par_user_id", MySqlDbType.Int32).Value = reportFilter.UserId;
                    // Paging values go out as String parameters even when StartIndex and
                    // MaxRecords are numeric. The provider formats them as text, and the procedure
                    // receives them in that form.
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;

                    // The reader is closed and disposed by hand, not in a using block. If a Get
                    // call throws partway through, it is released only when the connection's using
                    // block disposes the connection.
                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    while (dr_reader.Read())
                    {
                        FileActivity friviModel = new FileActivity();
                        // GetString, GetInt32 and GetDateTime throw on a NULL column value. Every
                        // column read here must be non-null in every row the procedure returns, or
                        // the whole page fails.
                        friviModel.IncDateTime = dr_reader.GetDateTime("incident_date");
                        friviModel.LocationId = dr_reader.GetInt32("location_id");
                        friviModel.EventId = dr_reader.GetInt32("event_id");
                        friviModel.EventDetails = dr_reader.GetString("event_details");
                        friviModel.FileName = dr_reader.GetString("file_name");
                        friviModel.Username = dr_reader.GetString("username");
                        friviModel.Client = new Client
                        {
                            ClientId = dr_reader.GetInt32("client_id"),
                            ComputerName = dr_reader.GetString("computer_name"),
                            DomainName = dr_reader.GetString("domain_name")
                        };
                        friviList.Add(friviModel);
                    }
                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return friviList;
        }

        #region FAMM_reports
        /// <summary>
        /// Returns the total number of file-activity records matching the filter, for the report
        /// pager. It returns 0 when the procedure yields no row.
        /// </summary>
        public static int GetFamReportsCount(ReportsFilter reportFilter)
        {
            int recordsCount = 0;
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "fam_rpt_get_count_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    // This count filters by computer name and user name, while the detail-row
                    // methods filter by client id and user id. A count and a page built from the
                    // same ReportsFilter can therefore disagree if those fields are not filled
                    // consistently.
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    // A null name becomes an empty string, so the procedure receives "" for no
                    // name filter, never NULL.
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_event_id", MySqlDbType.Int32).Value = reportFilter.EventId;
                    cmd.Parameters.Add("@par_location_id", MySqlDbType.Int32).Value = reportFilter.LocationId;
                    // Paging values are also sent to a count procedure. The procedure decides
                    // whether it uses them, and the parameter list must match its declared
                    // parameters.
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;

                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    // Only the first row is read, and any further rows or result sets are ignored.
                    // A missing record_count column throws; a NULL in it also throws.
                    if (dr_reader.Read())
                    {
                        recordsCount = dr_reader.GetInt32("record_count");
                    }

                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return recordsCount;
        }

        #region charts and table
        /// <summary>
        /// Returns the total number of rows behind the file-activity chart. It sends the date,
        /// group, name, event and location filters; the paging values in ReportsFilter have no
        /// effect on it.
        /// </summary>
        public static int GetFamChartDetailsCount(ReportsFilter reportFilter)
        {
            int recordsCount = 0;
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "fam_rpt_get_chart_details_count_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_event_id", MySqlDbType.Int32).Value = reportFilter.EventId;
                    cmd.Parameters.Add("@par_location_id", MySqlDbType.Int32).Value = reportFilter.LocationId;
                    cmd.CommandTimeout = CommandTimeout;

                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    if (dr_reader.Read())
                    {
                        recordsCount = dr_reader.GetInt32("total_records");
                    }

                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return recordsCount;
        }

        /// <summary>
        /// Reads one page of per-extension chart rows. Each row carries three counts, and
        /// RecordCount1 through RecordCount3 keep the procedure's column order.
        /// </summary>
        public static List<ChartSummary> GetFamChartDetails(ReportsFilter reportFilter)
        {
            List<ChartSummary> famList = new List<ChartSummary>();
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "fam_rpt_get_chart_details_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // Parameter types are MySqlDbType.Date, so the time portion of the start and
                    // end DateTime values may be dropped when they are sent. Any day-boundary
                    // logic must sit in GetStartDateTime, GetEndDateTime or the procedure.
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_event_id", MySqlDbType.Int32).Value = reportFilter.EventId;
                    cmd.Parameters.Add("@par_location_id", MySqlDbType.Int32).Value = reportFilter.LocationId;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;

                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    while (dr_reader.Read())
                    {
                        ChartSummary friviModel = new ChartSummary();
                        friviModel.FamFileExtention = dr_reader.GetString("file_extension");
                        friviModel.RecordCount1 = dr_reader.GetInt32("files_count1");
                        friviModel.RecordCount2 = dr_reader.GetInt32("files_count2");
                        friviModel.RecordCount3 = dr_reader.GetInt32("files_count3");
                        famList.Add(friviModel);
                    }
                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return famList;
        }
        #endregion

        #region fam_report_summary
        /// <summary>
        /// Returns the total for the file-activity summary table. It uses the same id-based filters
        /// as GetFamSummaryDetails, so its count matches the pages that method returns.
        /// </summary>
        public static int GetFamSummaryDetailsCount(ReportsFilter reportFilter)
        {
            int recordsCount = 0;
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "fam_rpt_get_summ_details_count_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;

                    // The same string conversion of ClientId is used here as in the detail query,
                    // so the count and the rows see the same value.
                    cmd.Parameters.Add("@par_client_id", MySqlDbType.Int32).Value = reportFilter.ClientId + "";

                    cmd.Parameters.Add("@par_event_id", MySqlDbType.Int32).Value = reportFilter.EventId;
                    cmd.Parameters.Add("@par_location_id", MySqlDbType.Int32).Value = reportFilter.LocationId;
                    cmd.Parameters.Add("@par_user_id", MySqlDbType.Int32).Value = reportFilter.UserId;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;

                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    if (dr_reader.Read())
                    {
                        recordsCount = dr_reader.GetInt32("record_count");
                    }

                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return recordsCount;
        }

        /// <summary>
        /// Reads one page of file-activity summary rows. The mapping must stay in step with
        /// GetFamReportsChartSummDetailsTable, because both read the same columns from the same
        /// procedure.
        /// </summary>
        public static List<FileActivity> GetFamSummaryDetails(ReportsFilter reportFilter)
        {
            List<FileActivity> friviList = new List<FileActivity>();
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "fam_rpt_get_summ_details_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;

                    cmd.Parameters.Add("@par_client_id", MySqlDbType.Int32).Value = reportFilter.ClientId + "";

                    cmd.Parameters.Add("@par_event_id", MySqlDbType.Int32).Value = reportFilter.EventId;
                    cmd.Parameters.Add("@par_location_id", MySqlDbType.Int32).Value = reportFilter.LocationId;
                    cmd.Parameters.Add("@par_user_id", MySqlDbType.Int32).Value = reportFilter.UserId;
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;

                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    while (dr_reader.Read())
                    {
                        FileActivity friviModel = new FileActivity();
                        friviModel.IncDateTime = dr_reader.GetDateTime("incident_date");
                        friviModel.LocationId = dr_reader.GetInt32("location_id");
                        friviModel.EventId = dr_reader.GetInt32("event_id");
                        friviModel.EventDetails = dr_reader.GetString("event_details");
                        friviModel.FileName = dr_reader.GetString("file_name");
                        friviModel.Username = dr_reader.GetString("username");
                        friviModel.Client = new Client
                        {
                            ClientId = dr_reader.GetInt32("client_id"),
                            ComputerName = dr_reader.GetString("computer_name"),
                            DomainName = dr_reader.GetString("domain_name")
                        };
                        friviList.Add(friviModel);
                    }
                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return friviList;
        }
        #endregion
        
        #endregion

        #region AntiMalware_reports
        /// <summary>
        /// Returns one point per date for the anti-malware chart, keyed by the date as display
        /// text. For example, an inc_date of 2015-03-07 becomes "07 Mar 2015".
        /// </summary>
        public static List<KeyValuePair<string, int>> GetAntiMalwareReportsChart(ReportsFilter reportFilter)
        {
            List<KeyValuePair<string, int>> friviList = new List<KeyValuePair<string, int>>();
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "antimalware_rpt_get_chart_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.CommandTimeout = CommandTimeout;

                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    while (dr_reader.Read())
                    {
                        // The key uses the thread's current culture for the month name. A
                        // different UI culture changes the labels, for example "Mar" becomes the
                        // local abbreviation. Rows keep the procedure's order, and a duplicate
                        // date gives a duplicate key because the result is a list, not a
                        // dictionary.
                        KeyValuePair<string, int> friviModel = new KeyValuePair<string, int>(
                            dr_reader.GetDateTime("inc_date").ToString("dd MMM yyyy"),
                            dr_reader.GetInt32("incident_count"));
                        friviList.Add(friviModel);
                    }
                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return friviList;
        }

        /// <summary>
        /// Reads one page of anti-malware incidents, filtered by date, group and computer name
        /// only.
        /// </summary>
        public static List<AntiMalware> GetAntiMalwareReportsTable(ReportsFilter reportFilter)
        {
            List<AntiMalware> friviList = new List<AntiMalware>();
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "antimalware_rpt_get_table_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;

                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    while (dr_reader.Read())
                    {
                        AntiMalware friviModel = new AntiMalware();
                        friviModel.IncDateTime = dr_reader.GetDateTime("incident_date");
                        friviModel.MalwareName = dr_reader.GetString("malware_name");
                        friviModel.MalwareType = dr_reader.GetString("malware_type");
                        friviModel.ActionTaken = dr_reader.GetString("action_taken");
                        friviModel.Client = new Client
                        {
                            ClientId = dr_reader.GetInt32("client_id"),
                            ComputerName = dr_reader.GetString("computer_name"),
                            DomainName = dr_reader.GetString("domain_name")
                        };
                        friviList.Add(friviModel);
                    }
                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return friviList;
        }

        /// <summary>
        /// Counts anti-malware incidents for the same date, group and name filter as the table,
        /// without paging. This keeps the pager total independent of the current page.
        /// </summary>
        public static int GetAntiMalwareReportsCount(ReportsFilter reportFilter)
        {
            int recordsCount = 0;
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "antimalware_rpt_get_count_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.CommandTimeout = CommandTimeout;

                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    if (dr_reader.Read())
                    {
                        recordsCount = dr_reader.GetInt32("record_count");
                    }

                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return recordsCount;
        }
        #endregion

        #region Firewall_reports
        /// <summary>
        /// Reads one page of firewall events. Unlike the other tables, the username is stored on
        /// the Client object, not on the row model.
        /// </summary>
        public static List<Firewall> GetFirewallReportsTable(ReportsFilter reportFilter)
        {
            List<Firewall> friviList = new List<Firewall>();
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "firewall_rpt_get_table_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.Parameters.Add("@par_start_index", MySqlDbType.String).Value = reportFilter.StartIndex;
                    cmd.Parameters.Add("@par_max_records", MySqlDbType.String).Value = reportFilter.MaxRecords;
                    cmd.CommandTimeout = CommandTimeout;

                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    while (dr_reader.Read())
                    {
                        Firewall friviModel = new Firewall();
                        friviModel.IncDateTime = dr_reader.GetDateTime("incident_date");
                        friviModel.LocalIp = dr_reader.GetString("local_ip");
                        friviModel.RemoteIp = dr_reader.GetString("remote_ip");
                        friviModel.Protocol = dr_reader.GetString("protocol");
                        friviModel.Direction = dr_reader.GetString("direction");
                        friviModel.FirewallLevel = dr_reader.GetString("firewall_level");
                        friviModel.ProtocolType = dr_reader.GetString("protocol_type");
                        // Ports are read as Int32. A column type that does not convert to Int32
                        // makes the read throw.
                        friviModel.LocalPort = dr_reader.GetInt32("local_port");
                        friviModel.RemotePort = dr_reader.GetInt32("remote_port");
                        friviModel.ExceptionName = dr_reader.GetString("exception_name");
                        friviModel.Client = new Client
                        {
                            ClientId = dr_reader.GetInt32("client_id"),
                            ComputerName = dr_reader.GetString("computer_name"),
                            DomainName = dr_reader.GetString("domain_name"),
                            Username = dr_reader.GetString("username")
                        };
                        friviList.Add(friviModel);
                    }
                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return friviList;
        }

        /// <summary>
        /// Counts firewall events with the same date, group, computer-name and user-name filters as
        /// GetFirewallReportsTable, so the pager total matches the table.
        /// </summary>
        public static int GetFirewallReportsCount(ReportsFilter reportFilter)
        {
            int recordsCount = 0;
            using (MySqlConnection connection = GetConnection())
            {
                string procName = "firewall_rpt_get_count_pr";
                connection.Open();
                using (MySqlCommand cmd = new MySqlCommand(procName, connection))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_start_date", MySqlDbType.Date).Value = reportFilter.GetStartDateTime();
                    cmd.Parameters.Add("@par_end_date", MySqlDbType.Date).Value = reportFilter.GetEndDateTime();
                    cmd.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = reportFilter.GroupId;
                    cmd.Parameters.Add("@par_client_name", MySqlDbType.String).Value = reportFilter.ComputerName ?? "";
                    cmd.Parameters.Add("@par_username", MySqlDbType.String).Value = reportFilter.UserName ?? "";
                    cmd.CommandTimeout = CommandTimeout;

                    MySqlDataReader dr_reader = cmd.ExecuteReader();
                    if (dr_reader.Read())
                    {
                        recordsCount = dr_reader.GetInt32("record_count");
                    }

                    dr_reader.Close();
                    dr_reader.Dispose();
                }
            }
            return recordsCount;
        }
        #endregion
    }
}
