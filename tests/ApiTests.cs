/*
 * Drives the Web API callback pages through the shared App test host. Each test seeds rows with
 * App.Exec, posts a JSON body to one callback, and checks the reply text or HTTP status. It then
 * reads the database back with App.Scalar to confirm what the callback wrote. AddServer is the
 * common seeding step: it inserts a patch server row whose status the event and uninstall
 * callbacks consult. Ids come from App.NewId and every query filters on them, so each test looks
 * only at its own rows.
 */
using epswebapp.Resources;
using epswebapp.Tests.Support;
using System;
using System.Net;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// The Web API callbacks of the agents and the patch management server.
    /// </summary>
    public class ApiTests
    {
        /// <summary>
        /// Inserts a patch server row under a fresh guid with the given name and status, and
        /// returns that guid for callers to post as the server id. Status 3 is the value the
        /// uninstall callback writes for reason 1, and the refusal tests seed it directly.
        /// </summary>
        private static string AddServer(string name, int status)
        {
            string guid = App.NewId("pms");
            App.Exec("INSERT INTO pm_server_info(pm_server_guid, pm_server, pm_server_name, port, status) VALUES(@p0, '127.0.0.1', @p1, 8091, @p2)", guid, name, status);
            return guid;
        }

        [Fact]
        public void PolicyStatusIsStored()
        {
            string clientGuid = App.NewId("client");
            // The client guid is spliced into the JSON text by concatenation, so it must not
            // contain quote characters.
            var response = App.PostJson("/api/PolicyApi.aspx", "{\"ClientGUID\":\"" + clientGuid + "\",\"PolicyGUID\":\"policy-7\",\"PolicyStatus\":3}");

            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal(3, Convert.ToInt32(App.Scalar("SELECT policy_status FROM client_policy_status WHERE client_guid=@p0 AND policy_guid='policy-7'", clientGuid)));
            // The same body without ClientGUID is expected to answer with HTTP 500.
            Assert.Equal(HttpStatusCode.InternalServerError, App.PostJson("/api/PolicyApi.aspx", "{\"PolicyGUID\":\"policy-7\",\"PolicyStatus\":3}").StatusCode);
        }

        [Fact]
        public void NewApprovalCycleResetsOnlyThatServersDownloads()
        {
            string server = AddServer("", 0);
            string other = AddServer("", 0);
            // Two servers each get rows with download status 1. Posting one server's guid as a
            // bare JSON string must zero only that server's rows, so the sums come out 0 for it
            // and 1 for the other.
            App.Exec("INSERT INTO pm_patch_download_status_dim(patch_id, pmserver_id, download_status) VALUES(1, @p0, 1), (2, @p0, 1), (1, @p1, 1)", server, other);

            Assert.True(App.PostJson("/api/ChangePatchDownloadStatusApi.aspx", "\"" + server + "\"").IsSuccessStatusCode);

            Assert.Equal(0L, Convert.ToInt64(App.Scalar("SELECT SUM(download_status) FROM pm_patch_download_status_dim WHERE pmserver_id=@p0", server)));
            Assert.Equal(1L, Convert.ToInt64(App.Scalar("SELECT SUM(download_status) FROM pm_patch_download_status_dim WHERE pmserver_id=@p0", other)));
            // A GET to the same page returns a fixed JSON string, which is asserted verbatim.
            Assert.Equal("\"Hello Alex\"", App.Text(App.Get("/api/ChangePatchDownloadStatusApi.aspx")));
        }

        [Fact]
        public void PmsEventIsWrittenToTheEventLog()
        {
            string server = AddServer(App.NewId("name"), 0);
            // The name is read back from the table so that the expected message uses exactly the
            // stored value.
            string name = (string)App.Scalar("SELECT pm_server_name FROM pm_server_info WHERE pm_server_guid=@p0", server);

            var response = App.PostJson("/api/NotifyEventApi.aspx", "{\"PMSGuid\":\"" + server + "\",\"IncDateTime\":\"2026-03-04 05:06:07\",\"EventCode\":2,\"ErrorCode\":17}");

            Assert.Equal("0", App.Text(response));
            // Event code 2 is expected to build the message as server name, colon, the
            // PatchSyncFailed text, and then the ErrorCode label with the code in parentheses. The
            // log row is then located by that exact message.
            string message = name + ": " + Common.PatchSyncFailed + "(" + Common.ErrorCode + ": 17)";
            Assert.Equal(2, Convert.ToInt32(App.Scalar("SELECT log_type FROM event_log WHERE message=@p0", message)));
            // log_date holds Unix seconds, and converting it from the session zone to UTC must
            // give back the posted IncDateTime. The callback is therefore expected to read that
            // time as UTC.
            Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), App.Scalar("SELECT CONVERT_TZ(FROM_UNIXTIME(log_date), @@session.time_zone, '+00:00') FROM event_log WHERE message=@p0", message));
        }

        /// <summary>
        /// Each row pairs an event code with the resource whose text forms the message and the
        /// log_type expected for it. Here only code 5 maps to type 2, as code 2 does in the test
        /// above.
        /// </summary>
        [Theory]
        [InlineData(1, "PatchSyncCompleted", 1)]
        [InlineData(3, "ScheduledPatchSyncStart", 1)]
        [InlineData(4, "ScheduledPatchSyncCompleted", 1)]
        [InlineData(5, "ScheduledPatchSyncFailed", 2)]
        public void EventTextAndCategoryFollowTheEventCode(int eventCode, string resourceName, int category)
        {
            string name = App.NewId("name");
            string server = AddServer(name, 0);

            App.PostJson("/api/NotifyEventApi.aspx", "{\"PMSGuid\":\"" + server + "\",\"IncDateTime\":\"2026-03-04 05:06:07\",\"EventCode\":" + eventCode + ",\"ErrorCode\":0}");

            // With ErrorCode 0 no error suffix is expected, so the message is just the name, a
            // colon and the resource text.
            string message = name + ": " + Common.ResourceManager.GetString(resourceName);
            Assert.Equal(category, Convert.ToInt32(App.Scalar("SELECT log_type FROM event_log WHERE message=@p0", message)));
        }

        [Fact]
        public void EventOfAnUnknownOrRemovedServerOrWithoutBodyIsRefused()
        {
            string removed = AddServer("removed", 3);

            // A JSON null body answers "1". A guid missing from pm_server_info, or one whose
            // server has status 3, answers "8001".
            Assert.Equal("1", App.Text(App.PostJson("/api/NotifyEventApi.aspx", "null")));
            Assert.Equal("8001", App.Text(App.PostJson("/api/NotifyEventApi.aspx", "{\"PMSGuid\":\"" + App.NewId("unknown") + "\",\"IncDateTime\":\"2026-03-04 05:06:07\",\"EventCode\":1}")));
            Assert.Equal("8001", App.Text(App.PostJson("/api/NotifyEventApi.aspx", "{\"PMSGuid\":\"" + removed + "\",\"IncDateTime\":\"2026-03-04 05:06:07\",\"EventCode\":1}")));
            // Nothing may be logged for the status 3 server; the check matches on its name prefix.
            Assert.Equal(0L, Convert.ToInt64(App.Scalar("SELECT COUNT(*) FROM event_log WHERE message LIKE 'removed:%'")));
        }

        [Fact]
        public void UninstallAndRetireSetTheServerStatus()
        {
            string uninstalled = AddServer("", 0);
            string retired = AddServer("", 0);

            // Both replies are "0". Reason 1 must set status 3 and reason 2 must set status 4.
            Assert.Equal("0", App.Text(App.PostJson("/api/NotifyPMServerUninstallApi.aspx", "{\"PMServerId\":\"" + uninstalled + "\",\"Reason\":1}")));
            Assert.Equal("0", App.Text(App.PostJson("/api/NotifyPMServerUninstallApi.aspx", "{\"PMServerId\":\"" + retired + "\",\"Reason\":2}")));

            Assert.Equal(3, Convert.ToInt32(App.Scalar("SELECT status FROM pm_server_info WHERE pm_server_guid=@p0", uninstalled)));
            Assert.Equal(4, Convert.ToInt32(App.Scalar("SELECT status FROM pm_server_info WHERE pm_server_guid=@p0", retired)));
        }

        [Fact]
        public void UninstallIsRefusedWithoutAnIdOrForAnUninstalledServer()
        {
            string server = AddServer("", 3);

            // A server already at status 3 is refused with "8001" and keeps status 3 instead of
            // moving to 4.
            Assert.Equal("8001", App.Text(App.PostJson("/api/NotifyPMServerUninstallApi.aspx", "{\"PMServerId\":\"" + server + "\",\"Reason\":2}")));
            Assert.Equal(3, Convert.ToInt32(App.Scalar("SELECT status FROM pm_server_info WHERE pm_server_guid=@p0", server)));
            // An empty id and a null body both answer "1".
            Assert.Equal("1", App.Text(App.PostJson("/api/NotifyPMServerUninstallApi.aspx", "{\"PMServerId\":\"\",\"Reason\":1}")));
            Assert.Equal("1", App.Text(App.PostJson("/api/NotifyPMServerUninstallApi.aspx", "null")));
        }
    }
}
