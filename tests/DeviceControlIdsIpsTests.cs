/*
 * Integration tests that drive the device control and IDS/IPS report endpoints over HTTP and check
 * their HTML and CSV output against rows inserted straight into the database. The report tests
 * create their own group and clients with NewGroup and NewClient and insert incidents with
 * App.Exec. They then post fields built by Filter or Export and read the responses with Span, Row,
 * Csv and Line. Rows seeded just outside the date window, or for another user, client, type or
 * action, show what each endpoint must leave out. The last two tests call MyFormat directly to pin
 * device type and action names.
 */
using epswebapp.Resources;
using epswebapp.Tests.Support;
using epswebapp.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// The device control and IDS/IPS reports and the rules they rest on. Every test works in a
    /// fresh group between 08 and 12 May 2023.
    /// </summary>
    public class DeviceControlIdsIpsTests
    {
        /// <summary>
        /// Builds the form fields every report request shares: the fixed date window and the test's
        /// group, followed by any extra fields the caller passes.
        /// </summary>
        private static KeyValuePair<string, string>[] Filter(int groupId, params KeyValuePair<string, string>[] more)
        {
            return new[] { App.Field("StartDate", "08 May 2023"), App.Field("EndDate", "12 May 2023"), App.Field("GroupId", groupId) }.Concat(more).ToArray();
        }

        private static KeyValuePair<string, string>[] Export(int groupId, int recordCount, params KeyValuePair<string, string>[] more)
        {
            // Export requests carry everything a table request does plus RecordCount, the
            // exporting user and the product type, appended after the caller's own fields.
            return Filter(groupId, more.Concat(new[] { App.Field("RecordCount", recordCount), App.Field("LoggedInUser", "admin"), App.Field("ProductType", 1) }).ToArray());
        }

        private static int NewGroup()
        {
            // The id is read back by this generated name, so the lookup relies on the name
            // matching only the group just inserted.
            string name = App.NewId("grp");
            App.Exec("INSERT INTO groups(GroupName) VALUES(@p0)", name);
            return Convert.ToInt32(App.Scalar("SELECT GroupId FROM groups WHERE GroupName=@p0", name));
        }

        private static int NewClient(int groupId, out string name)
        {
            name = App.NewId("pc");
            // The generated name is stored as both guid and computer name, so the guid lookup
            // below finds the row and reports show it as the computer; every client gets domain
            // dom.test, which the expected rows repeat.
            App.Exec("INSERT INTO client_master(guid, computer_name, domain_name, GroupId) VALUES(@p0, @p0, 'dom.test', @p1)", name, groupId);
            return Convert.ToInt32(App.Scalar("SELECT client_id FROM client_master WHERE guid=@p0", name));
        }

        private static void AddDevice(int clientId, int userId, string user, string date, string device, int type, int action)
        {
            // Manufacturer is always Maker and the serial is SN- plus the device name, so stickA
            // gets SN-stickA; in the expected rows action 1 shows as access denied and action 2 as
            // write access denied.
            App.Exec("INSERT INTO device_incident(client_id, user_id, username, incident_date, device_name, manufacturer, device_type_id, serial_number, action_id) VALUES(@p0, @p1, @p2, @p3, @p4, 'Maker', @p5, CONCAT('SN-', @p4), @p6)",
                clientId, userId, user, date, device, type, action);
        }

        private static string Span(string html, string id)
        {
            // Captures the text between the opening tag carrying the given id and the next tag, so
            // id="total">3< yields 3; when no such element exists the match fails and an empty
            // string comes back, making a missing span fail an equality check instead of throwing.
            return Regex.Match(html, "id=\"" + id + "\"[^>]*>([^<]*)<").Groups[1].Value;
        }

        private static string Row(params string[] cells)
        {
            // Builds exact row markup so Contains checks match whole rows with cells in order,
            // e.g. Row("a","b") gives <tr><td>a</td><td>b</td></tr>.
            return "<tr><td>" + string.Join("</td><td>", cells) + "</td></tr>";
        }

        /// <summary>
        /// The lines of a CSV export: UTF-16 with a byte order mark, fields quoted and tab-separated.
        /// </summary>
        private static string[] Csv(HttpResponseMessage response)
        {
            // Decoded as little-endian UTF-16; carriage returns are then dropped so lines split on
            // LF alone, and a line break at the end leaves an empty last element.
            string text = Encoding.Unicode.GetString(response.Content.ReadAsByteArrayAsync().Result);
            Assert.Equal('\uFEFF', text[0]);
            return text.Substring(1).Replace("\r", "").Split('\n');
        }

        private static string Line(params object[] fields)
        {
            // Quotes each field and joins them with tabs to match one exported line, e.g.
            // Line("a", 3) gives "a", a tab, then "3", each in quotes.
            return "\"" + string.Join("\"\t\"", fields) + "\"";
        }

        [Fact]
        public void DeviceControlReportShowsChartSummaryTableAndCsv()
        {
            int group = NewGroup();
            int pc = NewClient(group, out string pcName);
            // stickB at 23:00 on the end date must be kept, so the end date covers the whole day;
            // phoneD just after midnight on 13 May falls outside and must be missing from every
            // view.
            AddDevice(pc, 1, "ann", "2023-05-08 09:00:00", "stickA", 1, 1);
            AddDevice(pc, 1, "ann", "2023-05-12 23:00:00", "stickB", 1, 2);
            AddDevice(pc, 2, "ben", "2023-05-10 10:00:00", "phoneC", 7, 1);
            AddDevice(pc, 2, "ben", "2023-05-13 00:00:00", "phoneD", 7, 1);

            string page = App.Text(App.Get("/Reports.aspx/DeviceControl"));
            // The filter page must offer device type 30 under its resource name and list this
            // test's group.
            Assert.Contains("<option value=\"30\">" + Common.DeviceType_30 + "</option>", page);
            Assert.Contains("<option value=\"" + group + "\">", page);

            // The chart keeps a device type when either count is set, so type 7 (1 and 0) is listed.
            string chart = App.Text(App.PostForm("/Reports.aspx/DeviceControlChart", Filter(group)));
            // Action 1 (stickA, phoneC) counts as Access Blocked and action 2 (stickB) as Write
            // Access Blocked; phoneD is out of range, so the first count is 2, not 3.
            Assert.Contains(Row("Access Blocked", "2"), chart);
            Assert.Contains(Row("Write Access Blocked", "1"), chart);
            Assert.Contains("<td>ann</td><td>" + pcName + "</td>", chart);
            Assert.Contains("<td>" + Common.DeviceType_7 + "</td>", chart);

            // The summary keeps a device type when either count is set, as the chart does.
            string summary = Regex.Replace(App.Text(App.PostForm("/Reports.aspx/DeviceControlChartSummary", Filter(group))), "<a [^>]*>|</a>", "");
            // Anchors were stripped above so rows compare as plain cells; ann with 2 incidents
            // must come before ben with 1, and the 0 <= check rules out ann's row being absent.
            int ann = summary.IndexOf(Row("ann", pcName, "2"));
            Assert.True(0 <= ann && ann < summary.IndexOf(Row("ben", pcName, "1")));
            // Type 1 has one of each action (stickA, stickB); type 7 has only phoneC because
            // phoneD is out of range.
            Assert.Contains(Row(Common.DeviceType_1, "1", "1"), summary);
            Assert.Contains(Row(Common.DeviceType_7, "1", "0"), summary);

            string table = App.Text(App.PostForm("/Reports.aspx/DeviceControlTable", Filter(group, App.Field("GetCount", true), App.Field("PageNumber", 1))));
            // The three spans must read total 3, split into 2 access denied and 1 write access
            // denied.
            Assert.Equal(new[] { "3", "2", "1" }, new[] { Span(table, "total"), Span(table, "accessDenied"), Span(table, "writeAccessDenied") });
            Assert.Contains(Row("12 May 2023 (23:00:00)", pcName, "ann", "dom.test", "stickB", Common.DeviceType_1, "SN-stickB", Common.WriteAccessDenied), table);
            // Rows run newest first: stickB (12 May), phoneC (10 May), stickA (8 May).
            Assert.True(table.IndexOf("stickB") < table.IndexOf("phoneC") && table.IndexOf("phoneC") < table.IndexOf("stickA"));
            Assert.DoesNotContain("phoneD", table);

            string[] csv = Csv(App.PostForm("/Reports.aspx/DeviceControlTableExportCSV", Export(group, 3)));
            Assert.Equal(Line(Common.AdvancedDeviceControlReport), csv[0]);
            Assert.Contains(Line(Common.RecordsFound, 3), csv);
            // Data rows follow the header lines newest first, so stickB sits at index 13 and
            // phoneC, the second, at 14.
            Assert.Equal(Line("10 May 2023 (10:00:00)", pcName, "ben", "dom.test", "phoneC", Common.DeviceType_7, "SN-phoneC", Common.AccessDenied), csv[14]);
            // Only the three data rows hold the computer name, so no header line repeats it and
            // phoneD is not exported.
            Assert.Equal(3, csv.Count(l => l.Contains(pcName)));
        }

        [Fact]
        public void DeviceControlDrillsDownToOneEndpointUserAndToOneDeviceTypeAction()
        {
            int group = NewGroup();
            int pc = NewClient(group, out string pcName);
            int other = NewClient(group, out string otherName);
            // Each row differs by one attribute: stickC is another user on the same client, stickD
            // the same user id on another client, stickB another action; each drill-down keeps
            // only its matches.
            AddDevice(pc, 1, "ann", "2023-05-09 09:00:00", "stickA", 1, 1);
            AddDevice(pc, 1, "ann", "2023-05-10 09:00:00", "stickB", 1, 2);
            AddDevice(pc, 2, "ben", "2023-05-10 10:00:00", "stickC", 1, 1);
            AddDevice(other, 1, "ann", "2023-05-11 10:00:00", "stickD", 1, 1);

            // Endpoint details take ids and display names from the query string and echo them in
            // the computer, user and total spans.
            string endpoint = App.Text(App.Get("/Reports.aspx/DeviceControlChartDetails?computerId=" + pc + "&userId=1&computerName=" + pcName + "&userName=ann&recordCount=2"));
            Assert.Equal(new[] { pcName, "ann", "2" }, new[] { Span(endpoint, "computer"), Span(endpoint, "user"), Span(endpoint, "total") });
            // With no computerId in the query, the computer span carries data-id 0, and the action
            // span uses the _1 text.
            string device = App.Text(App.Get("/Reports.aspx/DeviceControlChartDetails?actionId=2&deviceTypeId=1&recordCount=1"));
            Assert.Equal(new[] { Common.DeviceType_1, Common.WriteAccessDenied_1 }, new[] { Span(device, "deviceType"), Span(device, "action") });
            Assert.Contains("id=\"computer\" data-id=\"0\"", device);

            var endpointFilter = new[] { App.Field("ClientId", pc), App.Field("UserId", 1), App.Field("ComputerName", pcName), App.Field("UserName", "ann"), App.Field("PageNumber", 1) };
            // Table1 keeps only client pc with user 1, i.e. stickA and stickB, and its rows have
            // no computer or user columns.
            string table1 = App.Text(App.PostForm("/Reports.aspx/DeviceControlSummaryDetailsTable1", Filter(group, endpointFilter)));
            Assert.Contains(Row("10 May 2023 (09:00:00)", "stickB", "Maker", Common.DeviceType_1, "SN-stickB", Common.WriteAccessDenied), table1);
            Assert.Contains("stickA", table1);
            Assert.DoesNotContain("stickC", table1);
            Assert.DoesNotContain("stickD", table1);
            string[] csv1 = Csv(App.PostForm("/Reports.aspx/DeviceControlSummaryDetailsTable1ExportCSV", Export(group, 2, endpointFilter)));
            Assert.Equal(Line(Common.DeviceControlReport), csv1[0]);
            Assert.Equal(Line("09 May 2023 (09:00:00)", "stickA", "Maker", Common.DeviceType_1, "SN-stickA", Common.AccessDenied), csv1[14]);
            Assert.Equal("", csv1[15]);

            var deviceFilter = new[] { App.Field("ActionId", 1), App.Field("DeviceTypeId", 1), App.Field("PageNumber", 1) };
            // Table2 filters by action 1 and type 1 across both clients, giving stickD, stickC,
            // stickA newest first; stickB is left out as action 2.
            string table2 = App.Text(App.PostForm("/Reports.aspx/DeviceControlSummaryDetailsTable2", Filter(group, deviceFilter)));
            Assert.Contains(Row("stickD", "Maker", otherName, "ann", "SN-stickD", Common.AccessDenied), table2);
            Assert.True(table2.IndexOf("stickD") < table2.IndexOf("stickC") && table2.IndexOf("stickC") < table2.IndexOf("stickA"));
            Assert.DoesNotContain("stickB", table2);
            string[] csv2 = Csv(App.PostForm("/Reports.aspx/DeviceControlSummaryDetailsTable2ExportCSV", Export(group, 3, deviceFilter)));
            Assert.Equal(Line(Common.DeviceType, Common.DeviceType_1), csv2[12]);
            Assert.Equal(Line("stickC", "Maker", pcName, "ben", "SN-stickC", Common.AccessDenied), csv2[16]);
            // Counting quoted SN-stick fields confirms exactly three exported rows.
            Assert.Equal(3, csv2.Count(l => l.Contains("\"SN-stick")));
        }

        [Fact]
        public void IdsIpsReportShowsIntrusionPortScanAndDdosTablesAndCsvs()
        {
            int group = NewGroup();
            int pc = NewClient(group, out string pcName);
            // vulnC on 7 May lies before the start date and must not appear; vulnA and vulnB fall
            // inside the window.
            App.Exec("INSERT INTO ips_incident(client_id, username, incident_date, vulnerability, action_taken, rule_desc, rule_ref) VALUES(@p0, 'ann', '2023-05-09 08:00:00', 'vulnA', 'Blocked', 'd', 'r'), (@p0, 'ben', '2023-05-11 08:00:00', 'vulnB', 'Logged', 'd', 'r'), (@p0, 'ann', '2023-05-07 08:00:00', 'vulnC', 'Logged', 'd', 'r')", pc);
            App.Exec("INSERT INTO portscan_incident(client_id, incident_date, attacker_ip, attacker_mac, scanports, action_taken) VALUES(@p0, '2023-05-10 08:00:00', '10.1.1.1', 'aa-bb', '21, 22, 80', 'Blocked')", pc);
            App.Exec("INSERT INTO ddos_incident(client_id, incident_date, attacker_ip, attacker_mac, action_taken) VALUES(@p0, '2023-05-12 08:00:00', '10.2.2.2', 'cc-dd', 'Dropped')", pc);

            string page = App.Text(App.Get("/Reports.aspx/IdsIps"));
            Assert.Contains("formaction=\"/Reports.aspx/PortScanTable\">" + Common.PortScanning + "</button>", page);
            Assert.Contains("<option value=\"" + group + "\">", page);

            // One filter serves all three tables, and each table's total counts only its own
            // incident kind.
            var table = Filter(group, App.Field("GetCount", true), App.Field("PageNumber", 1));
            string ips = App.Text(App.PostForm("/Reports.aspx/IpsTable", table));
            Assert.Equal("2", Span(ips, "total"));
            Assert.Contains(Row("11 May 2023 (08:00:00)", pcName, "ben", "dom.test", "vulnB", "Logged"), ips);
            // Newest first: vulnB on 11 May precedes vulnA on 9 May.
            Assert.True(ips.IndexOf("vulnB") < ips.IndexOf("vulnA"));
            Assert.DoesNotContain("vulnC", ips);
            string ports = App.Text(App.PostForm("/Reports.aspx/PortScanTable", table));
            Assert.Equal("1", Span(ports, "total"));
            Assert.Contains(Row("10 May 2023 (08:00:00)", pcName, "dom.test", "10.1.1.1", "aa-bb", "21, 22, 80", "Blocked"), ports);
            string ddos = App.Text(App.PostForm("/Reports.aspx/DdosTable", table));
            Assert.Equal("1", Span(ddos, "total"));
            Assert.Contains(Row("12 May 2023 (08:00:00)", pcName, "dom.test", "10.2.2.2", "cc-dd", "Dropped"), ddos);

            string[] ipsCsv = Csv(App.PostForm("/Reports.aspx/IpsTableExportCSV", Export(group, 2)));
            Assert.Equal(Line(Common.IDSIPSIntrusionPreventionReport), ipsCsv[0]);
            // vulnB is the first data row at 13, so the older vulnA is at 14.
            Assert.Equal(Line("09 May 2023 (08:00:00)", pcName, "ann", "dom.test", "vulnA", "Blocked"), ipsCsv[14]);
            string[] portsCsv = Csv(App.PostForm("/Reports.aspx/PortScanTableExportCSV", Export(group, 1)));
            // Single throws unless exactly one line holds the computer name, so the export has one
            // data row.
            Assert.Equal(Line("10 May 2023 (08:00:00)", pcName, "dom.test", "10.1.1.1", "aa-bb", "21, 22, 80", "Blocked"), portsCsv.Single(l => l.Contains(pcName)));
            string[] ddosCsv = Csv(App.PostForm("/Reports.aspx/DdosTableExportCSV", Export(group, 1)));
            Assert.Equal(Line("12 May 2023 (08:00:00)", pcName, "dom.test", "10.2.2.2", "cc-dd", "Dropped"), ddosCsv.Single(l => l.Contains(pcName)));
        }

        [Fact]
        public void DeviceTypeFilterKeepsOnlyThatTypeAndShowsZeroTotalsWhenNothingMatches()
        {
            int group = NewGroup();
            int pc = NewClient(group, out string pcName);
            // stickA is type 1 with write access denied and phoneB type 7 with access denied, so
            // filtering by type 7 yields totals 1, 1, 0.
            AddDevice(pc, 1, "ann", "2023-05-09 09:00:00", "stickA", 1, 2);
            AddDevice(pc, 1, "ann", "2023-05-10 09:00:00", "phoneB", 7, 1);

            string table = App.Text(App.PostForm("/Reports.aspx/DeviceControlTable", Filter(group, App.Field("DeviceTypeId", 7), App.Field("GetCount", true), App.Field("PageNumber", 1))));
            Assert.Equal(new[] { "1", "1", "0" }, new[] { Span(table, "total"), Span(table, "accessDenied"), Span(table, "writeAccessDenied") });
            Assert.Contains("phoneB", table);
            Assert.DoesNotContain("stickA", table);

            string none = App.Text(App.PostForm("/Reports.aspx/DeviceControlTable", Filter(group, App.Field("DeviceTypeId", 2), App.Field("GetCount", true), App.Field("PageNumber", 1))));
            // Type 2 matches nothing; the spans must still render 0, since a missing span would
            // read as an empty string and fail.
            Assert.Equal(new[] { "0", "0", "0" }, new[] { Span(none, "total"), Span(none, "accessDenied"), Span(none, "writeAccessDenied") });
            string chart = App.Text(App.PostForm("/Reports.aspx/DeviceControlChart", Filter(group, App.Field("DeviceTypeId", 2))));
            // A chart with no matching incidents has no Access Blocked row at all.
            Assert.DoesNotContain("Access Blocked", chart);
        }

        [Fact]
        public void DeviceTypesHaveTheirResourceNamesAndThreeToFiveHaveNone()
        {
            // Types 3 to 5 are not offered; the list's values must equal this array in this order.
            int[] offered = { 1, 2, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30 };
            Assert.Equal(offered, MyFormat.GetDeviceTypeList().Select(p => p.Value));
            foreach (var type in MyFormat.GetDeviceTypeList())
            {
                // Each offered name must be the resource string DeviceType_n, and lookup by number
                // must return the same text.
                Assert.Equal(Common.ResourceManager.GetString("DeviceType_" + type.Value), type.Key);
                Assert.Equal(type.Key, MyFormat.GetDeviceTypeName(type.Value));
            }
            // Numbers not in the list, such as 3 to 5 and 31, give an empty string rather than
            // null.
            Assert.Equal(new[] { "", "", "", "" }, new[] { MyFormat.GetDeviceTypeName(3), MyFormat.GetDeviceTypeName(4), MyFormat.GetDeviceTypeName(5), MyFormat.GetDeviceTypeName(31) });
            Assert.Null(MyFormat.GetDeviceTypeName(null));
        }

        [Fact]
        public void ActionTextsAreAccessDeniedAndWriteAccessDenied()
        {
            // Actions 1 and 2 map to the _1 texts, while any other value such as 3 gives an empty
            // string.
            Assert.Equal(new[] { Common.AccessDenied_1, Common.WriteAccessDenied_1, "" },
                new int?[] { 1, 2, 3 }.Select(MyFormat.GetActionTakenName_Message));
            // Null passes through as null instead of an empty string.
            Assert.Null(MyFormat.GetActionTakenName_Message(null));
        }
    }
}
