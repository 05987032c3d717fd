/*
 * Drives the server report endpoints over HTTP while seeding and reading the database directly
 * through App. Each test keeps its rows apart from other tests' rows by using a random far-off day
 * or NewId values, so counts, pages and deletions only see rows it wrote. Rows scrapes table cells
 * out of the returned HTML, and the CSV export is decoded as UTF-16 and compared line by line. The
 * deletion tests read back both the rows that remain and the event log entry that each deletion
 * writes.
 */
using epswebapp.Resources;
using epswebapp.Tests.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// The server event log report, the report settings kept by the console CGI, the export check and the
    /// deleting of stored reports.
    /// </summary>
    public class ServerReportsTests
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// A day that no other test writes event log rows on.
        /// </summary>
        private static DateTime FreshDay()
        {
            // Picks one of about 18,250 days, so a clash with another test's day is unlikely but
            // not impossible.
            return new DateTime(2040, 1, 1).AddDays(random.Next(0, 365 * 50));
        }

        private static string Text(DateTime day)
        {
            // Invariant culture keeps month abbreviations the same on any machine; this text is
            // both sent as a form date and expected in table cells.
            return day.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);
        }

        private static void AddEvents(DateTime at, int type, string message, int count = 1)
        {
            // Writes count rows in one statement by joining a seq_1_to_N table. Row n gets
            // log_date equal to the epoch seconds of at plus n, and message plus n. For example,
            // AddEvents(day + 8h, 1, "info ", 20) gives times 08:00:01 to 08:00:20 and messages
            // "info 1" to "info 20".
            App.Exec("INSERT INTO event_log(log_date, log_type, message) SELECT TIMESTAMPDIFF(SECOND, '1970-01-01', @p0) + seq, @p1, CONCAT(@p2, seq) FROM seq_1_to_" + count,
                at, type, message);
        }

        private static int EventCount(string message)
        {
            // Matches the whole message, so callers pass the numbered text that AddEvents wrote,
            // such as old + "1".
            return Convert.ToInt32(App.Scalar("SELECT COUNT(*) FROM event_log WHERE message = @p0", message));
        }

        private static int AddClient(string computerName)
        {
            // Each client gets a new group of its own, so a group filter counts only this client's
            // rows; the group id is returned.
            int group = Convert.ToInt32(App.Scalar("INSERT INTO groups(GroupName) VALUES(@p0); SELECT LAST_INSERT_ID()", App.NewId("group")));
            App.Exec("INSERT INTO client_master(guid, computer_name, domain_name, GroupId) VALUES(@p0, @p1, 'corp', @p2)", App.NewId("guid"), computerName, group);
            return group;
        }

        private static void AddVirus(string computerName, DateTime at, int count = 1)
        {
            // Adds count incidents for each client row with that computer name; names come from
            // NewId, so that means one client.
            App.Exec("INSERT INTO virus_incidents(client_id, incident_date, virus_name) SELECT client_id, @p1, 'EICAR' FROM client_master, seq_1_to_" + count + " WHERE computer_name = @p0",
                computerName, at);
        }

        private static KeyValuePair<string, string>[] Dates(DateTime start, DateTime end, params KeyValuePair<string, string>[] more)
        {
            return new[] { App.Field("StartDate", Text(start)), App.Field("EndDate", Text(end)) }.Concat(more).ToArray();
        }

        /// <summary>
        /// The cells of each row of a table view.
        /// </summary>
        private static List<string[]> Rows(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Without Singleline, each row and cell must sit on one line; rows with no td cells,
            // such as header rows, are dropped.
            return Regex.Matches(App.Text(response), "<tr>(.*?)</tr>").Cast<Match>()
                .Select(m => Regex.Matches(m.Groups[1].Value, "<td>(.*?)</td>").Cast<Match>().Select(c => c.Groups[1].Value).ToArray())
                .Where(cells => cells.Length > 0).ToList();
        }

        private static string Line(params string[] cells)
        {
            // Builds a line the way the export writes it: each cell quoted and cells separated by
            // tabs.
            return "\"" + string.Join("\"\t\"", cells) + "\"";
        }

        private static HttpResponseMessage EventTable(DateTime day, int category, int page = 1)
        {
            // GetCount is sent so that the page carries the records-found total the tests assert
            // on.
            return App.PostForm("/Reports.aspx/EventLogsTable", Dates(day, day, App.Field("CategoryId", category), App.Field("GetCount", true), App.Field("PageNumber", page)));
        }

        [Fact]
        public void EventLogReportListsExportsAndDeletesTheDaysEvents()
        {
            DateTime day = FreshDay();
            string user = App.NewId("user");
            // Gives 21 rows on the day: 20 information rows from 08:00:01 and one error at
            // 09:00:01. The next-day row must never show up.
            AddEvents(day.AddHours(8), 1, "info ", 20);
            AddEvents(day.AddHours(9), 2, "error \"x\" ");
            AddEvents(day.AddDays(1), 1, "next day ");

            Assert.Contains(Common.EventLogs, App.Text(App.Get("/Reports.aspx/ServerReport")));
            string page = App.Text(App.Get("/Reports.aspx/EventLogs"));
            Assert.Contains("<option value=\"2\">" + Common.Error + "</option>", page);
            // Page 2 holding only "info 1", the oldest row, means pages of 20 in newest-first
            // order: the error row and info 20 down to info 2 fill page 1.
            var page2 = EventTable(day, 0, 2);
            Assert.Contains(Common.RecordsFound + ": 21<", App.Text(page2));
            Assert.Equal(new[] { Text(day) + " (08:00:01)", Common.Information, "info 1" }, Rows(page2).Single());

            HttpResponseMessage export = App.PostForm("/Reports.aspx/EventLogsTableExportCSV", Dates(day, day, App.Field("CategoryId", 0), App.Field("RecordCount", 21),
                App.Field("LoggedInUser", "admin"), App.Field("ProductType", 1)));
            // Encoding.Unicode keeps the byte order mark as U+FEFF at the start of the decoded
            // text.
            string text = Encoding.Unicode.GetString(export.Content.ReadAsByteArrayAsync().Result);
            Assert.StartsWith("\uFEFF" + Line(Common.EventLogsReport), text);
            // Dropping empty entries makes the header index plus one the first data row, whichever
            // line ending is used.
            string[] csv = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Contains(Line(Common.Category, Common.All), csv);
            Assert.Contains(Line(Common.RecordsFound, "21"), csv);
            int header = Array.IndexOf(csv, Line(Common.DateAndTime, Common.Category, Common.Message));
            // The newest row comes first, and its embedded quotes are doubled, CSV style.
            Assert.Equal(Line(Text(day) + " (09:00:01)", Common.Error, "error \"\"x\"\" 1"), csv[header + 1]);
            // Exactly 21 lines follow the header, so nothing is written after the data rows.
            Assert.Equal(21, csv.Length - header - 1);

            // Category 1 deletes only the information rows in the range; the error row stays and
            // shows its quotes HTML-encoded.
            Assert.Equal("True", App.Text(App.PostForm("/Reports.aspx/DeleteEventLogs", Dates(day, day, App.Field("CategoryId", 1), App.Field("UserName", user)))));
            Assert.Equal(new[] { "error &quot;x&quot; 1" }, Rows(EventTable(day, 0)).Select(r => r[2]));
            Assert.Single(Rows(EventTable(day.AddDays(1), 0)));
            // The deletion writes one event naming the range and the user.
            Assert.Equal(1, EventCount(string.Format(Common.EventLogEntriesDeleted, Text(day), Text(day), user)));

            // An unparseable start date makes the delete answer False and leaves the remaining row
            // in place.
            Assert.Equal("False", App.Text(App.PostForm("/Reports.aspx/DeleteEventLogs", App.Field("StartDate", "01 Foo 2024"), App.Field("EndDate", Text(day)), App.Field("UserName", user))));
            Assert.Single(Rows(EventTable(day, 0)));
        }

        [Fact]
        public void EventLogCategoryOneIsInformationTwoIsErrorAndAnyOtherIsAll()
        {
            DateTime day = FreshDay();
            AddEvents(day.AddHours(1), 1, "info ", 2);
            AddEvents(day.AddHours(2), 2, "error ", 3);

            string i = Common.Information, e = Common.Error;
            // Categories 1 and 2 filter the rows; 0, 3 and -1 each return every row, with the
            // errors first because at 02:00 they are newer.
            var expected = new Dictionary<int, string[]> { { 1, new[] { i, i } }, { 2, new[] { e, e, e } }, { 0, new[] { e, e, e, i, i } }, { 3, new[] { e, e, e, i, i } }, { -1, new[] { e, e, e, i, i } } };
            foreach (var category in expected)
            {
                var table = EventTable(day, category.Key);
                Assert.Contains(Common.RecordsFound + ": " + category.Value.Length + "<", App.Text(table));
                Assert.Equal(category.Value, Rows(table).Select(r => r[1]));
            }

            // Deleting with category 2 and then 0 shows that 0 means all for deletes too.
            App.PostForm("/Reports.aspx/DeleteEventLogs", Dates(day, day, App.Field("CategoryId", 2), App.Field("UserName", "admin")));
            Assert.Equal(new[] { i, i }, Rows(EventTable(day, 0)).Select(r => r[1]));
            App.PostForm("/Reports.aspx/DeleteEventLogs", Dates(day, day, App.Field("CategoryId", 0), App.Field("UserName", "admin")));
            Assert.Empty(Rows(EventTable(day, 0)));
        }

        [Fact]
        public void ExportCheckIsTrueUpTo50000RecordsOfTheChosenModulesAndFalseOver()
        {
            DateTime day = FreshDay();
            string pc = App.NewId("pc");
            int group = AddClient(pc);
            // Gives exactly 50,000 rows on the day, 30,000 events plus 20,000 incidents; one more
            // incident takes the total over.
            AddEvents(day.AddHours(1), 1, App.NewId("export"), 30000);
            AddVirus(pc, day.AddHours(2), 20000);
            Func<KeyValuePair<string, string>[], string> check = modules => App.Text(App.PostForm("/Reports.aspx/CheckReportExportCount",
                Dates(day, day, App.Field("AllReports", 0), App.Field("GroupId", group)).Concat(modules).ToArray()));

            Assert.Contains(Common.VirusScan, App.Text(App.Get("/Reports.aspx/ReportExport")));
            Assert.Equal("true", check(new[] { App.Field("ServerReport", 1), App.Field("VirusScan", 1) }));
            AddVirus(pc, day.AddHours(3));
            Assert.Equal("false", check(new[] { App.Field("ServerReport", 1), App.Field("VirusScan", 1) }));
            // With virus scan off, the incidents leave the count and the AntiMalware flag adds
            // none of these rows, leaving 30,000.
            Assert.Equal("true", check(new[] { App.Field("ServerReport", 1), App.Field("VirusScan", 0), App.Field("AntiMalware", 1) }));
            // Virus scan alone counts 20,001, which is under the limit.
            Assert.Equal("true", check(new[] { App.Field("VirusScan", 1) }));

            // All reports: no date, group or computer limit, whatever the page sends.
            Assert.Equal("false", App.Text(App.PostForm("/Reports.aspx/CheckReportExportCount", Dates(day.AddDays(1), day.AddDays(1),
                App.Field("AllReports", 1), App.Field("GroupId", group + 1), App.Field("ComputerName", "none"), App.Field("ServerReport", 1), App.Field("VirusScan", 1)))));
        }

        [Fact]
        public void ReportSettingsShowTheSettingsLastSaved()
        {
            Func<string> settings = () => App.Text(App.Get("/Reports.aspx/ReportSettings?sessionId=7&random=0.5"));
            Func<string, List<string>> checkedFlags = text => Regex.Matches(text, "name=\"(\\w+)\" value=\"1\" checked").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            // Finds the first selected option after the named select; Singleline lets the match
            // cross line breaks.
            Func<string, string, string> selected = (text, name) => Regex.Match(text, "name=\"" + name + "\">.*?<option value=\"(\\d+)\" selected", RegexOptions.Singleline).Groups[1].Value;
            // The plus sign and ampersand check that the address survives form encoding and is
            // HTML-encoded on the page.
            string email = App.NewId("admin") + "+news&co@example.com";
            int hour = random.Next(1, 24);

            Assert.Contains("/Reports.aspx/ReportSettings", App.Text(App.Get("/Reports.aspx/ManageReport")));
            Assert.Equal("OK", App.Text(App.PostForm("/Reports.aspx/SaveSettings", App.Field("ChkAutoDeleteReport", 1), App.Field("AutoDeleteReportDay", 120),
                App.Field("ChkAutoEmailReports", 1), App.Field("AutoEmailReportsDay", 14), App.Field("EmailAddress", email), App.Field("DaysId", 3), App.Field("TimeId", hour),
                App.Field("ServerReport", 1), App.Field("VirusScan", 1), App.Field("DataAtRestScan", 1), App.Field("PatchMgmt", 1), App.Field("SessionId", 7), App.Field("RandomNumber", 0.25))));
            string page = settings();
            Assert.Equal(new[] { "ChkAutoDeleteReport", "ChkAutoEmailReports", "ServerReport", "VirusScan", "DataAtRestScan", "PatchMgmt" }, checkedFlags(page));
            Assert.Equal(new[] { "120", "14", "3", hour.ToString() }, new[] { "AutoDeleteReportDay", "AutoEmailReportsDay", "DaysId", "TimeId" }.Select(n => selected(page, n)));
            Assert.Contains("name=\"EmailAddress\" value=\"" + WebUtility.HtmlEncode(email) + "\"", page);

            // No Chk or module flag except FAM is sent, and afterwards only FAM is checked, so a
            // save replaces all flags rather than merging them.
            App.PostForm("/Reports.aspx/SaveSettings", App.Field("AutoDeleteReportDay", 60), App.Field("AutoEmailReportsDay", 1), App.Field("EmailAddress", ""),
                App.Field("DaysId", 0), App.Field("TimeId", 0), App.Field("FAM", 1), App.Field("SessionId", 7), App.Field("RandomNumber", 0.5));
            page = settings();
            Assert.Equal(new[] { "FAM" }, checkedFlags(page));
            Assert.Equal("60", selected(page, "AutoDeleteReportDay"));
        }

        [Fact]
        public void ReportDeleteRemovesTheReportsOlderThanTheDaysChosenAndLogsIt()
        {
            string pc = App.NewId("pc"), old = App.NewId("old"), recent = App.NewId("recent"), oldScan = App.NewId("scan"), newScan = App.NewId("scan"), user = App.NewId("user");
            AddClient(pc);
            // Each kind of row gets one on each side of the 60-day cutoff, incidents in local time
            // and events in UTC.
            AddVirus(pc, DateTime.Now.AddDays(-61));
            AddVirus(pc, DateTime.Now.AddDays(-59));
            AddEvents(DateTime.UtcNow.AddDays(-61), 2, old);
            AddEvents(DateTime.UtcNow.AddDays(-59), 2, recent);
            foreach (var scan in new[] { Tuple.Create(oldScan, -61), Tuple.Create(newScan, -59) })
            {
                // Each scan gets one incident dated now, so only the scan's own age decides
                // whether its incident is removed with it.
                App.Exec("INSERT INTO dlp_od_scan(scan_info_id, client_id, scan_start_date) SELECT @p0, client_id, NOW() + INTERVAL @p1 DAY FROM client_master WHERE computer_name = @p2", scan.Item1, scan.Item2, pc);
                App.Exec("INSERT INTO dlp_od_incident(scan_info_id, incident_date, content_type_id, matched_item_id) VALUES(@p0, NOW(), 2, 1)", scan.Item1);
            }

            Assert.Contains("<option value=\"60\">60</option>", App.Text(App.Get("/Reports.aspx/ReportDelete")));
            Assert.Equal("True", App.Text(App.PostForm("/Reports.aspx/ReportDeleteAction", App.Field("DeleteAllReports", false), App.Field("DeleteReportDays", 60),
                App.Field("DeleteClientReports", true), App.Field("DeleteServerReports", true), App.Field("UserName", user))));
            string logged = string.Format(Common.EventLogDaywiseReportsDeleted, 60, user);
            // Polls for the log entry for up to about 30 seconds, 60 tries half a second apart,
            // since it may appear after the response.
            for (int i = 0; i < 60 && EventCount(logged) == 0; i++)
            {
                System.Threading.Thread.Sleep(500);
            }
            Assert.Equal(1, EventCount(logged));
            // One incident remains, and it is the newer one.
            Assert.Equal("1|1", App.Scalar("SELECT CONCAT(COUNT(*), '|', SUM(v.incident_date > NOW() - INTERVAL 60 DAY)) FROM virus_incidents v JOIN client_master c ON c.client_id = v.client_id WHERE c.computer_name = @p0", pc));
            Assert.Equal(new[] { 0, 1 }, new[] { old, recent }.Select(m => EventCount(m + "1")));
            // Both columns name only the newer scan: the older scan and its incident are gone,
            // while the newer scan keeps its incident.
            Assert.Equal(newScan + "|" + newScan, App.Scalar("SELECT CONCAT_WS('|', GROUP_CONCAT(DISTINCT s.scan_info_id), GROUP_CONCAT(i.scan_info_id)) FROM dlp_od_scan s LEFT JOIN dlp_od_incident i ON i.scan_info_id = s.scan_info_id WHERE s.scan_info_id IN (@p0, @p1)", oldScan, newScan));
        }

        [Fact]
        public void DeletingAllReportsKeepsTheKindNotChosenAndLogsWhoDeletedThem()
        {
            DateTime day = FreshDay();
            string pc = App.NewId("pc"), message = App.NewId("event"), serverUser = App.NewId("user"), clientUser = App.NewId("user");
            Func<int> virusCount = () => Convert.ToInt32(App.Scalar("SELECT COUNT(*) FROM virus_incidents v JOIN client_master c ON c.client_id = v.client_id WHERE c.computer_name = @p0", pc));
            AddClient(pc);
            AddVirus(pc, day);
            AddEvents(day, 1, message);

            // Neither kind chosen: nothing is deleted.
            App.PostForm("/Reports.aspx/ReportDeleteAction", App.Field("DeleteAllReports", true), App.Field("UserName", App.NewId("user")));
            Assert.Equal(1, EventCount(message + "1"));
            // Server reports only: the event row goes and the virus incident stays.
            Assert.Equal("True", App.Text(App.PostForm("/Reports.aspx/ReportDeleteAction", App.Field("DeleteAllReports", true), App.Field("DeleteServerReports", true), App.Field("UserName", serverUser))));
            Assert.Equal(0, EventCount(message + "1"));
            Assert.Equal(1, virusCount());
            Assert.Equal(1, EventCount(string.Format(Common.EventLogAllReportsDeleted, serverUser)));

            App.PostForm("/Reports.aspx/ReportDeleteAction", App.Field("DeleteAllReports", true), App.Field("DeleteClientReports", true), App.Field("UserName", clientUser));
            Assert.Equal(0, virusCount());
            // Each all-reports deletion logs its own entry under its own user.
            Assert.Equal(new[] { 1, 1 }, new[] { serverUser, clientUser }.Select(u => EventCount(string.Format(Common.EventLogAllReportsDeleted, u))));
        }
    }
}
