/*
 * Seeds groups, clients and firewall, Wi-Fi and tune-up rows straight into the database, then
 * calls the report endpoints over HTTP and checks the pages, table rows, chart JSON and CSV
 * exports they return. Each test makes its own group and computer names with App.NewId, and the
 * filters select that group and a single day, so other data in the database does not affect the
 * assertions. Rows turns table HTML into arrays of cell text. Csv decodes an export into lines,
 * which the tests compare with lines built by Line.
 */
using epswebapp.Resources;
using epswebapp.Tests.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// The firewall, Wi-Fi and tune-up reports: pages, tables, chart and CSV exports.
    /// </summary>
    public class FirewallWiFiTuneUpTests
    {
        private static int AddGroup(string name)
        {
            // The insert and LAST_INSERT_ID run as one batch in one call, so the id read back is
            // the new group's; Convert.ToInt32 turns the scalar object into an int.
            return Convert.ToInt32(App.Scalar("INSERT INTO groups(GroupName) VALUES(@p0); SELECT LAST_INSERT_ID()", name));
        }

        private static int AddClient(int groupId, string computerName)
        {
            // Every client gets domain 'dom9', which the report rows later show in their domain
            // column; the guid differs on each call.
            return Convert.ToInt32(App.Scalar("INSERT INTO client_master(guid, computer_name, domain_name, GroupId) VALUES(@p0, @p1, 'dom9', @p2); SELECT LAST_INSERT_ID()",
                App.NewId("guid"), computerName, groupId));
        }

        private static void AddFirewall(int clientId, DateTime date, string localIp)
        {
            // Only the client, time and local IP vary; username, remote IP, protocol, direction
            // and level are fixed, so the expected rows repeat these literal values.
            App.Exec("INSERT INTO firewall_rpt(client_id, incident_date, username, local_ip, remote_ip, protocol, direction, firewall_level) VALUES(@p0, @p1, 'fwuser', @p2, '8.8.8.8', 'TCP', 'Outbound', 'High')",
                clientId, date, localIp);
        }

        private static void AddWiFi(int clientId, DateTime date, string name, int eventId)
        {
            // The event number is stored as given; the Wi-Fi test expects event 1 to show as
            // WiFiEvent_0 and event 2 as WiFiEvent_1.
            App.Exec("INSERT INTO wifi_rpt(client_id, incident_date, username, wifi_name, physical_address, event) VALUES(@p0, @p1, 'wuser', @p2, 'aa:bb:cc', @p3)",
                clientId, date, name, eventId);
        }

        private static void AddTuneUp(int clientId, int? daysAgo)
        {
            // incident_date is the same fixed moment on every row, while last_tuneup is daysAgo
            // days before the database's NOW(); a null daysAgo makes the interval arithmetic NULL,
            // giving a client with no recorded tune-up.
            App.Exec("INSERT INTO tuneup_rpt(client_id, incident_date, last_tuneup) VALUES(@p0, '2026-02-03 04:05:06', NOW() - INTERVAL @p1 DAY)", clientId, daysAgo);
        }

        private static KeyValuePair<string, string>[] Filter(object groupId, string day, params KeyValuePair<string, string>[] more)
        {
            // StartDate and EndDate are the same day, so the reports cover exactly that one day;
            // groupId is an object so that 0, meaning all groups, can be passed as easily as a
            // real id. Extra fields are appended after these three.
            return new[] { App.Field("StartDate", day), App.Field("EndDate", day), App.Field("GroupId", groupId) }.Concat(more).ToArray();
        }

        /// <summary>
        /// The cells of each row of a table view.
        /// </summary>
        private static List<string[]> Rows(HttpResponseMessage response)
        {
            // The status is checked first, so a failing request reports its code rather than an
            // empty row list.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Each <tr> and <td> is matched lazily and without Singleline, so a row or cell must
            // sit on one line of the response. Rows with no <td> cells, such as header rows of
            // <th>, are dropped, and a cell's text keeps any inner markup unchanged.
            return Regex.Matches(App.Text(response), "<tr>(.*?)</tr>").Cast<Match>()
                .Select(m => Regex.Matches(m.Groups[1].Value, "<td>(.*?)</td>").Cast<Match>().Select(c => c.Groups[1].Value).ToArray())
                .Where(cells => cells.Length > 0).ToList();
        }

        /// <summary>
        /// The lines of a CSV export: UTF-16 text starting with a byte order mark.
        /// </summary>
        private static string[] Csv(string action, params KeyValuePair<string, string>[] fields)
        {
            // Every export is requested as user admin with ProductType 3; the group-filter test
            // expects the export to name the product as EndpointSecurity - Sme.
            HttpResponseMessage response = App.PostForm("/Reports.aspx/" + action, fields.Concat(new[] { App.Field("LoggedInUser", "admin"), App.Field("ProductType", 3) }).ToArray());
            // Encoding.Unicode is UTF-16 little-endian, and GetString keeps a leading byte order
            // mark as U+FEFF, which the next line checks for and strips.
            string text = Encoding.Unicode.GetString(response.Content.ReadAsByteArrayAsync().Result);
            Assert.StartsWith("\uFEFF", text);
            // Splits on CRLF or a bare LF and drops empty entries, so a trailing newline or a
            // blank line leaves no empty element.
            return text.Substring(1).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Line(params string[] cells)
        {
            // Builds one export line with each cell in double quotes and the cells joined by tabs:
            // Line("a", "b") gives "a", a tab, then "b". A single argument gives just that quoted
            // cell.
            return "\"" + string.Join("\"\t\"", cells) + "\"";
        }

        [Fact]
        public void FirewallReportPagesCountsAndExportsTheGroupsEvents()
        {
            string groupName = App.NewId("group"), pc = App.NewId("pc");
            int group = AddGroup(groupName);
            int client = AddClient(group, pc);
            // Adds 21 events on 10 Mar 2026 from 12:00 to 12:20, one minute apart; the last part
            // of each local IP is its minute.
            for (int i = 0; i < 21; i++)
            {
                AddFirewall(client, new DateTime(2026, 3, 10, 12, i, 0), "10.1.0." + i);
            }
            // This event falls on the next day, outside the one-day filter, so the totals stay at
            // 21.
            AddFirewall(client, new DateTime(2026, 3, 11, 0, 0, 0), "10.2.0.1");

            Assert.Contains(Common.Firewall, App.Text(App.Get("/Reports.aspx/FirewallMainPage")));
            Assert.Contains(groupName, App.Text(App.Get("/Reports.aspx/Firewall")));
            // GetCount is sent so that page 2 also carries the records-found total.
            var page2 = App.PostForm("/Reports.aspx/FirewallTable", Filter(group, "10 Mar 2026", App.Field("GetCount", true), App.Field("PageNumber", 2)));
            // The trailing "<" pins the number to exactly 21, so a figure such as 210 would not
            // match.
            Assert.Contains(Common.RecordsFound + ": 21<", App.Text(page2));
            // Page 2 holds only one of the 21 rows, so a page holds 20 rows; that row is the 12:00
            // event, so the table lists the newest first.
            string[] oldest = Rows(page2).Single();
            Assert.Equal(new[] { "10 Mar 2026 (12:00:00)", pc, "fwuser", "dom9", "10.1.0.0", "8.8.8.8", "TCP", "Outbound", "High" }, oldest);

            string[] csv = Csv("FirewallTableExportCSV", Filter(group, "10 Mar 2026", App.Field("GroupName", groupName), App.Field("RecordCount", 21)));
            Assert.Equal(Line(Common.FirewallReport), csv[0]);
            Assert.Contains(Line(Common.Group, groupName), csv);
            Assert.Contains(Line(Common.RecordsFound, "21"), csv);
            // The export is not paged: all 21 rows appear, and its first data row is the newest,
            // at 12:20.
            string[] rows = csv.Where(l => l.Contains(pc)).ToArray();
            Assert.Equal(21, rows.Length);
            Assert.Equal(Line("10 Mar 2026 (12:20:00)", pc, "fwuser", "dom9", "10.1.0.20", "8.8.8.8", "TCP", "Outbound", "High"), rows[0]);
        }

        [Fact]
        public void WiFiReportListsAndExportsTheEventsOfTheDays()
        {
            string groupName = App.NewId("group"), pc = App.NewId("pc");
            int group = AddGroup(groupName);
            int client = AddClient(group, pc);
            AddWiFi(client, new DateTime(2026, 4, 2, 8, 0, 0), "HomeNet", 1);
            AddWiFi(client, new DateTime(2026, 4, 2, 9, 30, 0), "CafeNet", 2);
            // This event falls on 3 Apr, outside the 2 Apr filter.
            AddWiFi(client, new DateTime(2026, 4, 3, 9, 30, 0), "Later", 1);

            Assert.Contains(groupName, App.Text(App.Get("/Reports.aspx/WiFi")));
            var table = App.PostForm("/Reports.aspx/WiFiTable", Filter(group, "02 Apr 2026", App.Field("GetCount", true), App.Field("PageNumber", 1)));
            Assert.Contains(Common.RecordsFound + ": 2<", App.Text(table));
            // The table holds exactly these two rows, newest first, and the export's data lines
            // repeat them in the same order.
            var expected = new[]
            {
                new[] { "02 Apr 2026 (09:30:00)", pc, "wuser", "dom9", "CafeNet", "aa:bb:cc", Common.WiFiEvent_1 },
                new[] { "02 Apr 2026 (08:00:00)", pc, "wuser", "dom9", "HomeNet", "aa:bb:cc", Common.WiFiEvent_0 }
            };
            Assert.Equal(expected, Rows(table));

            string[] csv = Csv("WiFiTableExportCSV", Filter(group, "02 Apr 2026", App.Field("GroupName", groupName), App.Field("RecordCount", 2)));
            Assert.Equal(Line(Common.MonitorWiFiNetworkReport), csv[0]);
            Assert.Equal(expected.Select(r => Line(r)), csv.Where(l => l.Contains(pc)));
        }

        [Fact]
        public void TuneUpReportChartsListsAndExportsTheGroupsClients()
        {
            string groupName = App.NewId("group"), recent = App.NewId("pc"), older = App.NewId("pc"), never = App.NewId("pc");
            int group = AddGroup(groupName);
            // Adds three clients to the group: one tuned 3 days ago, one tuned 12 days ago and one
            // never tuned.
            AddTuneUp(AddClient(group, recent), 3);
            AddTuneUp(AddClient(group, older), 12);
            AddTuneUp(AddClient(group, never), null);

            Assert.Contains(groupName, App.Text(App.Get("/Reports.aspx/TuneUp")));
            string chart = App.Text(App.PostForm("/Reports.aspx/TuneUpChart", App.Field("GroupId", group)));
            // The chart JSON puts each client in its own bucket, with a count of one per message,
            // in the order TuneUpChartMsg_1, _2 and _3.
            Assert.Equal("[{\"Key\":\"" + Common.TuneUpChartMsg_1 + "\",\"Value\":1},{\"Key\":\"" + Common.TuneUpChartMsg_2 + "\",\"Value\":1},{\"Key\":\"" + Common.TuneUpChartMsg_3 + "\",\"Value\":1}]", chart);
            // The tune-up table is filtered by group only; no dates are sent.
            var table = App.PostForm("/Reports.aspx/TuneUpTable", App.Field("GroupId", group), App.Field("GetCount", true), App.Field("PageNumber", 1));
            Assert.Contains(Common.RecordsFound + ": 3<", App.Text(table));
            Assert.Equal(3, Rows(table).Count);

            string[] csv = Csv("TuneUpTableExportCSV", App.Field("GroupId", group), App.Field("GroupName", groupName), App.Field("RecordCount", 3));
            Assert.Equal(Line(Common.TuneupReport), csv[0]);
            Assert.Contains(Line(Common.Group, groupName), csv);
            // The export line holds the fixed incident date, the client, its domain, the status
            // and the days since the last tune-up; 12 days still counts as Tuned.
            Assert.Contains(Line("03 Feb 2026 (04:05:06)", older, "dom9", Common.Tuned, "12 " + Common.daysago), csv);
        }

        [Fact]
        public void GroupFilterKeepsTheChosenGroupAndZeroMeansAll()
        {
            string nameA = App.NewId("group"), pcA = App.NewId("pc"), pcB = App.NewId("pc");
            int groupA = AddGroup(nameA);
            // pcB sits in a second, new group, so it must be left out when groupA is chosen.
            int clientA = AddClient(groupA, pcA), clientB = AddClient(AddGroup(App.NewId("group")), pcB);
            foreach (int client in new[] { clientA, clientB })
            {
                AddFirewall(client, new DateTime(2026, 5, 5, 10, 0, 0), "10.5.5.5");
                AddWiFi(client, new DateTime(2026, 5, 5, 10, 0, 0), "Net", 1);
                AddTuneUp(client, 1);
            }

            foreach (string action in new[] { "FirewallTableExportCSV", "WiFiTableExportCSV", "TuneUpTableExportCSV" })
            {
                string[] chosen = Csv(action, Filter(groupA, "05 May 2026", App.Field("GroupName", nameA), App.Field("RecordCount", 100000)));
                Assert.Contains(Line(Common.Group, nameA), chosen);
                // The ProductType 3 that Csv sends appears here as the EndpointSecurity - Sme
                // product name.
                Assert.Contains(Line(Common.ProductName, Common.EndpointSecurity + " - " + Common.Sme), chosen);
                Assert.Single(chosen, l => l.Contains(pcA));
                Assert.DoesNotContain(chosen, l => l.Contains(pcB));

                // GroupId 0 means all groups: the header names Common.All, both clients appear
                // once each, and no GroupName is sent.
                string[] all = Csv(action, Filter(0, "05 May 2026", App.Field("RecordCount", 100000)));
                Assert.Contains(Line(Common.Group, Common.All), all);
                Assert.Single(all, l => l.Contains(pcA));
                Assert.Single(all, l => l.Contains(pcB));
            }
        }

        [Fact]
        public void TuneUpStatusAndLastPerformedTextsFollowTheDaysSinceTheLastTuneUp()
        {
            int group = AddGroup(App.NewId("group"));
            // Maps the days since the last tune-up to the expected status and last-performed
            // texts. 15 days is still Tuned and 16 is NotTuned, 0 and 1 read Today and Yesterday,
            // and -1 marks a client with no tune-up, which shows NotTuned in both columns.
            var expected = new Dictionary<int?, string[]>
            {
                { 0, new[] { Common.Tuned, Common.Today } },
                { 1, new[] { Common.Tuned, Common.Yesterday } },
                { 15, new[] { Common.Tuned, "15 " + Common.daysago } },
                { 16, new[] { Common.NotTuned, "16 " + Common.daysago } },
                { -1, new[] { Common.NotTuned, Common.NotTuned } }
            };
            var names = new Dictionary<string, int?>();
            foreach (int? days in expected.Keys)
            {
                string pc = App.NewId("pc");
                names[pc] = days;
                // A negative key is inserted as null, so that client's last_tuneup stays NULL.
                AddTuneUp(AddClient(group, pc), days < 0 ? null : days);
            }

            // All five rows fit on page 1; GetCount is not sent, and only the rows are checked.
            var rows = Rows(App.PostForm("/Reports.aspx/TuneUpTable", App.Field("GroupId", group), App.Field("PageNumber", 1)));

            Assert.Equal(expected.Count, rows.Count);
            foreach (string[] row in rows)
            {
                // Each row is matched to its expectation by the computer name in cell 1, so the
                // table's row order does not matter; cells 3 and 4 hold the status and the
                // last-performed text.
                Assert.Equal(expected[names[row[1]]], new[] { row[3], row[4] });
            }
        }
    }
}
