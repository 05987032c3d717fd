/*
 * Static data-access helpers that write and read the database state of patch-management servers,
 * patches, patch filters and event logs. Each public method builds its own connection, opens it,
 * runs one stored procedure or one or more parameterized SQL statements, and disposes everything
 * before returning. No state is shared between calls other than the command timeout. Sync position
 * is kept as anchors in pm_server_info, read by the getters and written by the update methods. The
 * filter-sync methods and the sync-anchor update run a read-then-write upsert per item on one
 * connection, closing each reader before issuing the next command.
 */
using epswebapp.Models;
using epswebapp.ViewModels.Api;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;

namespace epswebapp.DBHelpers
{
    /// <summary>
    /// Every member is static, so the class is used without an instance, and no method keeps
    /// anything between calls.
    /// </summary>
    public class ApiDbHelper
    {
        /// <summary>
        /// Set command timeout
        /// </summary>
        private static int CommandTimeout = 1800;

        /// <summary>
        /// Get Mysql connection
        /// </summary>
        private static MySqlConnection GetConnection()
        {
            // Returns a new, unopened connection on each call, and the caller owns and disposes
            // it. If the "EpsDbConnection" entry is absent from configuration, the indexer returns
            // null and ToString throws a NullReferenceException.
            return new MySqlConnection(ConfigurationManager.ConnectionStrings["EpsDbConnection"].ToString());
        }

