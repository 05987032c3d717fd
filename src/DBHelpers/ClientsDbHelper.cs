/*
 * Reads and writes patch-management data in MySQL for the client views: group and category lists,
 * paged patch lists with their counts, the endpoints affected by a patch, EULA text and
 * acceptance, exclusion-list membership, and the exclusion and auto-restart settings. Each method
 * opens its own connections through GetConnection and runs one statement or stored procedure, or
 * several in sequence for the settings methods. Reads map rows into Patch, Client, Group and
 * related model objects, turning NULL into 0, false or an empty string for most columns. Apart
 * from the connection string and CommandTimeout the methods share no state, so they can be called
 * in any order, and the write methods return the affected-row count of the last statement they
 * ran. Many queries filter on bits of client_master.client_status: several leave out clients with
 * bit 8 set, the exclusion-list methods set, query and clear bit 512, and bit 1024 makes the
 * install-selection queries skip a client.
 */
#region

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using epswebapp.Models;
using epswebapp.Util;
using epswebapp.ViewModels.Clients;
using MySql.Data.MySqlClient;

#endregion

namespace epswebapp.DBHelpers
{
    /// <summary>
    /// All members are static and no per-call state is kept in fields, so methods are called
    /// without an instance from any request. The only shared values are CommandTimeout and the
    /// configured connection string.
    /// </summary>
    public class ClientsDbHelper
    {
        /// <summary>
        /// Seconds applied to every command built in this class; 1800 s is 30 minutes, so a slow
        /// stored procedure or bulk UPDATE may run that long before the connector raises a timeout
        /// exception. Changing this value changes the limit for every method at once.
        /// </summary>
        private static int CommandTimeout = 1800;

        /// <summary>
        /// Builds a new, unopened connection from the EpsDbConnection entry in the application
        /// configuration; each caller opens it and wraps it in using so it is closed when that
        /// block ends. If the entry is missing, ConnectionStrings returns null and the ToString
        /// call throws NullReferenceException before any query runs.
        /// </summary>
        private static MySqlConnection GetConnection()
        {
            return
                new MySqlConnection(ConfigurationManager.ConnectionStrings["EpsDbConnection"]
                    .ToString());
        }

