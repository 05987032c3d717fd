/*
 * Tests the patch-catalogue sync started by posting a server guid to NotifyPatchSyncApi, after
 * which the app fetches from that server in the background. Tests poll last_sync_status in
 * pm_server_info: 1 while a sync runs, 2 once it completed, and back to 0 when it ends without
 * completing. The first test compares each synced table and both anchors against the JSON
 * catalogue the patch server serves, then syncs again to check nothing is duplicated. The others
 * check refusals, which use result codes 1, 8001 and 8002, and how a sync ends when its server
 * stalls or sends no metadata. Those use a TcpListener that never answers and an HttpListener with
 * fixed replies.
 */
using epswebapp.Resources;
using epswebapp.Tests.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// The patch-catalogue sync the patch management server asks for, against the stand-in
    /// stubs/pms_stub.py on 127.0.0.1:8091 and its catalogue.
    /// </summary>
    public class PatchSyncTests
    {
        /// <summary>
        /// Finds the catalogue file by walking up from the test binaries' directory.
        /// </summary>
        private static JObject Catalogue()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "pms_catalogue.json")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return JObject.Parse(File.ReadAllText(Path.Combine(dir, "stubs", "pms_catalogue.json")));
        }

        private static string AddServer(int port, int status)
        {
            string guid = App.NewId("pms");
            // port lets a test point the app at its own listener instead of the patch server on
            // 8091.
            App.Exec("INSERT INTO pm_server_info(pm_server_guid, pm_server, port, ssl_enable, status) VALUES(@p0, '127.0.0.1', @p1, 0, @p2)", guid, port, status);
            return guid;
        }

        private static string Notify(string body)
        {
            return App.Text(App.PostJson("/api/NotifyPatchSyncApi.aspx", body));
        }

        // Starts a sync (the previous one may still be closing its named event) and waits until it is done.
        private static void Sync(string server)
        {
            // The status is reset to 0 first, so the wait below cannot end on a 2 left by an
            // earlier sync.
            App.Exec("UPDATE pm_server_info SET last_sync_status=0 WHERE pm_server_guid=@p0", server);
            string answer = Notify("\"" + server + "\"");
            // 8002 means a sync is still running; it is retried every 100 ms for up to 50 tries,
            // about 5 seconds.
            for (int i = 0; answer == "8002" && i < 50; i++)
            {
                Thread.Sleep(100);
                answer = Notify("\"" + server + "\"");
            }
            Assert.Equal("0", answer);
            // Polls up to 600 times at 100 ms, about a minute, for status 2, without asserting;
            // callers check the status themselves.
            for (int i = 0; Convert.ToInt32(App.Scalar("SELECT last_sync_status FROM pm_server_info WHERE pm_server_guid=@p0", server)) != 2 && i < 600; i++)
            {
                Thread.Sleep(100);
            }
        }

        private static int Status(string server)
        {
            return Convert.ToInt32(App.Scalar("SELECT last_sync_status FROM pm_server_info WHERE pm_server_guid=@p0", server));
        }

        private static void WaitWhile(string server, int status)
        {
            // Polls every 100 ms while the status still equals the given value, giving up without
            // failing after 100 tries, about 10 seconds.
            for (int i = 0; Status(server) == status && i < 100; i++)
            {
                Thread.Sleep(100);
            }
        }

        private static string Anchor(IEnumerable<JToken> items)
        {
            // The expected anchor for a set of items is the largest Changed value among them, as
            // text.
            return items.Max(item => (int)item["Changed"]).ToString();
        }

        [Fact]
        public void SyncStoresTheCatalogueOfTheServerOnceAndSavesItsAnchors()
        {
            JObject catalogue = Catalogue();
            string guids = string.Join(",", catalogue["Patches"].Select(p => (string)p["UpdateId"]["updateID"]));
            // The catalogue's patches are deleted first, so the sync has to insert them.
            App.Exec("DELETE FROM pm_patch_master WHERE FIND_IN_SET(patch_guid, @p0)", guids);
            string server = AddServer(8091, 0);
            // Log ids above this mark are the entries written during this test.
            long lastLog = Convert.ToInt64(App.Scalar("SELECT IFNULL(MAX(log_id), 0) FROM event_log"));

            Sync(server);

            Assert.Equal(2, Convert.ToInt32(App.Scalar("SELECT last_sync_status FROM pm_server_info WHERE pm_server_guid=@p0", server)));
            foreach (JToken category in catalogue["Categories"])
                Assert.Equal((string)category["CatName"], App.Scalar("SELECT category_name FROM pm_patch_categories_master WHERE category_guid=@p0", (string)category["CatID"]));
            foreach (JToken product in catalogue["Products"])
                Assert.Equal(product["ProdName"] + "|" + product["ParentID"] + "|" + product["ProdType"], App.Scalar("SELECT CONCAT_WS('|', product_name, parent_guid, product_type) FROM pm_products WHERE product_guid=@p0", (string)product["ProdID"]));
            foreach (JToken language in catalogue["Languages"])
                Assert.Equal((string)language["LangName"], App.Scalar("SELECT language FROM pm_languages WHERE language_id=@p0", (string)language["LangID"]));
            foreach (JToken p in catalogue["Patches"])
            {
                // Fields are in column order. Only the first classification, application and
                // family are stored, superseded and superseding titles are joined by newlines, the
                // EULA flag becomes 1 or 0, and CVE ids are joined by commas.
                string expected = string.Join("|", p["Title"], p["Desc"], p["Classifications"][0], p["Severity"], p["KBID"], p["Applications"][0], p["AppFamily"][0],
                    p["BulletinId"], p["Vendor"], string.Join("\n", p["Superseded"].Select(s => (string)s["Title"])), string.Join("\n", p["Superseding"].Select(s => (string)s["Title"])),
                    p["ReferenceUrl"], (bool)p["EulaRequired"] ? 1 : 0, p["EulaURL"], p["MaxDownloadSize"], string.Join(",", p["CVEIDs"].Select(c => (string)c)));
                Assert.Equal(expected, App.Scalar("SELECT CONCAT_WS('|', patch_title, patch_desc, category, severity_id, kb_article_no, application_name, application_family, bulletin_id, vendor, superseded, superseding, ref_links, eula_accept_required, eula_url, max_download_size, vulnerabilities_targeted) FROM pm_patch_master WHERE patch_guid=@p0 AND patch_revision=@p1",
                    (string)p["UpdateId"]["updateID"], (int)p["UpdateId"]["revisionNumber"]));
            }
            // The filter anchor covers categories, products and languages together; the sync
            // anchor covers only the patches.
            Assert.Equal(Anchor(catalogue["Categories"].Concat(catalogue["Products"]).Concat(catalogue["Languages"])), App.Scalar("SELECT filter_anchor FROM pm_server_info WHERE pm_server_guid=@p0", server));
            Assert.Equal(Anchor(catalogue["Patches"]), App.Scalar("SELECT sync_anchor FROM pm_server_info WHERE pm_server_guid=@p0", server));
            // The log must hold exactly one new entry: the completion message with log type 1.
            Assert.Equal(Common.EPSPatchSyncCompleted + "|1", App.Scalar("SELECT GROUP_CONCAT(CONCAT_WS('|', message, log_type)) FROM event_log WHERE log_id > @p0", lastLog));

            string patchIds = (string)App.Scalar("SELECT GROUP_CONCAT(patch_id ORDER BY patch_id) FROM pm_patch_master WHERE FIND_IN_SET(patch_guid, @p0)", guids);
            Sync(server);

            Assert.Equal(2, Convert.ToInt32(App.Scalar("SELECT last_sync_status FROM pm_server_info WHERE pm_server_guid=@p0", server)));
            // The second sync keeps the same patch ids, so no patch row was replaced or added.
            Assert.Equal(patchIds, App.Scalar("SELECT GROUP_CONCAT(patch_id ORDER BY patch_id) FROM pm_patch_master WHERE FIND_IN_SET(patch_guid, @p0)", guids));
            // The second sync writes no further event log entry.
            Assert.Equal(1L, Convert.ToInt64(App.Scalar("SELECT COUNT(*) FROM event_log WHERE log_id > @p0", lastLog)));
        }

        [Fact]
        public void SyncIsRefusedWithoutAnIdOrForAnUnknownOrRemovedServer()
        {
            string removed = AddServer(8091, 3);

            // An empty string or JSON null as the id answers 1.
            Assert.Equal("1", Notify("\"\""));
            Assert.Equal("1", Notify("null"));
            Assert.Equal("8001", Notify("\"" + App.NewId("unknown") + "\""));
            // A status-3 server is refused like an unknown one, and its status stays 0.
            Assert.Equal("8001", Notify("\"" + removed + "\""));
            Assert.Equal(0, Convert.ToInt32(App.Scalar("SELECT last_sync_status FROM pm_server_info WHERE pm_server_guid=@p0", removed)));
            // A GET starts nothing and answers 0.
            Assert.Equal("0", App.Text(App.Get("/api/NotifyPatchSyncApi.aspx")));
        }

        [Fact]
        public void SyncIsRefusedWhileOneIsRunningForTheServer()
        {
            // A server that takes the connection and never answers keeps the first sync running.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            string server;
            try
            {
                // The listener is never accepted from, so the app's request connects but gets no
                // reply.
                server = AddServer(((IPEndPoint)silent.LocalEndpoint).Port, 0);

                Assert.Equal("0", Notify("\"" + server + "\""));
                // A second request while the first is running answers 8002.
                Assert.Equal("8002", Notify("\"" + server + "\""));
                // Waits for the sync to mark itself as running before the listener is stopped.
                WaitWhile(server, 0);
            }
            finally
            {
                silent.Stop();
            }

            // The server gone, the sync ends: it no longer shows as running, and the next one may start.
            WaitWhile(server, 1);
            Assert.Equal(0, Status(server));
            string answer = Notify("\"" + server + "\"");
            // Retried as in Sync, since 8002 can still come back for a moment after the status
            // drops.
            for (int i = 0; answer == "8002" && i < 50; i++)
            {
                Thread.Sleep(100);
                answer = Notify("\"" + server + "\"");
            }
            Assert.Equal("0", answer);
        }

        [Fact]
        public void SyncEndsWithoutSavingTheAnchorWhenTheServerSendsNoMetadata()
        {
            // Binding to port 0 and releasing it yields a free port for the HttpListener.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // A server that lists one new patch but sends no metadata for it.
            HttpListener pms = new HttpListener();
            pms.Prefixes.Add("http://127.0.0.1:" + port + "/");
            pms.Start();
            // Set once the app has asked for metadata, so the test knows the sync reached that
            // step.
            ManualResetEvent asked = new ManualResetEvent(false);
            new Thread(() =>
            {
                try
                {
                    // The loop ends when pms.Stop makes GetContext throw, which the empty catch
                    // ends quietly.
                    while (true)
                    {
                        HttpListenerContext call = pms.GetContext();
                        string path = call.Request.Url.AbsolutePath;
                        // GetPatchIdList returns one new id with anchor 9, GetPatchMetadata
                        // returns an empty array, and any other path returns an empty anchor.
                        byte[] data = Encoding.UTF8.GetBytes(path.EndsWith("GetPatchIdList") ? "{\"UpdateIds\":[{\"updateID\":\"" + Guid.NewGuid() + "\",\"revisionNumber\":1}],\"NewAnchor\":\"9\",\"MaxUpdatesPerRequest\":2}"
                            : path.EndsWith("GetPatchMetadata") ? "[]" : "{\"Anchor\":\"\"}");
                        call.Response.OutputStream.Write(data, 0, data.Length);
                        call.Response.Close();
                        if (path.EndsWith("GetPatchMetadata"))
                        {
                            asked.Set();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }).Start();
            try
            {
                string server = AddServer(port, 0);

                Assert.Equal("0", Notify("\"" + server + "\""));
                Assert.True(asked.WaitOne(10000));
                // The sync must leave the running status and return to 0 without saving anchor 9.
                WaitWhile(server, 1);
                Assert.Equal(0, Status(server));
                Assert.NotEqual("9", App.Scalar("SELECT sync_anchor FROM pm_server_info WHERE pm_server_guid=@p0", server));
            }
            finally
            {
                pms.Stop();
            }
        }
    }
}
