/*
 * Drives patch installation end to end through the app, its database, a patch management server
 * and the console's CGI server, both reached over HTTP. Helpers seed MySQL rows for servers,
 * patches and endpoint scan rows, keyed by fresh ids from App.NewId. The results are read back as
 * slash-joined strings, and Installs reads the CGI server's log of install requests. Tests post
 * the Clients.aspx actions in the order PreInstall, StartDownload, StartInstall, or post download
 * reports to NotifyPatchDownloadApi. They then check how installation status, download status and
 * install requests change for each endpoint.
 */
using epswebapp.Tests.Support;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// Installing patches: the download through the patch management server (stubs/pms_stub.py), its
    /// download callback, and the install request to the console's CGI server (stubs/console_cgi.py).
    /// </summary>
    public class PatchInstallTests
    {
        /// <summary>
        /// The installrequests query on this CGI address returns every install request the console
        /// has received so far.
        /// </summary>
        private const string Cgi = "http://127.0.0.1:8090/cgi/clntmngr.cgi";
        /// <summary>
        /// One client shared by every Installs call, which blocks on its result.
        /// </summary>
        private static readonly HttpClient cgiClient = new HttpClient();

        private static int Insert(string sql, params object[] values)
        {
            // LAST_INSERT_ID is appended to the same command, so the new auto-increment id comes
            // back from the statement that inserted the row.
            return Convert.ToInt32(App.Scalar(sql + "; SELECT LAST_INSERT_ID()", values));
        }

        private static string AddServer(int status)
        {
            string guid = App.NewId("pms");
            // The server's name is its guid, and it is reached on port 8091 without SSL. status is
            // varied by the tests: 0 is served, while 3 and 4 are refused or failed below.
            App.Exec("INSERT INTO pm_server_info(pm_server_guid, pm_server, pm_server_name, port, ssl_enable, status) VALUES(@p0, '127.0.0.1', @p0, 8091, 0, @p1)", guid, status);
            return guid;
        }

        private static int AddPatch(string guid, int revision)
        {
            // If a row with this guid and revision already exists, INSERT IGNORE can skip the
            // insert, so the id is looked up afterwards instead of read from LAST_INSERT_ID.
            App.Exec("INSERT IGNORE INTO pm_patch_master(patch_guid, patch_revision, patch_title) VALUES(@p0, @p1, @p0)", guid, revision);
            return Convert.ToInt32(App.Scalar("SELECT patch_id FROM pm_patch_master WHERE patch_guid=@p0 AND patch_revision=@p1", guid, revision));
        }

        // An endpoint missing the patch on the server; returns its guid.
        private static string AddScan(string server, int patch, int installStatus = 0, int scanType = 1, int clientStatus = 0)
        {
            string guid = App.NewId("pc");
            int client = Insert("INSERT INTO client_master(guid, computer_name, client_status) VALUES(@p0, @p0, @p1)", guid, clientStatus);
            // is_patch_selected4installation is set from installStatus > 0, so a row seeded with a
            // non-zero status counts as selected. scanType, 1 by default, is the value Installs
            // later reports for the client.
            App.Exec("INSERT INTO pm_patch_scan_fact(client_id, patch_id, pmserver_id, scan_type, installation_status, is_patch_selected4installation) VALUES(@p0, @p1, @p2, @p3, @p4, @p4 > 0)",
                client, patch, server, scanType, installStatus);
            return guid;
        }

        private static string Status(string client)
        {
            // CONCAT_WS skips NULLs. A row with no error code reads as just the status, such as
            // "1", and one with error 5007 reads as "3/5007".
            return (string)App.Scalar("SELECT CONCAT_WS('/', f.installation_status, f.status_error_code) FROM pm_patch_scan_fact AS f JOIN client_master AS c USING(client_id) WHERE c.guid=@p0", client);
        }

        private static string Downloaded(int patch, string server)
        {
            // The tests expect null when no download row exists for the patch on that server;
            // otherwise the result reads, for example, "0/0" for status 0 and error code 0.
            return (string)App.Scalar("SELECT CONCAT_WS('/', download_status, error_code) FROM pm_patch_download_status_dim WHERE patch_id=@p0 AND pmserver_id=@p1", patch, server);
        }

        // The scan types of every install request the console's CGI server got for the client.
        private static string Installs(string client)
        {
            // The reply is a JSON array of requests, each with a clients array of guid and
            // scantype entries.
            JArray requests = JArray.Parse(cgiClient.GetStringAsync(Cgi + "?req=installrequests").Result);
            // Joins the scantype of each matching entry across all requests. An empty string means
            // the client was never sent for install, and "1,1" would mean it was sent twice.
            return string.Join(",", requests.SelectMany(r => r["clients"]).Where(c => (string)c["guid"] == client).Select(c => (string)c["scantype"]));
        }

        private static void Post(string action, params int[] patchIds)
        {
            // Each patch id becomes its own allSelectedPatchIds field; StartDownload is posted
            // with none.
            HttpResponseMessage response = App.PostForm("/Clients.aspx/" + action, patchIds.Select(id => App.Field("allSelectedPatchIds", id)).ToArray());
            Assert.True(response.IsSuccessStatusCode, action + ": " + (int)response.StatusCode);
        }

        private static string Notify(string body)
        {
            // The response text is the API's result code, such as "0" when the report is accepted.
            return App.Text(App.PostJson("/api/NotifyPatchDownloadApi.aspx", body));
        }

        // A patch the stand-in PMS knows, from its catalogue.
        private static JToken CataloguePatch()
        {
            // Walks up from the test binaries' directory until it finds the folder holding
            // stubs/pms_catalogue.json.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "pms_catalogue.json")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            // The UpdateId object carries the updateID and revisionNumber that the patch server
            // knows.
            return JObject.Parse(File.ReadAllText(Path.Combine(dir, "stubs", "pms_catalogue.json")))["Patches"][0]["UpdateId"];
        }

        [Fact]
        public void SelectedPatchesAreDownloadedThroughThePmsAndSentForInstall()
        {
            string server = AddServer(0);
            JToken known = CataloguePatch();
            int missing = AddPatch((string)known["updateID"], (int)known["revisionNumber"]);
            int ready = AddPatch(Guid.NewGuid().ToString(), 1);
            // ready already has a finished download (status 1) on this server, while missing has
            // no download row.
            App.Exec("INSERT INTO pm_patch_download_status_dim(patch_id, pmserver_id, download_status) VALUES(@p0, @p1, 1)", ready, server);
            string waiting = AddScan(server, missing);
            string installable = AddScan(server, ready);
            // Same patch as waiting, but the client's client_status of 1024 keeps its row out of
            // PreInstall.
            string excluded = AddScan(server, missing, clientStatus: 1024);

            // PreInstall sets status 1 on the scan rows of the posted patches, except the excluded
            // client's row, which stays 0.
            Post("PreInstall", missing, ready);
            Assert.Equal("1", Status(waiting));
            Assert.Equal("1", Status(installable));
            Assert.Equal("0", Status(excluded));

            // Only the patch not downloaded yet is asked for; the PMS takes it, so its endpoint waits on the download.
            Post("StartDownload");
            // The new download row has status 0 and error 0, and the row of the already downloaded
            // patch is left at 1.
            Assert.Equal("2", Status(waiting));
            Assert.Equal("0/0", Downloaded(missing, server));
            Assert.Equal("1", Status(installable));

            // Only the endpoint whose patch is downloaded is sent, with its scan type 1; the
            // waiting and excluded endpoints get no request.
            Post("StartInstall", missing, ready);
            Assert.Equal("1", Installs(installable));
            Assert.Equal("", Installs(waiting));
            Assert.Equal("", Installs(excluded));
        }

        [Fact]
        public void DownloadsReportedByThePmsAreRecordedAndTheirEndpointsSentForInstall()
        {
            string server = AddServer(0);
            int done = AddPatch(Guid.NewGuid().ToString(), 3);
            int failed = AddPatch(Guid.NewGuid().ToString(), 1);
            // Both endpoints start at status 2, waiting on the download. The done patch's row has
            // scan type 2, which its install request must carry.
            string scheduled = AddScan(server, done, 2, 2);
            string waiting = AddScan(server, failed, 2);

            // Error code 0 reports a finished download, and any other code reports a failed one.
            Assert.Equal("0", Notify("{\"PMServerId\":\"" + server + "\",\"Patches\":["
                + "{\"PatchGuid\":\"" + App.Scalar("SELECT patch_guid FROM pm_patch_master WHERE patch_id=@p0", done) + "\",\"RevisionNumber\":3,\"ErrorCode\":0},"
                + "{\"PatchGuid\":\"" + App.Scalar("SELECT patch_guid FROM pm_patch_master WHERE patch_id=@p0", failed) + "\",\"RevisionNumber\":1,\"ErrorCode\":5007}]}"));

            // A download reported with code 0 is stored as 1/0, its waiting endpoint moves to 4
            // and is sent for install. A failed one is stored as 0 with its code, and the endpoint
            // becomes 3 with that code and is not sent.
            Assert.Equal("1/0", Downloaded(done, server));
            Assert.Equal("4", Status(scheduled));
            Assert.Equal("0/5007", Downloaded(failed, server));
            Assert.Equal("3/5007", Status(waiting));
            Assert.Equal("2", Installs(scheduled));
            Assert.Equal("", Installs(waiting));
        }

        [Fact]
        public void DownloadReportIsRefusedWithoutBodyOrPatchesAndFromARemovedServer()
        {
            string removed = AddServer(3);
            int patch = AddPatch(Guid.NewGuid().ToString(), 1);
            string waiting = AddScan(removed, patch, 2);
            string report = "{\"PMServerId\":\"" + removed + "\",\"Patches\":[{\"PatchGuid\":\"" + App.Scalar("SELECT patch_guid FROM pm_patch_master WHERE patch_id=@p0", patch) + "\",\"RevisionNumber\":1,\"ErrorCode\":0}]}";

            // A JSON null body answers 1, a report without Patches answers 2, and an unknown or
            // status-3 server answers 8001. None of these writes a download row or moves the
            // waiting endpoint off 2.
            Assert.Equal("1", Notify("null"));
            Assert.Equal("2", Notify("{\"PMServerId\":\"" + AddServer(0) + "\"}"));
            Assert.Equal("8001", Notify(report.Replace(removed, App.NewId("unknown"))));
            Assert.Equal("8001", Notify(report));
            Assert.Null(Downloaded(patch, removed));
            Assert.Equal("2", Status(waiting));
        }

        [Fact]
        public void PendingInstallsOfUninstalledOrRetiredServersFailWithoutADownloadRequest()
        {
            string uninstalled = AddServer(3);
            string retired = AddServer(4);
            int patch = AddPatch(Guid.NewGuid().ToString(), 1);
            string first = AddScan(uninstalled, patch);
            string second = AddScan(retired, patch);

            Post("PreInstall", patch);
            Post("StartDownload");

            // The pending rows fail with code 10 for the status-3 server and 11 for the status-4
            // one, and no download row is written for either server.
            Assert.Equal("3/10", Status(first));
            Assert.Equal("3/11", Status(second));
            Assert.Null(Downloaded(patch, uninstalled));
            Assert.Null(Downloaded(patch, retired));
        }
    }
}
