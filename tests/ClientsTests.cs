/*
 * Exercises the patch install pages under /Clients.aspx. Each test inserts policies, groups,
 * clients, patches and scan facts with SQL, then posts forms or fetches pages. It checks HTML
 * fragments, JSON, exported text and the rows written back. Insert returns LAST_INSERT_ID from the
 * same Scalar call, which lets the seed helpers chain ids: AddGroup creates a policy first, and
 * AddPatch adds an application row that Scan joins on by name. Post and Get fail the test on a
 * non-success status while Csv does not, and PatchTable fills every grid filter with a default
 * that callers override by key.
 */
using epswebapp.Tests.Support;
using System;
using System.Net.Http;
using System.Text;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// The patch install module: the patch grid, details, licence agreements, affected endpoints,
    /// the restart setting and the exclusion list.
    /// </summary>
    public class ClientsTests
    {
        private const string Clients = "/Clients.aspx/";

        private static int Insert(string sql, params object[] values)
        {
            // The new key is read by appending SELECT LAST_INSERT_ID() to the same command. That
            // value is per connection in MySQL, so both statements must run on one connection.
            return Convert.ToInt32(App.Scalar(sql + "; SELECT LAST_INSERT_ID()", values));
        }

        private static int AddGroup(string name, int parent)
        {
            // Each group gets its own policy named after the group with a "-policy" suffix, which
            // the group info JSON and the exclusion table show.
            int policy = Insert("INSERT INTO policy(policyname) VALUES(@p0)", name + "-policy");
            return Insert("INSERT INTO groups(GroupName, ParentGrpId, policyid) VALUES(@p0, @p1, @p2)", name, parent, policy);
        }

        private static int AddClient(string name, int group, int status = 0)
        {
            // The name serves as both the guid and the computer name, so clientos rows and
            // guid-based posts can refer to a client by its name.
            return Insert("INSERT INTO client_master(guid, computer_name, domain_name, str_ip_address, client_status, GroupId) VALUES(@p0, @p0, 'corp', '10.9.8.7', @p1, @p2)",
                name, status, group);
        }

        /// <summary>
        /// A patch; kb doubles as its title prefix, application and bulletin id.
        /// </summary>
        private static int AddPatch(string kb, int severity, int restart, string category, bool eulaRequired, int eulaAccepted = 0)
        {
            // The application row must exist, because Scan joins on application_name to get
            // application_id. The size of 104857600 bytes is expected to show as "100 MB".
            App.Exec("INSERT INTO pm_application_master(application_name) VALUES(@p0)", "app-" + kb);
            return Insert("INSERT INTO pm_patch_master(patch_guid, patch_revision, patch_title, category, severity_id, kb_article_no, bulletin_id, application_name, restart_required, eula_accept_required, eula_accepted, max_download_size, patch_desc) "
                + "VALUES(@p0, 1, @p1, @p2, @p3, @p0, @p4, @p5, @p6, @p7, @p8, 104857600, 'desc')",
                kb, kb + " title", category, severity, "MS-" + kb, "app-" + kb, restart, eulaRequired, eulaAccepted);
        }

        private static void Scan(int client, int patch, string pms = "", int status = 0)
        {
            // Copies the patch's kb and bulletin ids through INSERT ... SELECT. The server id
            // defaults to empty and the installation status to 0. Status 8 keeps a patch out of
            // the grid, and status 7 shows as a failed install.
            App.Exec("INSERT INTO pm_patch_scan_fact(client_id, patch_id, application_id, kb_article_no, bulletin_id, pmserver_id, installation_status) "
                + "SELECT @p0, patch_id, application_id, kb_article_no, bulletin_id, @p2, @p3 FROM pm_patch_master JOIN pm_application_master USING(application_name) WHERE patch_id=@p1",
                client, patch, pms, status);
        }

        private static string Post(string action, params object[] fields)
        {
            // Fields arrive as alternating names and values; the integer division drops a trailing
            // unpaired argument.
            var list = new System.Collections.Generic.KeyValuePair<string, string>[fields.Length / 2];
            for (int i = 0; i < list.Length; i++)
            {
                list[i] = App.Field((string)fields[2 * i], fields[2 * i + 1]);
            }
            HttpResponseMessage response = App.PostForm(Clients + action, list);
            Assert.True(response.IsSuccessStatusCode, action + ": " + (int)response.StatusCode);
            return App.Text(response);
        }

        private static string Get(string action)
        {
            HttpResponseMessage response = App.Get(Clients + action);
            Assert.True(response.IsSuccessStatusCode, action + ": " + (int)response.StatusCode);
            return App.Text(response);
        }

        private static string Csv(string action, params object[] fields)
        {
            var list = new System.Collections.Generic.KeyValuePair<string, string>[fields.Length / 2];
            for (int i = 0; i < list.Length; i++)
            {
                list[i] = App.Field((string)fields[2 * i], fields[2 * i + 1]);
            }
            // Unlike Post, this does not assert the status, and it reads the body as UTF-16.
            return Encoding.Unicode.GetString(App.PostForm(Clients + action, list).Content.ReadAsByteArrayAsync().Result);
        }

        private static string PatchTable(int group, params object[] filter)
        {
            // These defaults list every patch of the group and its subgroups. -1 leaves severity,
            // restart and EULA unfiltered, and category 0 accepts any category.
            var fields = new System.Collections.Generic.Dictionary<string, object> { { "GroupId", group }, { "SeverityId", -1 }, { "RestartRequiredId", -1 },
                { "PatchCategoryId", 0 }, { "EulaStatusId", -1 }, { "ShowSubGroupPatches", true }, { "GetCount", true }, { "PageNumber", 1 } };
            for (int i = 0; i < filter.Length; i += 2)
            {
                // Caller pairs overwrite defaults with the same key, or add new keys such as
                // OrderBy.
                fields[(string)filter[i]] = filter[i + 1];
            }
            var all = new System.Collections.Generic.List<object>();
            foreach (var field in fields)
            {
                all.Add(field.Key);
                all.Add(field.Value);
            }
            return Post("PatchInstallTable", all.ToArray());
        }

        [Fact]
        public void PatchModuleOpens()
        {
            Assert.Contains("href=\"/Clients.aspx/PatchInstall\"", Get("Patch"));
        }

        [Fact]
        public void PatchesForInstallAreListedSuggestedAndExported()
        {
            string id = App.NewId("patchlist");
            int category = Insert("INSERT INTO pm_patch_categories_master(category_guid, category_name) VALUES(@p0, @p0)", id);
            int group = AddGroup(id, 0);
            int sub = AddGroup(id + "-sub", group);
            int client = AddClient(id + "-pc", sub);
            int patch = AddPatch(id, 3, 1, id, false);
            // The patch is scanned only on a subgroup client, so the top group's grid finds it
            // through ShowSubGroupPatches.
            Scan(client, patch);

            Assert.Contains("<option value=\"" + category + "\">" + id + "</option>", Get("PatchInstall"));
            string groups = Post("PatchInstallGroupInfo", "GroupId", group);
            // The group info JSON lists the direct subgroups with their parent id, a SubGroups
            // value of 0 for this leaf, and the policy name.
            Assert.Contains("\"GroupId\":" + sub + ",\"GroupName\":\"" + id + "-sub\",\"SubGroups\":0,\"ParentGroupId\":" + group, groups);
            Assert.Contains("\"PolicyName\":\"" + id + "-sub-policy\"", groups);

            string table = PatchTable(group);
            Assert.Contains("Records Found: 1", table);
            // Severity 3 shows as Critical, and the download size shows as "100 MB".
            Assert.Contains(">" + id + " title</a></td><td>app-" + id + "</td><td>" + id + "</td><td>Critical</td><td>100 MB</td><td></td><td>1</td>", table);
            // Both lookups search on the id minus its first four characters, so they must match on
            // a substring.
            Assert.Contains("<li>app-" + id + "</li>", Post("FindPatchApplications", "applicationName", id.Substring(4)));
            Assert.Contains("<li>" + id + "</li>", Post("FindKbIdBulletinId", "strSearch", id.Substring(4)));

            // The export echoes the group name in its header and writes the same grid row as
            // quoted, tab-separated fields.
            string csv = Csv("PatchInstallTableExportCSV", "GroupId", group, "GroupName", id, "SeverityId", -1, "RestartRequiredId", -1, "EulaStatusId", -1,
                "ShowSubGroupPatches", true, "TotalCount", 1, "LoggedInUser", "admin", "ProductType", 1, "Severity", "All");
            Assert.Contains("\"Group\"\t\"" + id + "\"", csv);
            Assert.Contains("\"" + id + " title\"\t\"app-" + id + "\"\t\"" + id + "\"\t\"Critical\"\t\"100 MB\"\t\"\"\t\"1\"", csv);
        }

        [Fact]
        public void PatchDetailsShowThePatch()
        {
            string id = App.NewId("patchinfo");
            // Severity 2 is expected as Important, and eula_accepted 1 as Accepted.
            int patch = AddPatch(id, 2, 0, "Security Updates", true, 1);

            string page = Get("PatchDetails?patchId=" + patch);

            Assert.Contains("<h1>" + id + " title</h1>", page);
            Assert.Contains("<td>MS-" + id + "</td>", page);
            Assert.Contains("<th>Severity</th><td>Important</td>", page);
            Assert.Contains("<th>EULA Status</th><td>Accepted</td>", page);
            Assert.Contains("<td>100 MB</td>", page);
        }

        [Fact]
        public void LicenceAgreementsAreListedFetchedOnceAndAnswered()
        {
            string id = App.NewId("eula");
            string pms = App.NewId("pms");
            App.Exec("INSERT INTO pm_server_info(pm_server_guid, pm_server, pm_server_name, port, ssl_enable) VALUES(@p0, '127.0.0.1', @p0, 8091, 0)", pms);
            int client = AddClient(id + "-pc", 0);
            int first = AddPatch(id + "a", 3, 0, "", true);
            int second = AddPatch(id + "b", 3, 0, "", true, 1);
            App.Exec("UPDATE pm_patch_master SET eula_url=CONCAT('http://pms.example', @p1) WHERE patch_id=@p0", first, "/eula/windows-updates.txt");
            App.Exec("UPDATE pm_patch_master SET eula_url=CONCAT('http://pms.example', @p1) WHERE patch_id=@p0", second, "/eula/" + id + ".txt");
            Scan(client, first, pms);
            // Both patches need a EULA and are scanned against the same server. The first points
            // at text the server holds; the second points at text it lacks.
            Scan(client, second, pms);

            Assert.Contains("<p>1</p>", Get("PatchEULAList?sendDownloadRequest=1"));
            // Patch ids are passed as one string, each id followed by "$". Each row shows its own
            // acceptance state.
            string list = Post("PatchEULAListTable", "eulaNotAcceptedPatchIds", first + "$" + second + "$");
            Assert.Contains(">" + id + "a title</a></td><td>Not Accepted</td>", list);
            Assert.Contains(">" + id + "b title</a></td><td>Accepted</td>", list);

            // The first view fetches the text from the patch server and stores it; later views read it back.
            string text = "MICROSOFT SOFTWARE SUPPLEMENTAL LICENSE TERMS.";
            Assert.Contains("<pre>" + text, Get("PatchEULA?patchId=" + first));
            string stored = (string)App.Scalar("SELECT eula_agreement FROM pm_patch_master WHERE patch_id=@p0 AND eula_downloaded=1", first);
            Assert.StartsWith(text, stored);
            Assert.EndsWith("original licence's terms apply.", stored);
            // A text the server does not have is not stored, so it is asked for again next time.
            Assert.Contains("<pre></pre>", Get("PatchEULA?patchId=" + second));
            Assert.Equal(0, Convert.ToInt32(App.Scalar("SELECT eula_downloaded FROM pm_patch_master WHERE patch_id=@p0", second)));
            // After the server is set to status 3, the first patch's text still shows, because it
            // now comes from eula_agreement.
            App.Exec("UPDATE pm_server_info SET status=3 WHERE pm_server_guid=@p0", pms);
            Assert.Contains("<pre>" + text, Get("PatchEULA?patchId=" + first));

            // Accepting answers "1" and writes eula_accepted 1.
            Assert.Equal("1", Post("AcceptDenyEula", "patchId", first, "eulaStatus", 1));
            Assert.Equal(1, Convert.ToInt32(App.Scalar("SELECT eula_accepted FROM pm_patch_master WHERE patch_id=@p0", first)));
        }

        [Fact]
        public void AffectedEndpointsAreListedFoundExportedAndChosen()
        {
            string id = App.NewId("affected");
            int group = AddGroup(id, 0);
            string pms = App.NewId("pms");
            App.Exec("INSERT INTO pm_server_info(pm_server_guid, pm_server, pm_server_name, port) VALUES(@p0, '127.0.0.1', @p0, 8091)", pms);
            int patch = AddPatch(id, 1, 2, "", false);
            int one = AddClient(id + "_one", group);
            int two = AddClient(id + "-two", group);
            Scan(one, patch, pms);
            // The second client's scan gets installation status 7, and the next line adds error
            // code 5023. The test later expects both to render as the failure text.
            Scan(two, patch, pms, 7);
            App.Exec("UPDATE pm_patch_scan_fact SET status_error_code=5023 WHERE client_id=@p0", two);
            App.Exec("INSERT INTO pm_patch_download_status_dim(patch_id, pmserver_id, download_status) VALUES(@p0, @p1, 1)", patch, pms);

            Assert.Contains("<h1>" + id + " title</h1>", Get("PatchInstallAffectedEndpoints?patchId=" + patch + "&groupId=" + group + "&recordCount=2&patchTitle=" + id + "+title&restartRequired=-1&showSubGroupPatches=true&computerName="));
            string table = Post("PatchInstallAffectedEndpointsTable", "PatchId", patch, "GroupId", group, "TotalCount", 2, "RestartRequiredId", -1, "ShowSubGroupPatches", true);
            Assert.Contains("<td>" + id + "_one</td><td>corp</td><td>" + id + "</td>", table);
            // The second client's row shows restart value 2 as "May Require", and status 7 with
            // code 5023 as the failure text.
            Assert.Contains("<td>" + pms + "</td><td>May Require</td><td>Yes</td><td>Patch Install Failed(Insufficient Disk Space to Install the Patch)</td>", table);

            string csv = Csv("PatchInstallAffectedEndpointsTableExportCSV", "PatchId", patch, "GroupId", group, "TotalCount", 2, "RestartRequiredId", -1,
                "ShowSubGroupPatches", true, "LoggedInUser", "admin", "ProductType", 1, "PatchTitle", id);
            Assert.Contains("\"" + id + "-two\"\t\"corp\"\t\"" + id + "\"", csv);
            Assert.Contains("\"Patch Install Failed(Insufficient Disk Space to Install the Patch)\"", csv);

            // The term matches both clients, but only the first is expected in the suggestions.
            string found = Post("FindAffectedClients", "computerNameIp", id, "patchId", patch, "computerName", id + "_one");
            Assert.Contains("<li>" + id + "_one</li>", found);
            Assert.DoesNotContain(id + "-two", found);

            // One post both unselects client one and selects client two, setting
            // is_client_selected4installation to 0 and 1.
            Assert.Equal("1", Post("PatchInstallAddRemoveAffectedEndpoints", "allUnSelectedClientIds", one, "allSelectedClientIds", two, "patchId", patch));
            Assert.Equal(0, Convert.ToInt32(App.Scalar("SELECT is_client_selected4installation FROM pm_patch_scan_fact WHERE client_id=@p0", one)));
            Assert.Equal(1, Convert.ToInt32(App.Scalar("SELECT is_client_selected4installation FROM pm_patch_scan_fact WHERE client_id=@p0", two)));
        }

        [Fact]
        public void AutomaticRestartIsStoredAndShown()
        {
            // Each change answers "1", and the settings page marks the stored value as selected.
            Assert.Equal("1", Post("PatchAutoRestartSystem", "autoRestartSystem", 1));
            Assert.Contains("<option value=\"1\" selected=\"selected\">", Get("SystemRestartSetting"));
            Assert.Equal("1", Post("PatchAutoRestartSystem", "autoRestartSystem", 0));
            Assert.Contains("<option value=\"0\" selected=\"selected\">", Get("SystemRestartSetting"));
            // After both posts the settings table holds one row.
            Assert.Equal(1L, Convert.ToInt64(App.Scalar("SELECT COUNT(*) FROM pm_patch_od_install_settings")));
        }

        [Fact]
        public void EndpointsAreAddedToAndRemovedFromTheExclusionList()
        {
            string id = App.NewId("exclusion");
            int group = AddGroup(id, 0);
            int one = AddClient(id + "-one", group);
            int two = AddClient(id + "-two", group);

            // Search suggestions list each client as an li element whose value is the client id.
            Assert.Contains("<li value=\"" + one + "\">" + id + "-one</li>", Post("FindClients", "computerNameIp", id, "searchInIp", true));
            Assert.Equal("1", Post("AddEndpointInExclusionList", "ClientId", one, "excludeClient", true));
            Assert.Equal("1", Post("AddMultipleEndpointFromExclusionList", "allSelectedclientGuids", id + "-two", "excludeClient", false));
            // Excluding client one by id yields status 1536, while the guid-based post with
            // excludeClient false yields 512 for client two.
            Assert.Equal(1536, Convert.ToInt32(App.Scalar("SELECT client_status FROM client_master WHERE client_id=@p0", one)));
            Assert.Equal(512, Convert.ToInt32(App.Scalar("SELECT client_status FROM client_master WHERE client_id=@p0", two)));
            Assert.Contains("<td>" + id + "-two</td><td>corp</td><td>" + id + " (" + id + "-policy)</td>", Post("PatchInstallExclusionListTable"));

            Post("ApplyExclusionSettings", "ExcludeBelowEndpoints", true, "ExcludeEndpointsServerOs", false);
            Assert.Contains("name=\"ExcludeBelowEndpoints\" value=\"true\" checked=\"checked\"", Get("PatchInstallExclusionList"));
            // Turning ExcludeBelowEndpoints on moves client two from 512 to 1536, and turning it
            // off brings back 512.
            Assert.Equal(1536, Convert.ToInt32(App.Scalar("SELECT client_status FROM client_master WHERE client_id=@p0", two)));
            Post("ApplyExclusionSettings", "ExcludeBelowEndpoints", false, "ExcludeEndpointsServerOs", false);
            Assert.Equal(512, Convert.ToInt32(App.Scalar("SELECT client_status FROM client_master WHERE client_id=@p0", two)));

            // Removal takes repeated allSelectedClientIds fields, answers the count 2, and returns
            // both statuses to 0.
            Assert.Equal("2", Post("RemoveEndpointFromExclusionList", "allSelectedClientIds", one, "allSelectedClientIds", two));
            Assert.Equal(0L, Convert.ToInt64(App.Scalar("SELECT SUM(client_status) FROM client_master WHERE client_id IN (@p0, @p1)", one, two)));
            Assert.DoesNotContain(id, Post("PatchInstallExclusionListTable"));
        }

        [Fact]
        public void PatchTableFiltersByEachField()
        {
            string id = App.NewId("rule");
            App.Exec("INSERT INTO pm_patch_categories_master(category_guid, category_name) VALUES(@p0, @p0)", id);
            int category = Convert.ToInt32(App.Scalar("SELECT category_id FROM pm_patch_categories_master WHERE category_guid=@p0", id));
            int group = AddGroup(id, 0);
            int sub = AddGroup(id + "-sub", group);
            int top = AddClient(id + "-top", group);
            int below = AddClient(id + "-below", sub);
            int deleted = AddClient(id + "-deleted", group, 8);
            int a = AddPatch(id + "A", 3, 1, id, false);
            int b = AddPatch(id + "B", 0, 0, "other", true);
            int installed = AddPatch(id + "I", 3, 1, id, false);
            int gone = AddPatch(id + "D", 3, 1, id, false);
            Scan(top, a);
            Scan(below, b);
            Scan(top, installed, "", 8);
            Scan(deleted, gone);

            // Reduces a grid to the letters of the patches it shows, for example "AB" when both
            // titles appear.
            Func<string, string> shown = table => (table.Contains(id + "A title") ? "A" : "") + (table.Contains(id + "B title") ? "B" : "");
            string all = PatchTable(group);
            Assert.Contains("Records Found: 2", all);
            Assert.Equal("AB", shown(all));
            Assert.DoesNotContain(id + "I title", all);
            Assert.DoesNotContain(id + "D title", all);
            Assert.Equal("A", shown(PatchTable(group, "ShowSubGroupPatches", false)));
            Assert.Equal("B", shown(PatchTable(sub)));
            Assert.Equal("B", shown(PatchTable(group, "SeverityId", 0)));
            Assert.Equal("A", shown(PatchTable(group, "RestartRequiredId", 1)));
            Assert.Equal("A", shown(PatchTable(group, "PatchCategoryId", category)));
            Assert.Equal("B", shown(PatchTable(group, "EulaStatusId", 0)));
            Assert.Equal("A", shown(PatchTable(group, "EulaStatusId", 1)));
            Assert.Equal("B", shown(PatchTable(group, "Application", "app-" + id + "B")));
            Assert.Equal("A", shown(PatchTable(group, "SearchPatchByKbIdBulletinId", "MS-" + id + "A")));
            Assert.Equal("B", shown(PatchTable(group, "ComputerName", id + "-below")));
            // The deleted client's name finds nothing, even though its patch was scanned.
            Assert.Contains("Records Found: 0", PatchTable(group, "ComputerName", id + "-deleted"));

            string sorted = PatchTable(group, "OrderBy", "patch_title", "Order", "DESC");
            // Sorting descending by title must put B before A.
            Assert.True(sorted.IndexOf(id + "B title") < sorted.IndexOf(id + "A title"));
        }

        [Fact]
        public void AcceptedAndDeniedLicencesMoveThePatchBetweenEulaFilters()
        {
            string id = App.NewId("eula");
            int group = AddGroup(id, 0);
            int patch = AddPatch(id, 3, 0, "", true);
            Scan(AddClient(id + "-pc", group), patch);

            Post("AcceptDenyEula", "patchId", patch, "eulaStatus", 1);
            Assert.Contains(id + " title", PatchTable(group, "EulaStatusId", 1));
            Assert.DoesNotContain(id + " title", PatchTable(group, "EulaStatusId", 0));
            Assert.Contains("<td>Accepted</td><td>1</td>", PatchTable(group));

            // Denying after accepting moves the patch back to filter 0, and the EULA page then
            // reports Not Accepted.
            Post("AcceptDenyEula", "patchId", patch, "eulaStatus", 0);
            Assert.Contains(id + " title", PatchTable(group, "EulaStatusId", 0));
            Assert.DoesNotContain(id + " title", PatchTable(group, "EulaStatusId", 1));
            Assert.Contains("<p>EULA Status: Not Accepted</p>", Get("PatchEULA?patchId=" + patch));
        }

        [Fact]
        public void ExcludedEndpointCannotBeChosenAndIsNoLongerOffered()
        {
            string id = App.NewId("excl");
            int group = AddGroup(id, 0);
            int patch = AddPatch(id, 3, 0, "", false);
            int client = AddClient(id + "-pc", group);
            int server = AddClient(id + "-srv", group);
            // The clientos row marks the second client as a server OS by its guid, which equals
            // its name.
            App.Exec("INSERT INTO clientos(guid, IS_SERVER_OS) VALUES(@p0, 1)", id + "-srv");
            Scan(client, patch);

            Post("AddEndpointInExclusionList", "ClientId", client, "excludeClient", true);

            Assert.DoesNotContain(id + "-pc", Post("FindClients", "computerNameIp", id, "searchInIp", true));
            string table = Post("PatchInstallAffectedEndpointsTable", "PatchId", patch, "GroupId", group, "TotalCount", 1, "RestartRequiredId", -1, "ShowSubGroupPatches", true);
            // The excluded client stays in the affected table, but it is checked and disabled, and
            // no unselect input is rendered for it.
            Assert.Contains("value=\"" + client + "\" checked=\"checked\" disabled=\"disabled\"", table);
            Assert.DoesNotContain("name=\"allUnSelectedClientIds\" value=\"" + client + "\"", table);

            // Clearing the server-OS exclusion leaves a server that was not excluded as it was.
            Post("ApplyExclusionSettings", "ExcludeBelowEndpoints", true, "ExcludeEndpointsServerOs", false);
            // The server client's status stays 0 after the settings post.
            Assert.Equal(0, Convert.ToInt32(App.Scalar("SELECT client_status FROM client_master WHERE client_id=@p0", server)));
            Post("ApplyExclusionSettings", "ExcludeBelowEndpoints", false, "ExcludeEndpointsServerOs", false);
            Post("RemoveEndpointFromExclusionList", "allSelectedClientIds", client);
            // Once removed from the list, the client is offered by search again.
            Assert.Contains(id + "-pc", Post("FindClients", "computerNameIp", id, "searchInIp", true));
        }
    }
}