        /// <summary>
        /// Update client policy
        /// </summary>
        public static void UpdateClientPolicy(Policy policy)
        {
            // Disposing the connection at the end of this block also closes it, including when
            // ExecuteNonQuery throws.
            using (MySqlConnection cnn = GetConnection())
            {
                string strSqlQuery = "policy_update_policy_status";

                // The connection has to be open before the command executes, because GetConnection
                // hands it back closed.
                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    // With CommandType.StoredProcedure the command text is taken as a procedure
                    // name, and the parameters below are bound by name to that procedure's
                    // arguments.
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // Each value is bound with an explicit MySqlDbType rather than inferred from
                    // its .NET type, so the status goes to the procedure as Int32.
                    cmd.Parameters.Add("@par_client_guid", MySqlDbType.String).Value = policy.ClientGUID;
                    cmd.Parameters.Add("@par_policy_guid", MySqlDbType.String).Value = policy.PolicyGUID;
                    cmd.Parameters.Add("@par_policy_status", MySqlDbType.Int32).Value = policy.PolicyStatus;

                    cmd.CommandTimeout = CommandTimeout;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Update patch download status
        /// </summary>
        public static void UpdatePatchDownloadStatus(string pmServerId, PatchForDownload patchForDownload)
        {
            // Records the outcome of one patch download for one server through the same stored
            // procedure that SetPatchDownloadStatus calls in bulk. Here the status is derived from
            // the error code instead of being passed in.
            using (MySqlConnection cnn = GetConnection())
            {
                string strSqlQuery = "pm_update_patch_download_status_pr";

                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.Add("@par_pmserver_id", MySqlDbType.String).Value = pmServerId;
                    cmd.Parameters.Add("@par_patch_guid", MySqlDbType.String).Value = patchForDownload.PatchGuid;
                    cmd.Parameters.Add("@par_patch_revision", MySqlDbType.Int32).Value = patchForDownload.RevisionNumber;
                    // The download status is chosen from ErrorCode alone. An ErrorCode of 0 sends
                    // status 4. Any other value, such as 5, sends status 3 and passes 5 on
                    // unchanged as @par_error_code.
                    if (patchForDownload.ErrorCode == 0)
                    {
                        cmd.Parameters.Add("@par_download_status", MySqlDbType.Int32).Value = 4;
                    }
                    else
                    {
                        cmd.Parameters.Add("@par_download_status", MySqlDbType.Int32).Value = 3;
                    }
                    // The error code is always passed, so a success is stored with error code 0
                    // next to status 4.
                    cmd.Parameters.Add("@par_error_code", MySqlDbType.Int32).Value = patchForDownload.ErrorCode;

                    cmd.CommandTimeout = CommandTimeout;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Update pm server status
        /// </summary>
        /// <param name="status"></param>
        public static void UpdatePMServerStatus(string pmServerId, int status)
        {
            // Sets the status column of one server row. If no row matches the GUID, the UPDATE
            // changes zero rows and no error is raised.
            using (MySqlConnection cnn = GetConnection())
            {
                // The integer status is concatenated into the SQL text as its decimal digits. For
                // example, 2 produces "SET status = 2". Only the server GUID is bound as a
                // parameter.
                string strSqlQuery = "UPDATE pm_server_info SET status = " + status + " WHERE pm_server_guid = @pm_server_guid;";

                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@pm_server_guid", pmServerId);
                    cmd.CommandTimeout = CommandTimeout;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Get sync anchor
        /// </summary>
        public static string GetPatchMetatdataSyncAnchor(string pmServerId)
        {
            // Starts as the empty string, so a missing server row and an empty anchor both return
            // "".
            string anchor = "";

            using (MySqlConnection cnn = GetConnection())
            {
                // IFNULL turns a NULL sync_anchor into '', so GetString below never sees a NULL in
                // the column.
                string strSqlQuery = "SELECT IFNULL(sync_anchor, '') AS sync_anchor FROM pm_server_info WHERE pm_server_guid = @pm_server_guid;";

                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@pm_server_guid", pmServerId);
                    cmd.CommandTimeout = CommandTimeout;
                    // The reader is closed and disposed by hand below rather than by a using
                    // block. Both calls must stay, or the reader stays open until the connection
                    // is disposed.
                    MySqlDataReader reader = cmd.ExecuteReader();

                    //Row exists
                    if (reader.Read())
                    {
                        // Only the first matching row is read. Any further rows with the same GUID
                        // are ignored.
                        anchor = reader.GetString("sync_anchor");
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return anchor;
        }

        /// <summary>
        /// Get sync anchor
        /// </summary>
        public static string GetPatchFiltersSyncAnchor(string pmServerId)
        {
            // Returns "" when no pm_server_info row matches pmServerId.
            string anchor = "";

            using (MySqlConnection cnn = GetConnection())
            {
                // Unlike the sync-anchor query, a NULL filter_anchor is replaced with the number 0
                // rather than with an empty string.
                string strSqlQuery = "SELECT IFNULL(filter_anchor, 0) AS filter_anchor FROM pm_server_info WHERE pm_server_guid = @pm_server_guid;";

                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@pm_server_guid", pmServerId);
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    //Row exists
                    if (reader.Read())
                    {
                        // The value read here is returned unchanged and can later be written back
                        // through UpdatePatchFiltersSyncAnchor.
                        anchor = reader.GetString("filter_anchor");
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return anchor;
        }

        /// <summary>
        /// Update sync anchor
        /// </summary>
        /// <param name="anchor"></param>
        public static void UpdatePatchSyncAnchor(string pmServerId, string anchor)
        {
            // Stores the sync anchor as an upsert. It first checks whether a row for the server
            // exists, then updates that row or inserts a new one. All three statements share one
            // open connection.
            using (MySqlConnection cnn = GetConnection())
            {
                MySqlDataReader reader;
                bool isRecordExists = false;

                // This query only tests whether a row exists. The selected value itself is never
                // read.
                string strSqlQuery = "SELECT sync_anchor FROM pm_server_info WHERE pm_server_guid = @pm_server_guid;";

                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@pm_server_guid", pmServerId);
                    cmd.CommandTimeout = CommandTimeout;
                    reader = cmd.ExecuteReader();

                    //Checking for record existence
                    if (reader.Read())
                    {
                        isRecordExists = true;
                    }

                    // The reader has to be closed before the UPDATE or INSERT below runs on the
                    // same connection, because MySQL Connector/NET allows only one open reader per
                    // connection.
                    reader.Close();
                    reader.Dispose();
                }

                //if record exists then update sync anchor
                if (isRecordExists)
                {
                    // The existing row keeps every other column and only sync_anchor changes.
                    strSqlQuery = "UPDATE pm_server_info SET sync_anchor=@sync_anchor WHERE pm_server_guid = @pm_server_guid;";
                    using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                    {
                        cmd.Parameters.AddWithValue("@sync_anchor", anchor);
                        cmd.Parameters.AddWithValue("@pm_server_guid", pmServerId);
                        cmd.CommandTimeout = CommandTimeout;
                        cmd.ExecuteNonQuery();
                    }
                }
                else  //insert sync anchor
                {
                    // A new row receives only the GUID and the anchor, so every other
                    // pm_server_info column takes its table default.
                    strSqlQuery = "INSERT INTO pm_server_info(pm_server_guid, sync_anchor) VALUES(@pm_server_guid, @sync_anchor);";
                    using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                    {
                        cmd.Parameters.AddWithValue("@pm_server_guid", pmServerId);
                        cmd.Parameters.AddWithValue("@sync_anchor", anchor);
                        cmd.CommandTimeout = CommandTimeout;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Check if patch exists or not
        /// </summary>
        /// <param name="updateId"></param>
        public static bool IsPatchMetadataExists(UpdateId updateId)
        {
            // Returns true when at least one pm_patch_master row has this GUID and revision, and
            // false otherwise, including when the table has no rows for the GUID.
            bool isMetadataExists = false;
            using (MySqlConnection cnn = GetConnection())
            {
                // The revision number is concatenated into the SQL text. For example,
                // revisionNumber 201 gives "patch_revision = 201;". The GUID is bound as
                // @patch_guid.
                string strSqlQuery = "SELECT patch_id FROM pm_patch_master WHERE patch_guid = @patch_guid AND patch_revision = " + updateId.revisionNumber + ";";

                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@patch_guid", updateId.updateID);
                    cmd.CommandTimeout = CommandTimeout;
                    // Only whether a first row exists matters. The patch_id value is not read
                    // here; GetPatchIntegerId runs the same lookup to return it.
                    MySqlDataReader reader = cmd.ExecuteReader();

                    //Row exists
                    if (reader.Read())
                    {
                        isMetadataExists = true;
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return isMetadataExists;
        }

        /// <summary>
        /// Get pm server information
        /// </summary>
        public static PMServerInfo GetPMServerInfo(string pmServerId)
        {
            // The result is constructed before the query runs. When no row matches, this freshly
            // constructed object is returned with none of the assignments below applied.
            PMServerInfo pMServerInfo = new PMServerInfo();

            using (MySqlConnection cnn = GetConnection())
            {
                // The query selects seventeen columns, but only the five assigned inside the Read
                // branch are copied into the result.
                string strSqlQuery = "SELECT pm_server_guid, pm_server, pm_server_name, port, ssl_enable, parent_server_type, parent_server, download_patch, patch_severity, filter_anchor, status, proxy_status, proxy_server, proxy_port, proxy_authentication, proxy_username, proxy_password FROM pm_server_info WHERE pm_server_guid = @pm_server_guid;";

                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@pm_server_guid", pmServerId);
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    // Only the first row is mapped. GetString and GetInt32 throw if any of those
                    // five columns holds NULL.
                    if (reader.Read())
                    {
                        // SslEnabled is filled with the integer from ssl_enable as stored, not
                        // converted to a bool.
                        pMServerInfo.PMServerGuid = reader.GetString("pm_server_guid");
                        pMServerInfo.PMServer = reader.GetString("pm_server");
                        pMServerInfo.PMServerName = reader.GetString("pm_server_name");
                        pMServerInfo.Port = reader.GetInt32("port");
                        pMServerInfo.SslEnabled = reader.GetInt32("ssl_enable");
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return pMServerInfo;
        }

        /// <summary>
        /// Sync patch metadata
        /// </summary>
        /// <param name="patchMetadata"></param>
        public static void SyncPatchMetadata(PatchMetadata patchMetadata)
        {
            // Passes a single patch's metadata to a stored procedure, flattening its list-valued
            // properties into scalar strings first.
            using (MySqlConnection cnn = GetConnection())
            {
                string strSqlQuery = "pr_insert_patch_metadata_clnt";

                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // The GUID and revision come from the nested UpdateId, so UpdateId must not be
                    // null.
                    cmd.Parameters.Add("@par_patch_guid", MySqlDbType.String).Value = patchMetadata.UpdateId.updateID;
                    cmd.Parameters.Add("@par_patch_revision", MySqlDbType.Int32).Value = patchMetadata.UpdateId.revisionNumber;
                    cmd.Parameters.Add("@par_patch_title", MySqlDbType.String).Value = patchMetadata.Title;
                    cmd.Parameters.Add("@par_patch_desc", MySqlDbType.String).Value = patchMetadata.Desc;
                    // For a list-valued property, only the first element is sent, and an empty
                    // list sends "". For example, Classifications holding two entries sends only
                    // the first. A null list throws at Count. The same rule applies to
                    // Applications and AppFamily below.
                    cmd.Parameters.Add("@par_category", MySqlDbType.String).Value = patchMetadata.Classifications.Count > 0 ? patchMetadata.Classifications[0] : "";
                    cmd.Parameters.Add("@par_severity_id", MySqlDbType.Int32).Value = patchMetadata.Severity;
                    cmd.Parameters.Add("@par_kb_article_no", MySqlDbType.String).Value = patchMetadata.KBID;
                    cmd.Parameters.Add("@par_application", MySqlDbType.String).Value = patchMetadata.Applications.Count > 0 ? patchMetadata.Applications[0] : "";
                    cmd.Parameters.Add("@par_application_family", MySqlDbType.String).Value = patchMetadata.AppFamily.Count > 0 ? patchMetadata.AppFamily[0] : "";
                    cmd.Parameters.Add("@par_bulletin_id", MySqlDbType.String).Value = patchMetadata.BulletinId;
                    cmd.Parameters.Add("@par_vendor", MySqlDbType.String).Value = patchMetadata.Vendor;
                    // The titles of superseded patches are joined with newline characters. Two
                    // entries titled A and B give "A\nB", and an empty list gives "". Superseding
                    // below is built the same way.
                    cmd.Parameters.Add("@par_superseded", MySqlDbType.String).Value = string.Join("\n", patchMetadata.Superseded.ConvertAll(superseded => superseded.Title).ToArray());
                    cmd.Parameters.Add("@par_superseding", MySqlDbType.String).Value = string.Join("\n", patchMetadata.Superseding.ConvertAll(superseding => superseding.Title).ToArray());
                    cmd.Parameters.Add("@par_ref_links", MySqlDbType.String).Value = patchMetadata.ReferenceUrl;
                    // EulaRequired is bound as a BIT, and MaxDownloadSize below as a 64-bit
                    // integer.
                    cmd.Parameters.Add("@par_eula_accept_required", MySqlDbType.Bit).Value = patchMetadata.EulaRequired;
                    cmd.Parameters.Add("@par_eula_url", MySqlDbType.String).Value = patchMetadata.EulaURL;
                    cmd.Parameters.Add("@par_max_download_size", MySqlDbType.Int64).Value = patchMetadata.MaxDownloadSize;
                    // The CVE identifiers are joined with commas and no spaces, so a list of X and
                    // Y becomes "X,Y".
                    cmd.Parameters.Add("@par_vulnerabilities_targeted", MySqlDbType.String).Value = string.Join(",", patchMetadata.CVEIDs.ToArray());

                    cmd.CommandTimeout = CommandTimeout;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Set status of patches in the list 
        /// </summary>
        /// <param name="downloadStatus"></param>
        public static void SetPatchDownloadStatus(string pmserver_id, int downloadStatus, List<UpdateIdentity> UpdateIdsToDownload)
        {
            //Call SP for updating status
            string strSQL = "pm_update_patch_download_status_pr";
            // One connection is opened for the whole list, and one stored-procedure call is made
            // per entry. An empty list opens and closes the connection without running any
            // command.
            using (MySqlConnection cnn = GetConnection())
            {
                cnn.Open();

                // The calls are not wrapped in a transaction. If one call throws, the entries
                // before it stay updated and the rest are skipped.
                foreach (var updateId in UpdateIdsToDownload)
                {
                    using (MySqlCommand cmd = new MySqlCommand(strSQL, cnn))
                    {
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.Parameters.Add("@par_pmserver_id", MySqlDbType.String).Value = pmserver_id;
                        cmd.Parameters.Add("@par_patch_guid", MySqlDbType.String).Value = updateId.updateID;
                        cmd.Parameters.Add("@par_patch_revision", MySqlDbType.Int32).Value = updateId.revisionNumber;
                        cmd.Parameters.Add("@par_download_status", MySqlDbType.Int32).Value = downloadStatus;
                        // The error code is always sent as 0 here, whatever downloadStatus is.
                        cmd.Parameters.Add("@par_error_code", MySqlDbType.Int32).Value = 0;

                        // This method uses a fixed 300-second timeout per call instead of the
                        // class-wide CommandTimeout.
                        cmd.CommandTimeout = 300;
                        cmd.ExecuteNonQuery();
                    }
                }
                // The explicit Close is followed by the using block's Dispose, which also closes
                // the connection. Calling Close twice has no further effect.
                cnn.Close();
            }
        }

        /// <summary>
        /// Get patch Id for given patch guid and revision
        /// </summary>
        /// <param name="patchGuid"></param>
        /// <param name="patchRevision"></param>
        public static int GetPatchIntegerId(string patchGuid, int patchRevision)
        {
            // Returns 0 when no pm_patch_master row matches, so callers cannot tell a missing
            // patch from an id of 0.
            int patchID = 0;

            using (MySqlConnection cnn = GetConnection())
            {
                // The lookup is the same as in IsPatchMetadataExists: the revision is concatenated
                // into the text, and the GUID is bound as a parameter.
                string strSqlQuery = "SELECT patch_id FROM pm_patch_master WHERE patch_guid = @patch_guid AND patch_revision = " + patchRevision + ";";

                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@patch_guid", patchGuid);
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    //Row exists
                    if (reader.Read())
                    {
                        // Only the first matching row's patch_id is returned.
                        patchID = reader.GetInt32("patch_id");
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return patchID;
        }

        /// <summary>
        /// Sync category filters 
        /// </summary>
        public static void SyncPatchCategoryFilters(List<epswebapp.ViewModels.Api.Category> categoryList, string pmServerId)
        {
            // Upserts each category by category_guid on one shared connection. For every item it
            // runs an existence check and then either an update of the name or an insert. No
            // transaction spans the list, so a failure partway leaves the earlier items written.
            using (MySqlConnection cnn = GetConnection())
            {
                cnn.Open();

                // One StringBuilder is reused for every statement, so each step clears it before
                // appending new SQL.
                StringBuilder sqlQuery = new StringBuilder();
                bool isRecordExists = false;

                foreach (epswebapp.ViewModels.Api.Category category in categoryList)
                {
                    sqlQuery.Clear();
                    // Resetting the flag per item keeps one category's result from carrying over
                    // to the next.
                    isRecordExists = false;

                    sqlQuery.AppendLine("SELECT category_guid");
                    sqlQuery.AppendLine("FROM pm_patch_categories_master");
                    sqlQuery.AppendLine("WHERE category_guid=@category_guid;");

                    //Check for record existence
                    using (MySqlCommand cmd = new MySqlCommand(sqlQuery.ToString(), cnn))
                    {
                        cmd.Parameters.AddWithValue("@category_guid", category.CatID);
                        cmd.CommandTimeout = CommandTimeout;
                        MySqlDataReader reader = cmd.ExecuteReader();

                        if (reader.Read())
                        {
                            isRecordExists = true;
                        }

                        // The reader must be closed here because the UPDATE or INSERT that follows
                        // uses the same connection.
                        reader.Close();
                        reader.Dispose();
                    }

                    //if record exists then update category name or insert new record
                    if (isRecordExists)
                    {
                        // For an existing category, only category_name is overwritten.
                        sqlQuery.Clear();
                        sqlQuery.AppendLine("UPDATE pm_patch_categories_master");
                        sqlQuery.AppendLine("SET category_name=@category_name");
                        sqlQuery.AppendLine("WHERE category_guid=@category_guid;");

                        using (MySqlCommand cmd = new MySqlCommand(sqlQuery.ToString(), cnn))
                        {
                            cmd.Parameters.AddWithValue("@category_name", category.CatName);
                            cmd.Parameters.AddWithValue("@category_guid", category.CatID);
                            cmd.CommandTimeout = CommandTimeout;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // If the list holds the same CatID twice, the first occurrence inserts it
                        // and the second finds it and updates the name.
                        sqlQuery.Clear();
                        sqlQuery.AppendLine("INSERT INTO pm_patch_categories_master(category_guid, category_name)");
                        sqlQuery.AppendLine("VALUES(@category_guid, @category_name);");

                        using (MySqlCommand cmd = new MySqlCommand(sqlQuery.ToString(), cnn))
                        {
                            cmd.Parameters.AddWithValue("@category_guid", category.CatID);
                            cmd.Parameters.AddWithValue("@category_name", category.CatName);
                            cmd.CommandTimeout = CommandTimeout;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sync products information
        /// </summary>
        public static void SyncPatchProductFilters(List<epswebapp.ViewModels.Api.Product> productList, string pmServerId)
        {
            // Follows the same per-item existence check and update-or-insert pattern as
            // SyncPatchCategoryFilters, keyed by product_guid.
            using (MySqlConnection cnn = GetConnection())
            {
                cnn.Open();

                StringBuilder sqlQuery = new StringBuilder();
                bool isRecordExists = false;

                // An index loop is used here, and each productList[i] is read again for every
                // parameter below.
                for (int i = 0; i < productList.Count; i++)
                {
                    sqlQuery.Clear();
                    isRecordExists = false;

                    sqlQuery.AppendLine("SELECT product_guid");
                    sqlQuery.AppendLine("FROM pm_products");
                    sqlQuery.AppendLine("WHERE product_guid=@product_guid;");

                    //Check for record existence
                    using (MySqlCommand cmd = new MySqlCommand(sqlQuery.ToString(), cnn))
                    {
                        cmd.Parameters.AddWithValue("@product_guid", productList[i].ProdID);
                        cmd.CommandTimeout = CommandTimeout;
                        MySqlDataReader reader = cmd.ExecuteReader();

                        if (reader.Read())
                        {
                            isRecordExists = true;
                        }

                        reader.Close();
                        reader.Dispose();
                    }

                    //if record exists then update product name or insert new record
                    if (isRecordExists)
                    {
                        // For an existing product, the name, parent GUID and product type are all
                        // overwritten with the incoming values.
                        sqlQuery.Clear();
                        sqlQuery.AppendLine("UPDATE pm_products");
                        sqlQuery.AppendLine("SET product_name=@product_name, ");
                        sqlQuery.AppendLine("parent_guid=@parent_guid, ");
                        sqlQuery.AppendLine("product_type=@product_type");
                        sqlQuery.AppendLine("WHERE product_guid=@product_guid;");

                        using (MySqlCommand cmd = new MySqlCommand(sqlQuery.ToString(), cnn))
                        {
                            cmd.Parameters.AddWithValue("@product_name", productList[i].ProdName);
                            cmd.Parameters.AddWithValue("@parent_guid", productList[i].ParentID);
                            cmd.Parameters.AddWithValue("@product_type", productList[i].ProdType);
                            cmd.Parameters.AddWithValue("@product_guid", productList[i].ProdID);
                            cmd.CommandTimeout = CommandTimeout;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // A new product row is created with all four supplied columns.
                        sqlQuery.Clear();
                        sqlQuery.AppendLine("INSERT INTO pm_products(product_guid, product_name, parent_guid, product_type)");
                        sqlQuery.AppendLine("VALUES(@product_guid, @product_name, @parent_guid, @product_type);");

                        using (MySqlCommand cmd = new MySqlCommand(sqlQuery.ToString(), cnn))
                        {
                            cmd.Parameters.AddWithValue("@product_guid", productList[i].ProdID);
                            cmd.Parameters.AddWithValue("@product_name", productList[i].ProdName);
                            cmd.Parameters.AddWithValue("@parent_guid", productList[i].ParentID);
                            cmd.Parameters.AddWithValue("@product_type", productList[i].ProdType);
                            cmd.CommandTimeout = CommandTimeout;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Syn patch language filters
        /// </summary>
        /// <param name="languageList"></param>
        public static void SyncPatchLanguageFilters(List<epswebapp.ViewModels.Api.Language> languageList)
        {
            // Upserts languages keyed by language_id, using the same check-then-update-or-insert
            // sequence on one connection as the other filter syncs. This one takes no server id.
            using (MySqlConnection cnn = GetConnection())
            {
                cnn.Open();

                StringBuilder sqlQuery = new StringBuilder();
                bool isRecordExists = false;

                // The flag and the SQL buffer are reset at the start of each item, so each
                // language is handled independently.
                foreach (epswebapp.ViewModels.Api.Language language in languageList)
                {
                    sqlQuery.Clear();
                    isRecordExists = false;

                    sqlQuery.AppendLine("SELECT language_id");
                    sqlQuery.AppendLine("FROM pm_languages");
                    sqlQuery.AppendLine("WHERE language_id=@language_id;");

                    //Check for record existence
                    using (MySqlCommand cmd = new MySqlCommand(sqlQuery.ToString(), cnn))
                    {
                        // LangID is bound as whatever type the Language model carries, and the
                        // connector infers the MySQL type from it.
                        cmd.Parameters.AddWithValue("@language_id", language.LangID);
                        cmd.CommandTimeout = CommandTimeout;
                        MySqlDataReader reader = cmd.ExecuteReader();

                        if (reader.Read())
                        {
                            isRecordExists = true;
                        }

                        reader.Close();
                        reader.Dispose();
                    }

                    //if record exists then update language or insert new record
                    if (isRecordExists)
                    {
                        // For an existing language, only the language name is overwritten.
                        sqlQuery.Clear();
                        sqlQuery.AppendLine("UPDATE pm_languages");
                        sqlQuery.AppendLine("SET language=@language");
                        sqlQuery.AppendLine("WHERE language_id=@language_id;");

                        using (MySqlCommand cmd = new MySqlCommand(sqlQuery.ToString(), cnn))
                        {
                            cmd.Parameters.AddWithValue("@language", language.LangName);
                            cmd.Parameters.AddWithValue("@language_id", language.LangID);
                            cmd.CommandTimeout = CommandTimeout;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // A missing id is inserted with its name in a single statement.
                        sqlQuery.Clear();
                        sqlQuery.AppendLine("INSERT INTO pm_languages(language_id, language)");
                        sqlQuery.AppendLine("VALUES(@language_id, @language);");

                        using (MySqlCommand cmd = new MySqlCommand(sqlQuery.ToString(), cnn))
                        {
                            cmd.Parameters.AddWithValue("@language_id", language.LangID);
                            cmd.Parameters.AddWithValue("@language", language.LangName);
                            cmd.CommandTimeout = CommandTimeout;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Update patch filter sync anchor
        /// </summary>
        /// <param name="anchor"></param>
        public static void UpdatePatchFiltersSyncAnchor(string pmServerId, string anchor)
        {
            // Writes filter_anchor with an UPDATE only. Unlike UpdatePatchSyncAnchor, it never
            // inserts, so for an unknown server GUID no row changes and no error is raised.
            using (MySqlConnection cnn = GetConnection())
            {
                cnn.Open();
                
                // The anchor is bound as a string parameter, so whatever GetPatchFiltersSyncAnchor
                // returned can be written back unchanged.
                string strSqlQuery = "UPDATE pm_server_info SET filter_anchor=@filter_anchor WHERE pm_server_guid = @pm_server_guid;";

                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@filter_anchor", anchor);
                    cmd.Parameters.AddWithValue("@pm_server_guid", pmServerId);
                    cmd.CommandTimeout = CommandTimeout;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Check if pm server is removed from EPS
        /// </summary>
        /// <param name="pmServerId"></param>
        public static bool IsPMServerRemoved(string pmServerId)
        {
            // Starts as true, so both a missing row and a row with status 3 report the server as
            // removed.
            bool isPMServerRemoved = true;

            using (MySqlConnection cnn = GetConnection())
            {
                // The status <> 3 filter means any row returned belongs to a server that has not
                // been removed.
                string strSqlQuery = "SELECT status FROM pm_server_info WHERE pm_server_guid=@pm_server_guid AND status <> 3;";

                cnn.Open();
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@pm_server_guid", pmServerId);
                    cmd.CommandTimeout = CommandTimeout;
                    MySqlDataReader reader = cmd.ExecuteReader();

                    // One row with a status other than 3 is enough to report the server as
                    // present.
                    if (reader.Read())
                    {
                        isPMServerRemoved = false;
                    }

                    reader.Close();
                    reader.Dispose();
                }
            }

            return isPMServerRemoved;
        }

        /// <summary>
        /// Add server logs to event_log table
        /// </summary>
        /// <param name="eventLog"></param>
        public static void AddEventLog(epswebapp.Models.EventLog eventLog)
        {
            // Inserts an event-log row whose time comes from a text timestamp. The text is parsed
            // to a DateTime, formatted back to text, and stored as a Unix timestamp under a UTC
            // session time zone.
            using (MySqlConnection cnn = GetConnection())
            {
                // The input must be exactly "yyyy-MM-dd HH:mm:ss". A "Z" is appended so that it
                // matches the trailing Z in the format string. Any other layout makes ParseExact
                // throw a FormatException, and the connection is then disposed without ever being
                // opened.
                DateTime incDateTimeUTC = DateTime.ParseExact(eventLog.IncDateTimeStr + "Z", "yyyy-MM-dd HH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                // The received text and the converted value are both logged before anything is
                // written.
                epswebapp.Filters.Log.Info("Date from PMS -" + eventLog.IncDateTimeStr);
                epswebapp.Filters.Log.Info("Converted Date by EPS -" + incDateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss"));
                cnn.Open();
                // This sets the MySQL session time zone to UTC on this connection. UNIX_TIMESTAMP
                // in the INSERT below therefore reads the date text as UTC. The statement must run
                // first and on the same connection, because the setting is per session.
                using (MySqlCommand cmd1 = new MySqlCommand("SET TIME_ZONE='+00:00';", cnn))
                {
                    cmd1.CommandTimeout = CommandTimeout;
                    cmd1.ExecuteNonQuery();
                }

                // The query text is logged before the command is created.
                string strSqlQuery = "INSERT INTO event_log(log_date, log_type, message) VALUES(UNIX_TIMESTAMP(@log_date),@log_type,@message);";
                epswebapp.Filters.Log.Info("strQuery -" + strSqlQuery);
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    // The date is passed as formatted text rather than as a DateTime, and
                    // UNIX_TIMESTAMP converts it to seconds since the epoch in the UTC session
                    // zone.
                    cmd.Parameters.AddWithValue("@log_date", incDateTimeUTC.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@log_type", eventLog.CategoryId);
                    cmd.Parameters.AddWithValue("@message", eventLog.Message);
                    cmd.CommandTimeout = CommandTimeout;
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Add server logs to event_log table
        /// </summary>
        /// <param name="eventLog"></param>
        public static void AddToEventLog(epswebapp.Models.EventLog eventLog)
        {
            // Does the same as AddEventLog but takes an existing DateTime, so it skips the parsing
            // and the logging.
            using (MySqlConnection cnn = GetConnection())
            {
                cnn.Open();
                // The session time zone has to be set to UTC before the INSERT on the same
                // connection, so that UNIX_TIMESTAMP treats the formatted time as UTC.
                using (MySqlCommand cmd1 = new MySqlCommand("SET TIME_ZONE='+00:00';", cnn))
                {
                    cmd1.CommandTimeout = CommandTimeout;
                    cmd1.ExecuteNonQuery();
                }

                string strSqlQuery = "INSERT INTO event_log(log_date, log_type, message) VALUES(UNIX_TIMESTAMP(@log_date),@log_type,@message);";
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    // IncDateTime is formatted as it is, whatever its Kind, so the caller must
                    // supply a UTC value for the stored timestamp to be correct.
                    cmd.Parameters.AddWithValue("@log_date", eventLog.IncDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@log_type", eventLog.CategoryId);
                    cmd.Parameters.AddWithValue("@message", eventLog.Message);
                    cmd.CommandTimeout = CommandTimeout;
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Set patch synch status
        /// </summary>
        /// <param name="status"></param>
        public static void SetPatchSynchStatus(string pmServerId, int status)
        {
            // Sets last_sync_status for one server. If the GUID matches no row, nothing changes.
            using (MySqlConnection cnn = GetConnection())
            {
                cnn.Open();

                // The status integer is concatenated into the SQL text, for example
                // "last_sync_status=1". Only the GUID is bound as a parameter.
                string strSqlQuery = "UPDATE pm_server_info SET last_sync_status=" + status + " WHERE pm_server_guid = @pm_server_guid;";

                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@pm_server_guid", pmServerId);
                    cmd.CommandTimeout = CommandTimeout;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reset download status for new approval cycle
        /// </summary>
        public static void UpdatePatchDownloadStatus(string pmServerId)
        {
            // This overload takes only the server id. It sets download_status back to 0 on every
            // pm_patch_download_status_dim row for that server in one statement.
            using (MySqlConnection cnn = GetConnection())
            {
                cnn.Open();

                // Every patch of the server is affected at once. Rows of other servers are left
                // unchanged.
                string strSqlQuery = "UPDATE pm_patch_download_status_dim SET download_status=0 WHERE pmserver_id = @pmserver_id;";
                using (MySqlCommand cmd = new MySqlCommand(strSqlQuery, cnn))
                {
                    cmd.Parameters.AddWithValue("@pmserver_id", pmServerId);
                    cmd.CommandTimeout = CommandTimeout;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