        /// <summary>
        /// Lists the groups that pr_get_group_list_byparentid returns for the given parent id, one
        /// GroupInfo per row in the order the procedure returns them. A parent with no rows gives
        /// an empty list, never null.
        /// </summary>
        public static List<GroupInfo> GetGroupInfo(int groupId)
        {
            List<GroupInfo> groupInfoList = new List<GroupInfo>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                // Called by name with CommandType.StoredProcedure, so the connector passes the
                // @par_ parameter to the procedure argument of the same name.
                string strMysqlStatement = "pr_get_group_list_byparentid";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.StoredProcedure;
                    mySqlCommand.Parameters.Add("@par_parent_group_id", MySqlDbType.Int32).Value = groupId;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        GroupInfo groupInfo = new GroupInfo();

                        // Each nullable column is first checked by ordinal and mapped to 0 (or an
                        // empty string) when NULL, because the typed getters throw on a database
                        // NULL; the same pattern repeats through the rest of the file.
                        groupInfo.GroupId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("group_id")) ? 0 : mySqlDataReader.GetInt32("group_id");
                        // group_name and sync_status are read without that check, so a NULL in
                        // either column makes GetString or GetInt32 throw and the whole call fails
                        // instead of returning a partial list.
                        groupInfo.GroupName = mySqlDataReader.GetString("group_name");
                        groupInfo.SubGroups = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("sub_groups")) ? 0 : mySqlDataReader.GetInt32("sub_groups");
                        groupInfo.ParentGroupId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("parent_group_id")) ? 0 : mySqlDataReader.GetInt32("parent_group_id");
                        groupInfo.PolicyId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("policy_id")) ? 0 : mySqlDataReader.GetInt32("policy_id");
                        groupInfo.PolicyName = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("policy_Name")) ? "" : mySqlDataReader.GetString("policy_Name");
                        groupInfo.SyncStatus = mySqlDataReader.GetInt32("sync_status");

                        groupInfoList.Add(groupInfo);
                    }
                    // The reader is closed before the using blocks dispose the command and
                    // connection; if a read throws, these lines are skipped but the using blocks
                    // still close the connection.
                    mySqlDataReader.Close();

                    mySqlDataReader.Dispose();
                }


            }

            return groupInfoList;

        }


        /// <summary>
        /// Returns every row of pm_patch_categories_master as name/id pairs. A list is used rather
        /// than a dictionary, so duplicate names are kept side by side; NULL names become empty
        /// strings and NULL ids become 0.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetCategoryList()
        {
            List<KeyValuePair<string, int>> categoryList = new List<KeyValuePair<string, int>>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();
                strMysqlStatement.AppendLine("SELECT category_id, category_name");
                strMysqlStatement.AppendLine("FROM pm_patch_categories_master;");
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        // Key is category_name and Value is category_id, the reverse of the column
                        // order in the SELECT.
                        categoryList.Add(new KeyValuePair<string, int>( mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("category_name")) ? "" : mySqlDataReader.GetString("category_name"),
                            mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("category_id")) ? 0 : mySqlDataReader.GetInt32("category_id")));
                    }
                    mySqlDataReader.Close();

                    mySqlDataReader.Dispose();
                }


            }



            return categoryList;
        }

        /// <summary>
        /// Counts the patches matching a filter through pm_get_patchlist_count_for_install_pr,
        /// taking record_count from the first row; when no row comes back the result stays 0. It
        /// sends the same filter values as GetPatchInstallTable minus ordering and paging, so both
        /// calls receive the same filter inputs.
        /// </summary>
        public static int GetPatchInstallCount(PatchFilter patchFilter)
        {
            int patchInstallCount = 0;

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string strMysqlStatement = "pm_get_patchlist_count_for_install_pr";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.StoredProcedure;
                    mySqlCommand.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = patchFilter.SeverityId;
                    mySqlCommand.Parameters.Add("@par_restart_required", MySqlDbType.Int32).Value = patchFilter.RestartRequiredId;
                    mySqlCommand.Parameters.Add("@par_category_id", MySqlDbType.Int32).Value = patchFilter.PatchCategoryId;
                    mySqlCommand.Parameters.Add("@par_eula_accepted", MySqlDbType.Int32).Value = patchFilter.EulaStatusId;
                    mySqlCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = patchFilter.GroupId;
                    // Null text filters are sent as empty strings, never as database NULL.
                    mySqlCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = patchFilter.ComputerName ?? "";
                    mySqlCommand.Parameters.Add("@par_application_name", MySqlDbType.String).Value = patchFilter.Application ?? "";
                    mySqlCommand.Parameters.Add("@par_search_str", MySqlDbType.String).Value = patchFilter.SearchPatchByKbIdBulletinId ?? "";
                    mySqlCommand.Parameters.Add("@par_show_subgroup_patches", MySqlDbType.Bit).Value = patchFilter.ShowSubGroupPatches;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    // record_count is read without a NULL check, so a NULL count throws instead of
                    // reading as 0.
                    if (mySqlDataReader.Read())
                    {
                        patchInstallCount = mySqlDataReader.GetInt32("record_count");
                    }
                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }
            }
            return patchInstallCount;
        }


        /// <summary>
        /// Returns one page of patches for the install view from pm_get_patchlist_for_install_pr,
        /// one Patch per row. Besides the filter fields used by GetPatchInstallCount it forwards
        /// OrderBy, Order, StartIndex and MaxRecords; a null OrderBy or Order is sent as an empty
        /// string.
        /// </summary>
        public static List<Patch> GetPatchInstallTable(PatchFilter patchFilter)
        {
            List<Patch> patchInstallList = new List<Patch>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string strMysqlStatement = "pm_get_patchlist_for_install_pr";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.StoredProcedure;
                    mySqlCommand.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = patchFilter.SeverityId;
                    mySqlCommand.Parameters.Add("@par_restart_required", MySqlDbType.Int32).Value = patchFilter.RestartRequiredId;
                    mySqlCommand.Parameters.Add("@par_category_id", MySqlDbType.Int32).Value = patchFilter.PatchCategoryId;
                    mySqlCommand.Parameters.Add("@par_eula_accepted", MySqlDbType.Int32).Value = patchFilter.EulaStatusId;
                    mySqlCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = patchFilter.GroupId;
                    mySqlCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = patchFilter.ComputerName ?? "";
                    mySqlCommand.Parameters.Add("@par_application_name", MySqlDbType.String).Value = patchFilter.Application ?? "";
                    mySqlCommand.Parameters.Add("@par_search_str", MySqlDbType.String).Value = patchFilter.SearchPatchByKbIdBulletinId ?? "";
                    mySqlCommand.Parameters.Add("@par_order_by", MySqlDbType.String).Value = patchFilter.OrderBy ?? "";
                    mySqlCommand.Parameters.Add("@par_order", MySqlDbType.String).Value = patchFilter.Order ?? "";
                    mySqlCommand.Parameters.Add("@par_show_subgroup_patches", MySqlDbType.Bit).Value = patchFilter.ShowSubGroupPatches;
                    mySqlCommand.Parameters.Add("@par_start_index", MySqlDbType.String).Value = patchFilter.StartIndex;
                    mySqlCommand.Parameters.Add("@par_max_records", MySqlDbType.String).Value = patchFilter.MaxRecords;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        // Six fields are set in the initializer first, because the EulaStatusId
                        // choice below depends on EulaAcceptRequired already being read.
                        Patch patch = new Patch()
                        {
                            PatchId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("patch_id")) ? 0 : mySqlDataReader.GetInt32("patch_id"),
                            PatchTitle = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("patch_title")) ? "" : mySqlDataReader.GetString("patch_title"),
                            PatchCategory = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("category")) ? "" : mySqlDataReader.GetString("category"),
                            SeverityId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("severity_id")) ? 0 : mySqlDataReader.GetInt32("severity_id"),
                            Application = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("application_name")) ? "" : mySqlDataReader.GetString("application_name"),
                            EulaAcceptRequired = (!mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("eula_accept_required")) && mySqlDataReader.GetBoolean("eula_accept_required")),
                        };
                        // When the patch needs no EULA acceptance, EulaStatusId is forced to 1
                        // whatever eula_accepted holds; only patches that need acceptance report
                        // the stored value, with NULL read as 0. For example a row with
                        // eula_accept_required = 0 and eula_accepted = 0 still yields EulaStatusId
                        // 1.
                        if (patch.EulaAcceptRequired)
                        {
                            patch.EulaStatusId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("eula_accepted")) ? 0 : mySqlDataReader.GetInt32("eula_accepted");
                        }
                        else
                        {
                            patch.EulaStatusId = 1;
                        }

                        patch.RestartRequiredId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("restart_required")) ? 0 : mySqlDataReader.GetInt32("restart_required");
                        // max_download_size is read as a 64-bit value, so sizes above
                        // Int32.MaxValue (2,147,483,647) are carried without overflow.
                        patch.MaxDownloadSize = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("max_download_size")) ? 0 : mySqlDataReader.GetInt64("max_download_size");
                        patch.NoOfEndpointsAffected = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("client_count")) ? 0 : mySqlDataReader.GetInt32("client_count");
                        // download_status becomes a bool: NULL or 0 give false, a nonzero value
                        // gives true.
                        patch.PatchDownloadStatusId = (!mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("download_status")) && mySqlDataReader.GetBoolean("download_status"));
                        patchInstallList.Add(patch);
                    }
                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }
            }
            return patchInstallList;
        }

        /// <summary>
        /// Lists the clients whose client_status has bit 512 set and bit 8 clear, together with
        /// their group's name and the name of that group's policy.
        /// </summary>
        public static List<Client> GetPatchInstallExclusionListTable()
        {
            List<Client> clientList = new List<Client>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();
                // policyname is cast to CHAR so the column arrives as text and GetString can read
                // it.
                strMysqlStatement.AppendLine("SELECT a.client_id, a.computer_name, a.domain_name, a.GroupId AS group_id, b.GroupName AS group_name, CAST(c.policyname AS CHAR) AS policy_name, a.str_ip_address");
                // The comma joins act as inner joins: a client whose group has no row in groups,
                // or whose group's policy has no row in policy, is left out of the result.
                strMysqlStatement.AppendLine("FROM client_master AS a,  groups AS b, policy AS c");
                strMysqlStatement.AppendLine("WHERE a.GroupId = b.GroupId");
                strMysqlStatement.AppendLine("AND c.policyid = b.policyid");
                strMysqlStatement.AppendLine("AND (a.client_status & 512 = 512)");
                strMysqlStatement.AppendLine("AND (a.client_status & 8 <> 8)");
                // Grouping by client_id keeps one row per client even if the joins would produce
                // several; the other selected columns then come from one of that client's rows.
                strMysqlStatement.AppendLine("GROUP BY a.client_id;");
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        Client client =
                            new Client()
                            {
                                ClientId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("client_id")) ? 0 : mySqlDataReader.GetInt32("client_id"),
                                ComputerName = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("computer_name")) ? "" : mySqlDataReader.GetString("computer_name"),
                                DomainName = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("domain_name")) ? "" : mySqlDataReader.GetString("domain_name"),
                                Group = new Group()
                                {
                                    GroupId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("group_id")) ? 0 : mySqlDataReader.GetInt32("group_id"),
                                    Name = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("group_name")) ? "" : mySqlDataReader.GetString("group_name"),
                                    PolicyName = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("policy_name")) ? "" : mySqlDataReader.GetString("policy_name"),
                                },
                                IPAddress = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("str_ip_address")) ? "" : mySqlDataReader.GetString("str_ip_address"),
                            };
                        clientList.Add(client);
                    }

                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }


            }

            return clientList;
        }


        /// <summary>
        /// Reads the two exclusion flags from pm_exclusion_settings as a pair: Key is
        /// exclude_below_endpoints and Value is exclude_endpoints_server_os. With no row both stay
        /// false (the default pair), with several rows the loop keeps the last one read, and a NULL
        /// flag reads as false.
        /// </summary>
        public static KeyValuePair<bool, bool> GetPatchInstallExclusionSettings()
        {
            KeyValuePair<bool, bool> patchInstallExclusionSettings = new KeyValuePair<bool, bool>();
            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string strMysqlStatement = "SELECT exclude_below_endpoints,exclude_endpoints_server_os FROM pm_exclusion_settings;";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        patchInstallExclusionSettings = new KeyValuePair<bool, bool>(!mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("exclude_below_endpoints")) && mySqlDataReader.GetBoolean("exclude_below_endpoints"),
                            !mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("exclude_endpoints_server_os")) && mySqlDataReader.GetBoolean("exclude_endpoints_server_os"));
                    }


                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }

            }
            return patchInstallExclusionSettings;
        }


        /// <summary>
        /// Suggests up to 50 distinct application names, sorted by name, that appear in scan rows
        /// of clients without bit 8 and contain the given text anywhere. Null becomes an empty
        /// string, giving the pattern '%%', which matches every non-null name; for example 'abc'
        /// matches both 'abc' and 'xabcx'.
        /// </summary>
        public static List<string> GetPatchApplications(string strApplicationName)
        {
            List<string> patchApplicationsList = new List<string>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();
                strMysqlStatement.AppendLine("SELECT DISTINCT application_name FROM pm_application_master AS a , pm_patch_scan_fact  AS b, client_master AS c");
                strMysqlStatement.AppendLine("WHERE a.application_id = b.application_id");
                strMysqlStatement.AppendLine("AND b.client_id = c.client_id");
                strMysqlStatement.AppendLine("AND (c.client_status & 8) <> 8");
                // The term is bound as a parameter and wrapped in % on the server with CONCAT; it
                // is passed unchanged, so a % or _ inside it still acts as a LIKE wildcard.
                strMysqlStatement.AppendLine("AND a.application_name LIKE CONCAT('%', @application_name, '%')");
                // LIMIT 0,50 means offset 0 and at most 50 rows, taken after the ORDER BY.
                strMysqlStatement.AppendLine("ORDER BY a.application_name LIMIT 0,50;");
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.Parameters.Add("@application_name", MySqlDbType.String).Value = strApplicationName ?? "";
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        patchApplicationsList.Add(mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("application_name")) ? "" : mySqlDataReader.GetString("application_name"));
                    }
                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }

            }
            return patchApplicationsList;
        }


        /// <summary>
        /// Suggests up to 20 KB article numbers and bulletin ids containing the search text, taken
        /// from scan rows whose client lacks bit 8 and whose installation_status is not 8. Both
        /// kinds come back in one column named str_Search.
        /// </summary>
        public static List<string> GetKbIdBulletinIds(string strSearch)
        {
            List<string> kbIdBulletinIdsList = new List<string>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();
                strMysqlStatement.AppendLine("SELECT kb_article_no AS str_Search");
                strMysqlStatement.AppendLine("FROM pm_patch_scan_fact  AS a, client_master AS b");
                // The same @search parameter feeds both halves, so one bound value drives the
                // whole query.
                strMysqlStatement.AppendLine("WHERE a.client_id = b.client_id AND (b.client_status & 8) <> 8 AND installation_status<>8 AND kb_article_no LIKE CONCAT('%', @search, '%')");
                // UNION without ALL drops duplicates, so a value found on many clients, or as both
                // a KB number and a bulletin id, is returned once.
                strMysqlStatement.AppendLine("UNION");
                strMysqlStatement.AppendLine("SELECT bulletin_id AS str_Search");
                strMysqlStatement.AppendLine("FROM pm_patch_scan_fact  AS a, client_master AS b");
                strMysqlStatement.AppendLine("WHERE a.client_id = b.client_id AND (b.client_status & 8) <> 8 AND installation_status<>8 AND bulletin_id LIKE CONCAT('%', @search, '%')");
                // In MySQL an ORDER BY and LIMIT after the last SELECT of a UNION apply to the
                // combined result, so the 20 rows are the first 20 of the merged, sorted list.
                strMysqlStatement.AppendLine("ORDER BY str_Search");
                strMysqlStatement.AppendLine("limit 0,20;");
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.Parameters.Add("@search", MySqlDbType.String).Value = strSearch ?? "";
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        kbIdBulletinIdsList.Add(mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("str_Search")) ? "" : mySqlDataReader.GetString("str_Search"));
                    }
                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }

            }

            return kbIdBulletinIdsList;
        }

        /// <summary>
        /// Loads the descriptive fields of one patch from pm_patch_master into a new Patch. With no
        /// matching row it returns a Patch holding only default values and raises nothing, so
        /// callers cannot tell a missing patch from one whose columns are all NULL; PatchId itself
        /// is not filled in.
        /// </summary>
        public static Patch GetPatchDetails(int patchId)
        {
            Patch patch = new Patch();
            using (MySqlConnection mySqlConnection = GetConnection())
            {

                StringBuilder strMysqlStatement = new StringBuilder();
                strMysqlStatement.AppendLine("SELECT a.kb_article_no,a.application_name,a.application_family,a.bulletin_id,a.loc_lang, a.category,a.severity_id,a.vulnerabilities_targeted,");
                strMysqlStatement.AppendLine("a.vendor,a.max_download_size, a.eula_accepted, a.eula_accept_required, a.superseded,a.superseding,a.ref_links,a.patch_title,a.patch_desc");
                strMysqlStatement.AppendLine("FROM pm_patch_master AS a");
                // patchId is an int, so only its decimal digits enter the statement; 42 gives
                // 'WHERE a.patch_id = 42;'.
                strMysqlStatement.AppendLine("WHERE a.patch_id = " + patchId + ";");
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        patch.KBArticleNumber = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("kb_article_no")) ? "" : mySqlDataReader.GetString("kb_article_no");
                        patch.Application = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("application_name")) ? "" : mySqlDataReader.GetString("application_name");
                        patch.ApplicationFamily = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("application_family")) ? "" : mySqlDataReader.GetString("application_family");
                        patch.BulletinId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("bulletin_id")) ? "" : mySqlDataReader.GetString("bulletin_id");
                        patch.LocalizationLanguage = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("loc_lang")) ? "" : mySqlDataReader.GetString("loc_lang");
                        patch.Category = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("category")) ? "" : mySqlDataReader.GetString("category");
                        patch.SeverityId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("severity_id")) ? 0 : mySqlDataReader.GetInt32("severity_id");
                        patch.VulnerabilitiesTargeted = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("vulnerabilities_targeted")) ? "" : mySqlDataReader.GetString("vulnerabilities_targeted");
                        patch.Vendor = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("vendor")) ? "" : mySqlDataReader.GetString("vendor");
                        patch.MaxDownloadSize = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("max_download_size")) ? 0 : mySqlDataReader.GetInt64("max_download_size");
                        // eula_accepted is copied as stored here, unlike GetPatchInstallTable,
                        // which substitutes 1 for patches that need no acceptance.
                        patch.EulaStatusId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("eula_accepted")) ? 0 : mySqlDataReader.GetInt32("eula_accepted");
                        patch.Superseded = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("superseded")) ? "" : mySqlDataReader.GetString("superseded");
                        patch.Superseding = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("superseding")) ? "" : mySqlDataReader.GetString("superseding");
                        patch.ReferenceLinks = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("ref_links")) ? "" : mySqlDataReader.GetString("ref_links");
                        patch.PatchTitle = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("patch_title")) ? "" : mySqlDataReader.GetString("patch_title");
                        patch.Description = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("patch_desc")) ? "" : mySqlDataReader.GetString("patch_desc");
                        patch.EulaAcceptRequired = (!mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("eula_accept_required")) && mySqlDataReader.GetBoolean("eula_accept_required"));

                    }
                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }

            }

            return patch;
        }


        /// <summary>
        /// Fetches the stored EULA text, download flag, URL and acceptance state of one patch; only
        /// the first row is read, and with no row the Patch keeps its defaults.
        /// </summary>
        public static Patch GetPatchEulaAgreement(int patchId)
        {
            Patch patch = new Patch();
            using (MySqlConnection mySqlConnection = GetConnection())
            {

                // patchId is concatenated as an int, so only its digits enter the statement.
                string strMysqlStatement = "SELECT eula_agreement, eula_downloaded, eula_url, eula_accepted FROM pm_patch_master WHERE patch_id = " + patchId + ";";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    if (mySqlDataReader.Read())
                    {
                        patch.EulaAgreement = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("eula_agreement")) ? "" : mySqlDataReader.GetString("eula_agreement");
                        // eula_downloaded has no NULL check, so a NULL there throws instead of
                        // reading as false.
                        patch.EulaDownloaded = mySqlDataReader.GetBoolean("eula_downloaded");
                        patch.EulaUrl = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("eula_url")) ? "" : mySqlDataReader.GetString("eula_url");
                        patch.EulaStatusId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("eula_accepted")) ? 0 : mySqlDataReader.GetInt32("eula_accepted");

                    }
                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }


            }

            return patch;
        }


        /// <summary>
        /// Finds the connection details of a patch management server for the given patch: the
        /// subquery takes the pmserver_id of one scan row for that patch, and the outer query
        /// returns that server's address, port and SSL flag. With no ORDER BY in the subquery,
        /// which scan row is used is not fixed when several servers hold the patch.
        /// </summary>
        public static PMServerInfo GetPMServerInfo(int patchId)
        {
            PMServerInfo pmServerInfo = new PMServerInfo();
            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();
                strMysqlStatement.AppendLine("select pm_server,port,ssl_enable from pm_server_info");
                // The patch id is concatenated into the subquery as digits; LIMIT 1 there makes
                // the subquery return a single value so the = comparison is valid.
                strMysqlStatement.AppendLine("where pm_server_guid = (select pmserver_id from pm_patch_scan_fact where patch_id = " + patchId + " limit 1)");
                // A server with status 3 or 4 is skipped; there is no fallback to another server
                // holding the patch, so that case returns no row.
                strMysqlStatement.AppendLine("AND status <> 3 AND status <> 4");
                strMysqlStatement.AppendLine("limit 1;");
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    // With no row read, the returned object keeps its initial values; a NULL port
                    // or ssl_enable reads as 0.
                    if (mySqlDataReader.Read())
                    {
                        pmServerInfo.PMServer = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("pm_server")) ? "" : mySqlDataReader.GetString("pm_server");
                        pmServerInfo.Port = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("port")) ? 0 : mySqlDataReader.GetInt32("port");
                        pmServerInfo.SslEnabled = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("ssl_enable")) ? 0 : mySqlDataReader.GetInt32("ssl_enable");
                    }
                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }


            }

            return pmServerInfo;
        }


        /// <summary>
        /// Stores the EULA text of a patch and marks it downloaded in one UPDATE, returning the
        /// affected-row count (0 when the id has no row). The text is bound as a parameter, so
        /// quotes inside it need no escaping; null is stored as an empty string.
        /// </summary>
        public static int SetPatchEulaAgreement(int patchId, string eulaAgreement)
        {
            int updateStatus = 0;
            using (MySqlConnection mySqlConnection = GetConnection())
            {

                string strMysqlStatement = "UPDATE pm_patch_master SET eula_downloaded=TRUE , eula_agreement = @eula_agreement WHERE patch_id=" + patchId + ";";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.Parameters.Add("@eula_agreement", MySqlDbType.String).Value = eulaAgreement ?? "";
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    updateStatus = mySqlCommand.ExecuteNonQuery();

                }

            }
            return updateStatus;
        }


        /// <summary>
        /// Marks the given patches for installation on each scan row whose client is already
        /// selected, setting scan_type and installation_status to 1 and clearing status_error_code.
        /// Rows are skipped when the client has bit 1024 or 8 in client_status or the row's
        /// installation_status is 2, 5, 6 or 8. Returns the affected-row count.
        /// </summary>
        public static int SetInstallPatchIds(List<int> patchIds)
        {
            int updateStatus = 0;
            using (MySqlConnection mySqlConnection = GetConnection())
            {

                StringBuilder strMysqlStatement = new StringBuilder();
                strMysqlStatement.AppendLine("UPDATE pm_patch_scan_fact As a, client_master AS b");
                strMysqlStatement.AppendLine("SET a.is_patch_selected4installation = TRUE, a.scan_type =1, a.installation_status = 1, a.status_error_code = null");
                // The ids are joined with commas into the IN list, so [12, 40] gives 'IN (12,40)'.
                // An empty list gives 'IN ()', which MySQL rejects as a syntax error, so callers
                // must pass at least one id; a null list makes string.Join throw
                // ArgumentNullException.
                strMysqlStatement.AppendLine("WHERE a.client_id = b.client_id AND a.patch_id IN (" + string.Join(",", patchIds) + ")");
                // Only rows already chosen at the client level are touched;
                // SetRemoveAffectedEndpoints is the method here that sets or clears that
                // per-client flag.
                strMysqlStatement.AppendLine("AND a.is_client_selected4installation = TRUE");
                strMysqlStatement.AppendLine("AND (b.client_status & 1024) <> 1024");
                strMysqlStatement.AppendLine("AND (b.client_status & 8) <> 8");
                strMysqlStatement.AppendLine("AND a.installation_status <> 2");
                strMysqlStatement.AppendLine("AND a.installation_status <> 5");
                strMysqlStatement.AppendLine("AND a.installation_status <> 6");
                strMysqlStatement.AppendLine("AND a.installation_status <> 8;");
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    updateStatus = mySqlCommand.ExecuteNonQuery();

                }

            }
            return updateStatus;
        }


        /// <summary>
        /// Updates the per-client selection flag for one patch in two steps: clients in the first
        /// list get is_client_selected4installation = 0, then clients in the second get 1. Rows
        /// whose installation_status is 2, 4, 5, 6 or 8 keep their flag, and either list may be
        /// null to skip its step.
        /// </summary>
        public static int SetRemoveAffectedEndpoints(List<int> allUnSelectedClientIds, List<int> allSelectedClientIds, int patchId)
        {
            int updateStatus = 0;
            // Each step runs on its own connection without a shared transaction, so if the second
            // UPDATE throws, the first has already been applied.
            if (allUnSelectedClientIds != null)
            {

                using (MySqlConnection mySqlConnection = GetConnection())
                {
                    StringBuilder strMysqlStatement = new StringBuilder();
                    strMysqlStatement.AppendLine("UPDATE pm_patch_scan_fact SET is_client_selected4installation = 0");
                    // A non-null but empty list yields 'IN ()' and a syntax error, so an empty
                    // step is skipped by passing null rather than an empty list.
                    strMysqlStatement.AppendLine("WHERE client_id IN (" + string.Join(",", allUnSelectedClientIds) + ")");
                    strMysqlStatement.AppendLine("AND installation_status <> 2");
                    strMysqlStatement.AppendLine("AND installation_status <> 4");
                    strMysqlStatement.AppendLine("AND installation_status <> 5");
                    strMysqlStatement.AppendLine("AND installation_status <> 6");
                    strMysqlStatement.AppendLine("AND installation_status <> 8");
                    strMysqlStatement.AppendLine("AND patch_id = " + patchId + ";");

                    mySqlConnection.Open();
                    using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                    {
                        mySqlCommand.CommandType = CommandType.Text;
                        mySqlCommand.CommandTimeout = CommandTimeout;
                        updateStatus = mySqlCommand.ExecuteNonQuery();

                    }
                }
            }
            // The selected step runs second, so a client id present in both lists ends up
            // selected.
            if (allSelectedClientIds != null)
            {
                using (MySqlConnection mySqlConnection = GetConnection())
                {
                    StringBuilder strMysqlStatement = new StringBuilder();
                    strMysqlStatement.AppendLine("UPDATE pm_patch_scan_fact SET is_client_selected4installation = 1");
                    strMysqlStatement.AppendLine("WHERE client_id IN (" + string.Join(",", allSelectedClientIds) + ")");
                    strMysqlStatement.AppendLine("AND installation_status <> 2");
                    strMysqlStatement.AppendLine("AND installation_status <> 4");
                    strMysqlStatement.AppendLine("AND installation_status <> 5");
                    strMysqlStatement.AppendLine("AND installation_status <> 6");
                    strMysqlStatement.AppendLine("AND installation_status <> 8");
                    strMysqlStatement.AppendLine("AND patch_id = " + patchId + ";");
                    mySqlConnection.Open();
                    using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                    {
                        mySqlCommand.CommandType = CommandType.Text;
                        mySqlCommand.CommandTimeout = CommandTimeout;
                        updateStatus = mySqlCommand.ExecuteNonQuery();

                    }
                }
            }


            // updateStatus holds the count from the last UPDATE that ran: the selected step's
            // count when that list is non-null, otherwise the unselected step's, and 0 when both
            // are null. The two counts are never added together.
            return updateStatus;
        }


        /// <summary>
        /// Returns each client guid that has at least one row ready for installation among the
        /// given patches, paired with a scan_type from its rows. A row is ready when both selection
        /// flags are true, the client lacks bits 1024 and 8, installation_status is not 5, 6 or 8,
        /// and either the patch has download_status = 1 on that row's server or the client has bit
        /// 32 set.
        /// </summary>
        public static List<KeyValuePair<string, int>> GetClientGuidFromPatchIds(List<int> patchIds)
        {
            List<KeyValuePair<string, int>> clientList = new List<KeyValuePair<string, int>>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();
                strMysqlStatement.AppendLine("SELECT b.guid, a.scan_type");
                strMysqlStatement.AppendLine("FROM pm_patch_scan_fact AS a, client_master AS b, pm_patch_download_status_dim AS c");
                // The download status is matched on both patch_id and pmserver_id, so a patch
                // downloaded on one server does not count for rows served by another.
                strMysqlStatement.AppendLine("WHERE a.client_id = b.client_id AND a.patch_id = c.patch_id AND a.pmserver_id = c.pmserver_id");
                strMysqlStatement.AppendLine("AND a.is_patch_selected4installation = true");
                strMysqlStatement.AppendLine("AND a.is_client_selected4installation = true");
                strMysqlStatement.AppendLine("AND (b.client_status & 1024) <> 1024");
                strMysqlStatement.AppendLine("AND (b.client_status & 8) <> 8");
                strMysqlStatement.AppendLine("AND a.installation_status <> 8");
                strMysqlStatement.AppendLine("AND a.installation_status <> 5");
                strMysqlStatement.AppendLine("AND a.installation_status <> 6");
                strMysqlStatement.AppendLine("AND (c.download_status = 1 OR (client_status & 32) = 32)");
                strMysqlStatement.AppendLine("AND a.patch_id IN (" + string.Join(",", patchIds) + ")");
                // GROUP BY guid returns each client once even when several of the patches apply to
                // it, and its scan_type comes from one of that client's rows. The IN list needs at
                // least one id, as in SetInstallPatchIds.
                strMysqlStatement.AppendLine("GROUP BY guid;");
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        clientList.Add(new KeyValuePair<string, int>(mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("guid")) ? "" : mySqlDataReader.GetString("guid"),
                        mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("scan_type")) ? 0 : mySqlDataReader.GetInt32("scan_type")));
                    }

                }

            }

            return clientList;
        }


        /// <summary>
        /// Overload that sets only the acceptance state of one patch, leaving its EULA text and
        /// download flag as they are, and returns the affected-row count.
        /// </summary>
        public static int SetPatchEulaAgreement(int patchId, int eulaStatus)
        {
            int updateStatus = 0;
            using (MySqlConnection mySqlConnection = GetConnection())
            {

                // Both values are ints and enter as digits, so (7, 1) gives 'UPDATE
                // pm_patch_master set eula_accepted = 1 WHERE patch_id = 7;'.
                string strMysqlStatement = "UPDATE pm_patch_master set eula_accepted = " + eulaStatus + " WHERE patch_id = " + patchId + ";";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    updateStatus = mySqlCommand.ExecuteNonQuery();

                }

            }
            return updateStatus;
        }


        /// <summary>
        /// Returns id, title and acceptance state for each listed patch that has a row in
        /// pm_patch_master; ids without a row are simply absent, and an id listed twice still
        /// yields one row because IN matches each table row once.
        /// </summary>
        public static List<Patch> GetPatchEULAListTable(int[] eulaNotAcceptedPatchId)
        {
            List<Patch> patchList = new List<Patch>();
            using (MySqlConnection mySqlConnection = GetConnection())
            {

                // The array is joined into the IN list, so {5, 9} gives 'IN(5,9)'; an empty array
                // gives 'IN()', which does not parse, so at least one id is required.
                string strMysqlStatement = "SELECT patch_id, patch_title,eula_accepted FROM pm_patch_master WHERE patch_id IN(" + string.Join(",", eulaNotAcceptedPatchId) + ");";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        Patch patch = new Patch()
                        {
                            PatchId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("patch_id")) ? 0 : mySqlDataReader.GetInt32("patch_id"),
                            PatchTitle = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("patch_title")) ? "" : mySqlDataReader.GetString("patch_title"),
                            EulaStatusId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("eula_accepted")) ? 0 : mySqlDataReader.GetInt32("eula_accepted")

                        };
                        patchList.Add(patch);
                    }
                    mySqlDataReader.Close();

                    mySqlDataReader.Dispose();
                }


            }
            return patchList;
        }


        /// <summary>
        /// Counts affected endpoints through pm_get_clients_count_for_install_pr, returning the
        /// first row's record_count, or 0 when no row comes back. Unlike the patch count it sends
        /// LicenseAcceptanceRequiredId and no category, EULA, application or search filters.
        /// </summary>
        public static int GetPatchInstallAffectedEndpointsCount(PatchFilter patchFilter)
        {
            int patchInstallAffectedEndpointsCount = 0;

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string strMysqlStatement = "pm_get_clients_count_for_install_pr";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.StoredProcedure;
                    mySqlCommand.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = patchFilter.SeverityId;
                    mySqlCommand.Parameters.Add("@par_restart_required", MySqlDbType.Int32).Value = patchFilter.RestartRequiredId;
                    mySqlCommand.Parameters.Add("@par_lic_accept_required", MySqlDbType.Int32).Value = patchFilter.LicenseAcceptanceRequiredId;
                    mySqlCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = patchFilter.GroupId;
                    mySqlCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = patchFilter.ComputerName ?? "";
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    if (mySqlDataReader.Read())
                    {
                        patchInstallAffectedEndpointsCount = mySqlDataReader.GetInt32("record_count");
                    }
                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();

                }
            }
            return patchInstallAffectedEndpointsCount;
        }


        /// <summary>
        /// Lists the endpoint rows that pm_get_clients_for_patch_install_pr returns for one patch,
        /// each wrapped in a Patch carrying its Client, group name, server name and per-client
        /// install state. The start index is fixed at 0 and TotalCount is sent as the maximum, so
        /// the filter's TotalCount sets how many rows are requested.
        /// </summary>
        public static List<Patch> GetPatchInstallAffectedEndpointsTable(PatchFilter patchFilter)
        {
            List<Patch> patchAffectedEndpointsList = new List<Patch>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string strMysqlStatement = "pm_get_clients_for_patch_install_pr";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.StoredProcedure;
                    mySqlCommand.Parameters.Add("@par_patch_id", MySqlDbType.Int32).Value = patchFilter.PatchId;
                    mySqlCommand.Parameters.Add("@par_group_id", MySqlDbType.Int32).Value = patchFilter.GroupId;
                    // The search text and computer name pass through
                    // MyFormat.replaceSpecialCharactorsForMySql before binding; null and empty
                    // both reach it as an empty string.
                    mySqlCommand.Parameters.Add("@par_search_str", MySqlDbType.String).Value = MyFormat.replaceSpecialCharactorsForMySql(string.IsNullOrEmpty(patchFilter.StrSearch) ? "" : patchFilter.StrSearch);
                    mySqlCommand.Parameters.Add("@par_restart_required", MySqlDbType.Int32).Value = patchFilter.RestartRequiredId;
                    mySqlCommand.Parameters.Add("@par_show_subgroup_patches", MySqlDbType.Bit).Value = patchFilter.ShowSubGroupPatches;
                    mySqlCommand.Parameters.Add("@par_client_name", MySqlDbType.String).Value = MyFormat.replaceSpecialCharactorsForMySql(string.IsNullOrEmpty(patchFilter.ComputerName) ? "" : patchFilter.ComputerName);
                    mySqlCommand.Parameters.Add("@par_start_index", MySqlDbType.Int32).Value = 0;
                    mySqlCommand.Parameters.Add("@par_max_records", MySqlDbType.Int32).Value = patchFilter.TotalCount;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        Patch patch = new Patch();
                        // Only the group name is set on this Group; its id and policy fields stay
                        // at their defaults.
                        Group group = new Group();
                        group.Name = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("group_name")) ? "" : mySqlDataReader.GetString("group_name");
                        patch.Client = new Client()
                        {
                            ClientId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("client_id")) ? 0 : mySqlDataReader.GetInt32("client_id"),
                            ComputerName = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("computer_name")) ? "" : mySqlDataReader.GetString("computer_name"),
                            IPAddress = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("str_ip_address")) ? "" : mySqlDataReader.GetString("str_ip_address"),
                            DomainName = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("domain_name")) ? "" : mySqlDataReader.GetString("domain_name"),
                            Group = group
                        };
                        // This PMServerInfo carries only PMServerName; its other fields stay at
                        // their defaults.
                        patch.PMServerInfo = new PMServerInfo() { PMServerName = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("pm_server_name")) ? "" : mySqlDataReader.GetString("pm_server_name") };
                        patch.PatchDownloadStatusId = (!mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("download_status")) && mySqlDataReader.GetBoolean("download_status"));
                        patch.InstallStatusId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("installation_status")) ? 0 : mySqlDataReader.GetInt32("installation_status");
                        // These two flags read NULL and 0 as false and a nonzero value as true.
                        patch.IsExcludedFromPatchInstall = (!mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("exclude_from_patch_install")) && mySqlDataReader.GetBoolean("exclude_from_patch_install"));
                        patch.IsSelectedForPatchInstall = (!mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("is_client_selected4installation")) && mySqlDataReader.GetBoolean("is_client_selected4installation"));
                        patch.RestartRequiredId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("restart_required")) ? 0 : mySqlDataReader.GetInt32("restart_required");
                        patch.StatusErrorCode = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("status_error_code")) ? 0 : mySqlDataReader.GetInt32("status_error_code");
                        patchAffectedEndpointsList.Add(patch);
                    }
                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }


            }

            return patchAffectedEndpointsList;

        }


        /// <summary>
        /// Suggests distinct computer names and IP addresses of clients without bit 8 that have a
        /// scan row for the patch and contain computerNameIp. Both kinds come back in one column,
        /// so the caller receives a flat list mixing names and addresses.
        /// </summary>
        public static List<string> GetAffectedClients(string computerNameIp, int patchId, int recordsPerPage, string computerName)
        {
            List<string> clientNameList = new List<string>();

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();
                // DISTINCT in each half and the UNION together return each name or address once.
                strMysqlStatement.AppendLine("SELECT distinct b.computer_name AS clientNameIP FROM pm_patch_scan_fact AS a, client_master AS b");
                strMysqlStatement.AppendLine("WHERE a.client_id = b.client_id");
                strMysqlStatement.AppendLine("AND (b.client_status & 8) <> 8");
                strMysqlStatement.AppendLine("AND b.computer_name LIKE CONCAT('%', @computer_name_ip, '%')");

                // A non-empty computerName narrows both halves to that exact name, so the IP half
                // returns only that machine's address. The name comes LIKE-escaped, so it is
                // compared with LIKE.
                if (computerName != "" && computerName != null)
                {
                    strMysqlStatement.AppendLine("AND b.computer_name LIKE @computer_name");
                }

                // patchId is an int and enters as digits; it is appended to each half separately
                // because each SELECT of the UNION has its own WHERE clause.
                strMysqlStatement.AppendLine("AND patch_id = " + patchId);
                // UNION merges the name half and the IP half and drops any value found in both.
                strMysqlStatement.AppendLine("UNION");
                strMysqlStatement.AppendLine("SELECT distinct b.str_ip_address AS clientNameIP");
                strMysqlStatement.AppendLine("FROM pm_patch_scan_fact AS a, client_master AS b");
                strMysqlStatement.AppendLine("WHERE a.client_id = b.client_id");
                strMysqlStatement.AppendLine("AND (b.client_status & 8) <> 8");
                strMysqlStatement.AppendLine("AND b.str_ip_address LIKE CONCAT('%', @computer_name_ip, '%')");

                if (computerName != "" && computerName != null)
                {
                    strMysqlStatement.AppendLine("AND b.computer_name LIKE @computer_name");
                }

                strMysqlStatement.AppendLine("AND patch_id = " + patchId + ";");


                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    // Null arguments are bound as empty strings; an empty computerNameIp gives the
                    // pattern '%%', which matches every non-null value.
                    mySqlCommand.Parameters.Add("@computer_name_ip", MySqlDbType.String).Value = computerNameIp ?? "";
                    mySqlCommand.Parameters.Add("@computer_name", MySqlDbType.String).Value = computerName ?? "";
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        clientNameList.Add(mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("clientNameIP")) ? "" : mySqlDataReader.GetString("clientNameIP"));
                    }

                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }

            }

            return clientNameList;
        }


        /// <summary>
        /// Suggests up to 50 clients without bit 8 whose computer name, and also IP address when
        /// searchInIp is true, contains the text. Each result is a Client whose ComputerName holds
        /// either the matched name or the matched address, with its client id.
        /// </summary>
        public static List<Client> GetClients(string computerNameIp, bool searchInIp)
        {
            List<Client> clientList = new List<Client>();
            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();

                // The branches filter differently: the IP search also leaves out clients with bit
                // 512 set, while the name-only search keeps them.
                if (searchInIp)
                {
                    strMysqlStatement.AppendLine("SELECT computer_name AS computer_name_ip,client_id FROM client_master");
                    strMysqlStatement.AppendLine("WHERE client_status & 512 <> 512");
                    strMysqlStatement.AppendLine("AND client_status & 8 <> 8");
                    strMysqlStatement.AppendLine("AND computer_name LIKE CONCAT('%', @computer_name_ip, '%')");
                    // In MySQL a trailing LIMIT after an unparenthesised UNION applies to the
                    // merged result, so the cap is 50 rows in total, not per half. A client
                    // matching on both name and IP gives two rows, one per value, because the rows
                    // differ.
                    strMysqlStatement.AppendLine("UNION");
                    strMysqlStatement.AppendLine("SELECT str_ip_address AS computer_name_ip,client_id FROM client_master");
                    strMysqlStatement.AppendLine("WHERE client_status & 512 <> 512");
                    strMysqlStatement.AppendLine("AND (client_status & 8) <> 8");
                    strMysqlStatement.AppendLine("AND str_ip_address LIKE CONCAT('%', @computer_name_ip, '%')");
                    strMysqlStatement.AppendLine("LIMIT 0,50;");
                }
                else
                {

                    // Name-only search: a single SELECT with the same 50-row cap.
                    strMysqlStatement.AppendLine("SELECT computer_name AS computer_name_ip,client_id FROM client_master");
                    strMysqlStatement.AppendLine("WHERE (client_status & 8) <> 8 AND computer_name LIKE CONCAT('%', @computer_name_ip, '%')");
                    strMysqlStatement.AppendLine("LIMIT 0,50;");
                }

                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.Parameters.Add("@computer_name_ip", MySqlDbType.String).Value = computerNameIp ?? "";
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        Client client = new Client();
                        // In the IP branch this column can hold an IP address, which still goes
                        // into ComputerName.
                        client.ComputerName = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("computer_name_ip")) ? "" : mySqlDataReader.GetString("computer_name_ip");
                        client.ClientId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("client_id")) ? 0 : mySqlDataReader.GetInt32("client_id");
                        clientList.Add(client);
                    }
                    mySqlDataReader.Close();

                    mySqlDataReader.Dispose();

                }

            }

            return clientList;


        }


        /// <summary>
        /// Saves the auto-restart setting as a check then a write: the first connection only tests
        /// whether pm_patch_od_install_settings has a row, and the second updates or inserts
        /// accordingly. Returns the affected-row count of the write.
        /// </summary>
        public static int SetAutoRestartSystem(int autoRestartSystem)
        {
            int updateStatus = 0;
            int settingsRowFound = 0;

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                // Only whether a row exists matters here; the auto_restart value read is not used.
                string strMysqlStatement = "SELECT auto_restart FROM pm_patch_od_install_settings";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    if (mySqlDataReader.Read())
                    {
                        settingsRowFound = 1;
                    }
                    mySqlDataReader.Close();

                    mySqlDataReader.Dispose();

                }
            }

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string strMysqlStatement = "";
                if (settingsRowFound == 1)
                {
                    // The UPDATE has no WHERE, so it sets auto_restart on every row of the table;
                    // the int enters as digits, so 1 gives 'SET auto_restart = 1'.
                    strMysqlStatement = "UPDATE pm_patch_od_install_settings SET auto_restart = " + autoRestartSystem;
                }
                else
                {
                    // The INSERT lists no columns and supplies one value, so it relies on the
                    // table having exactly one column.
                    strMysqlStatement = "INSERT INTO pm_patch_od_install_settings VALUE(" + autoRestartSystem + ")";
                }
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    updateStatus = mySqlCommand.ExecuteNonQuery();

                }
            }

            return updateStatus;
        }


        /// <summary>
        /// Adds one client to the exclusion list by OR-ing bit 512 into client_status, plus bit
        /// 1024 when excludeClient is true. OR only adds bits: status 8 becomes 8|512|1024 = 1544
        /// with excludeClient, or 520 without, and a 1024 already set stays when excludeClient is
        /// false. Returns the affected-row count, 0 for an unknown id.
        /// </summary>
        public static int AddEndpointInExclusionList(int ClientId, bool excludeClient)
        {
            int addStatus = 0;
            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string strMysqlStatement = "";
                if (excludeClient)
                {
                    strMysqlStatement = "UPDATE client_master SET client_status = client_status | 512 |1024 WHERE client_id =" + ClientId + ";";
                }
                else
                {
                    strMysqlStatement = "UPDATE client_master SET client_status = client_status | 512 WHERE client_id =" + ClientId + ";";
                }
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    addStatus = mySqlCommand.ExecuteNonQuery();

                }

            }
            return addStatus;
        }


        /// <summary>
        /// Clears the exclusion bits of every listed client in one UPDATE and returns the
        /// affected-row count. For example status 1544 (1024+512+8) becomes 1544 &amp; ~512 &amp;
        /// ~1024 = 8, and all other bits stay as they were.
        /// </summary>
        public static int RemoveEndpointFromExclusionList(List<int> clientIds)
        {
            int removeStatus = 0;
            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();
                strMysqlStatement.AppendLine("UPDATE client_master");
                // Bits 512 and 1024 are both cleared: the client leaves the list and is no longer
                // excluded from installation.
                strMysqlStatement.AppendLine("SET client_status = client_status & ~512 & ~1024");
                // As with the other id lists, the list must be non-empty for 'IN (...)' to parse.
                strMysqlStatement.AppendLine("WHERE client_id in (" + string.Join(",", clientIds) + ");");


                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    removeStatus = mySqlCommand.ExecuteNonQuery();

                }

            }
            return removeStatus;
        }

        /// <summary>
        /// Guid-based counterpart of AddEndpointInExclusionList: it applies the same bit changes to
        /// each guid in turn, opening a new connection for each one.
        /// </summary>
        public static int AddMultipleEndpointFromExclusionList(List<string> ClientGuid, bool excludeClient)
        {
            int addStatus = 0;
            // A null list throws at Count; an empty list runs no statement and returns 0.
            for (int i = 0; i < ClientGuid.Count; i++)
            {
                using (MySqlConnection mySqlConnection = GetConnection())
                {
                    string strMysqlStatement = "";
                    if (excludeClient)
                    {
                        strMysqlStatement = "UPDATE client_master SET client_status = client_status | 512 |1024 WHERE guid = @guid;";
                    }
                    else
                    {
                        strMysqlStatement = "UPDATE client_master SET client_status = client_status | 512 WHERE guid = @guid;";
                    }
                    mySqlConnection.Open();
                    using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                    {
                        mySqlCommand.CommandType = CommandType.Text;
                        // Each guid is bound as a parameter; a null element throws at ToString
                        // before its statement runs, and guids already processed stay updated.
                        mySqlCommand.Parameters.Add("@guid", MySqlDbType.String).Value = ClientGuid[i].ToString();
                        mySqlCommand.CommandTimeout = CommandTimeout;
                        // addStatus is overwritten on every pass, so the return value is the
                        // affected-row count of the last guid only, not a total; three guids
                        // updating 1, 1 and 0 rows return 0.
                        addStatus = mySqlCommand.ExecuteNonQuery();

                    }

                }
            }
            return addStatus;
        }


        /// <summary>
        /// Saves the two exclusion flags and applies them to client_master in four steps, each on
        /// its own connection: test for a settings row, update or insert it, apply the
        /// exclude-below flag to exclusion-list clients, then apply the server-OS flag. The
        /// returned value is the affected-row count of the final step only.
        /// </summary>
        public static int ApplyExclusionSettings(bool excludeBelowEndpoints, bool excludeEndpointsServerOs)
        {
            int updateStatus = 0;
            int settingsRowFound = 0;


            // As in SetAutoRestartSystem, only whether a row exists is checked; the value read is
            // not used.
            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string strMysqlStatement = "SELECT exclude_below_endpoints FROM pm_exclusion_settings";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    if (mySqlDataReader.Read())
                    {
                        settingsRowFound = 1;
                    }
                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();
                }

            }

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();
                if (settingsRowFound == 1)
                {
                    strMysqlStatement.AppendLine("UPDATE pm_exclusion_settings");
                    // C# formats the bools as True and False, which MySQL reads as the keywords
                    // TRUE and FALSE, so (true, false) produces 'SET exclude_below_endpoints =
                    // True,' and 'exclude_endpoints_server_os=False;'. With no WHERE, every
                    // settings row is changed.
                    strMysqlStatement.AppendLine("SET exclude_below_endpoints = " + excludeBelowEndpoints + ",");
                    strMysqlStatement.AppendLine("exclude_endpoints_server_os=" + excludeEndpointsServerOs + ";");
                }
                else
                {
                    strMysqlStatement.AppendLine("INSERT INTO pm_exclusion_settings");
                    // VALUE with no column list relies on the table having exactly these two
                    // columns, in this order.
                    strMysqlStatement.AppendLine("VALUE(" + excludeBelowEndpoints + "," + excludeEndpointsServerOs + ");");
                }
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    updateStatus = mySqlCommand.ExecuteNonQuery();

                }
            }

            using (MySqlConnection mySqlConnection = GetConnection())
            {

                StringBuilder strMysqlStatement = new StringBuilder();
                // When enabled, every client with bit 512 gets bit 1024, whether or not it already
                // had it.
                if (excludeBelowEndpoints)
                {
                    strMysqlStatement.AppendLine("UPDATE client_master");
                    strMysqlStatement.AppendLine("SET client_status = client_status | 1024");
                    strMysqlStatement.AppendLine("WHERE client_status & 512 = 512;");
                }
                else
                {
                    strMysqlStatement.AppendLine("UPDATE client_master");
                    // When disabled, the XOR runs only on rows that already have 1024, so it
                    // clears the bit and never sets it: 1536 ^ 1024 = 512.
                    strMysqlStatement.AppendLine("SET client_status = client_status ^ 1024");
                    strMysqlStatement.AppendLine("WHERE client_status & 512 = 512");
                    strMysqlStatement.AppendLine("AND client_status & 1024 = 1024;");
                }
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    // This count is replaced by the server-OS step below.
                    updateStatus = mySqlCommand.ExecuteNonQuery();

                }
            }

            // This runs after the exclude-below step, so for server-OS clients its result wins.
            // Clearing is limited to clients without bit 512, so the exclusion-list clients keep
            // the 1024 that the previous step gave them, and to rows that have 1024 set, so the
            // XOR only turns bits off.
            using (MySqlConnection mySqlConnection1 = GetConnection())
            {

                StringBuilder strMysqlStatement1 = new StringBuilder();
                // When enabled, every client that joins a clientos row with IS_SERVER_OS = 1 gets
                // bit 1024, whether or not it is on the exclusion list.
                if (excludeEndpointsServerOs)
                {
                    strMysqlStatement1.AppendLine("UPDATE client_master a, clientos b");
                    strMysqlStatement1.AppendLine("SET a.client_status = a.client_status | 1024");
                    strMysqlStatement1.AppendLine("WHERE a.guid = b.guid AND b.IS_SERVER_OS =1;");
                }
                else
                {
                    strMysqlStatement1.AppendLine("UPDATE client_master a, clientos b");
                    strMysqlStatement1.AppendLine("SET a.client_status = a.client_status ^ 1024");
                    strMysqlStatement1.AppendLine("WHERE a.guid = b.guid");
                    strMysqlStatement1.AppendLine("AND b.IS_SERVER_OS =1");
                    strMysqlStatement1.AppendLine("AND client_status & 512 <> 512");
                    strMysqlStatement1.AppendLine("AND client_status & 1024 = 1024;");
                }
                mySqlConnection1.Open();
                using (MySqlCommand mySqlCommand1 = new MySqlCommand(strMysqlStatement1.ToString(), mySqlConnection1))
                {
                    mySqlCommand1.CommandType = CommandType.Text;
                    mySqlCommand1.CommandTimeout = CommandTimeout;
                    // This count replaces the earlier ones, so callers see only how many rows the
                    // server-OS step changed.
                    updateStatus = mySqlCommand1.ExecuteNonQuery();

                }
            }
            return updateStatus;
        }


        /// <summary>
        /// Returns auto_restart from pm_patch_od_install_settings, reading every row so the last
        /// one wins; with no row or a NULL value the result is 0.
        /// </summary>
        public static int GetSystemRestartSettings()
        {
            int autoRestartSystemStatus = 0;

            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string strMysqlStatement = "SELECT auto_restart FROM pm_patch_od_install_settings";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    // Each row overwrites the previous value, so only the last row read is
                    // returned.
                    while (mySqlDataReader.Read())
                    {
                        autoRestartSystemStatus = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("auto_restart")) ? 0 : mySqlDataReader.GetInt32("auto_restart");
                    }


                }
            }

            return autoRestartSystemStatus;
        }


        /// <summary>
        /// Lists the patches returned by pm_get_not_downloaded_patches_ondemand_pr, keeping for
        /// each row the server id and address, the server status in a new PMServerInfo, and the
        /// patch guid and revision; other Patch fields stay at their defaults.
        /// </summary>
        public static List<Patch> GetNotDownloadedPatches()
        {
            List<Patch> notDownloadedPatches = new List<Patch>();
            using (MySqlConnection mySqlConnection = GetConnection())
            {
                string strMysqlStatement = "pm_get_not_downloaded_patches_ondemand_pr";
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement, mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.StoredProcedure;
                    mySqlCommand.CommandTimeout = CommandTimeout;

                    MySqlDataReader mySqlDataReader = mySqlCommand.ExecuteReader();
                    while (mySqlDataReader.Read())
                    {
                        Patch patch = new Patch()
                        {
                            PatchServerId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("pmserver_id")) ? "" : mySqlDataReader.GetString("pmserver_id"),
                            PatchServer = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("pm_server")) ? "" : mySqlDataReader.GetString("pm_server"),
                            PMServerInfo = new PMServerInfo() { Status = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("pms_status")) ? 0 : mySqlDataReader.GetInt32("pms_status") },
                            PatchGUId = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("patch_guid")) ? "" : mySqlDataReader.GetString("patch_guid"),
                            PatchRevision = mySqlDataReader.IsDBNull(mySqlDataReader.GetOrdinal("patch_revision")) ? 0 : mySqlDataReader.GetInt32("patch_revision")

                        };
                        notDownloadedPatches.Add(patch);
                    }

                    mySqlDataReader.Close();
                    mySqlDataReader.Dispose();

                }


            }

            return notDownloadedPatches;
        }

        /// <summary>
        /// Sets installation_status to 3 on the selected install rows of one patch management
        /// server, recording status_error_code 10 when pmstatus is 3 and 11 for any other value.
        /// Only rows with both selection flags true and scan_type 1 are changed, and the
        /// affected-row count is returned.
        /// </summary>
        public static int setDownloadStatus(string pmserverid, int pmstatus)
        {
            int updateStatus = 0;
            using (MySqlConnection mySqlConnection = GetConnection())
            {
                StringBuilder strMysqlStatement = new StringBuilder();
                strMysqlStatement.AppendLine("UPDATE pm_patch_scan_fact");
                if (pmstatus == 3)
                {
                    strMysqlStatement.AppendLine("SET installation_status = 3, status_error_code = 10");
                }
                else
                {
                    strMysqlStatement.AppendLine("SET installation_status = 3, status_error_code = 11");
                }
                strMysqlStatement.AppendLine("WHERE pmserver_id = @pmserver_id");
                strMysqlStatement.AppendLine("AND is_patch_selected4installation=TRUE");
                strMysqlStatement.AppendLine("AND is_client_selected4installation=TRUE");
                strMysqlStatement.AppendLine("AND scan_type =1");
                // Rows at any installation_status other than NULL, 0, 1, 2 or 3 keep their state;
                // a row already at 3 is still rewritten, so its error code is updated.
                strMysqlStatement.AppendLine("AND (installation_status IS NULL OR installation_status = 0 OR installation_status = 2 OR installation_status = 1 OR installation_status = 3)");
                mySqlConnection.Open();
                using (MySqlCommand mySqlCommand = new MySqlCommand(strMysqlStatement.ToString(), mySqlConnection))
                {
                    mySqlCommand.CommandType = CommandType.Text;
                    // The server id is bound as a parameter; null is sent as an empty string.
                    mySqlCommand.Parameters.Add("@pmserver_id", MySqlDbType.String).Value = pmserverid ?? "";
                    mySqlCommand.CommandTimeout = CommandTimeout;
                    updateStatus = mySqlCommand.ExecuteNonQuery();
                }

            }

            return updateStatus;
        }
    }
}
