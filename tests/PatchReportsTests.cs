/*
 * Tests the patch-management report of Reports.aspx by seeding groups, clients, patches and scan
 * rows, then posting the report's filter form and reading back HTML tables and CSV exports. Filter
 * builds the shared form fields and lets each call replace or add fields by name. Rows reduces a
 * table to cell text, Count reads the records-found figure, Csv decodes a UTF-16 export and Line
 * builds one expected CSV line. The tests cover the all-records, client-wise and patch-wise views
 * with paging, the two popups, the patch details CSV, how installation statuses map to the four
 * status filters, and severity filtering. Expected texts come from the Common resources rather
 * than literals.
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
    /// The patch-management report: its tables and CSV exports, the two popups and the patch
    /// details CSV.
    /// </summary>
    public class PatchReportsTests
    {
        /// <summary>
        /// Both ends of every filter's date range. Record stamps every scan row with this day, so a
        /// row dated the next day falls outside it.
        /// </summary>
        private const string Day = "12 May 2026";

        private static int Insert(string sql, params object[] values)
        {
            return Convert.ToInt32(App.Scalar(sql + "; SELECT LAST_INSERT_ID()", values));
        }

        private static int AddGroup(string name)
        {
            return Insert("INSERT INTO groups(GroupName) VALUES(@p0)", name);
        }

        private static int AddClient(int groupId, string computerName)
        {
            // Every client gets domain corp and the same IP, both of which appear in the expected
            // rows.
            return Insert("INSERT INTO client_master(guid, computer_name, domain_name, str_ip_address, GroupId) VALUES(@p0, @p1, 'corp', '10.4.4.4', @p2)",
                App.NewId("guid"), computerName, groupId);
        }

        private static int AddPatch(string title, int? severity)
        {
            // severity may be null. The application name and category are the same for every patch
            // and appear in the record rows and exports.
            return Insert("INSERT INTO pm_patch_master(patch_guid, patch_revision, patch_title, severity_id, application_name, category) VALUES(@p0, 1, @p1, @p2, 'Office', 'Updates')",
                App.NewId("guid"), title, severity);
        }

        /// <summary>
        /// A patch record of an endpoint, reported on 12 May 2026 at the given time.
        /// </summary>
        private static void Record(int client, int patch, int? status, int hour, int minute = 0, int scanType = 2, int? error = null)
        {
            // scanType 2, the default, is shown as scheduled scan and 1 as on-demand scan. error
            // fills status_error_code, which the failed popup shows as its resource text.
            App.Exec("INSERT INTO pm_patch_scan_fact(client_id, patch_id, installation_status, scan_type, status_error_code, incident_date) VALUES(@p0, @p1, @p2, @p3, @p4, @p5)",
                client, patch, status, scanType, error, new DateTime(2026, 5, 12, hour, minute, 0));
        }

        private static KeyValuePair<string, string>[] Filter(int groupId, params object[] more)
        {
            // SeverityId -1 applies no severity filter, and its export line reads as All.
            var fields = new List<KeyValuePair<string, string>> { App.Field("StartDate", Day), App.Field("EndDate", Day), App.Field("GroupId", groupId), App.Field("SeverityId", -1) };
            // more holds name/value pairs. A name already present is removed first, so Filter(g,
            // "SeverityId", 0) replaces the -1, while a new name such as PageNumber is appended.
            for (int i = 0; i < more.Length; i += 2)
            {
                fields.RemoveAll(f => f.Key == (string)more[i]);
                fields.Add(App.Field((string)more[i], more[i + 1]));
            }
            return fields.ToArray();
        }

        private static string Post(string action, KeyValuePair<string, string>[] fields)
        {
            HttpResponseMessage response = App.PostForm("/Reports.aspx/" + action, fields);
            // Every report action must answer 200 OK before its text is read.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return App.Text(response);
        }

        /// <summary>
        /// The text of the cells of each row of a table view.
        /// </summary>
        private static List<string[]> Rows(string html)
        {
            // Cells are matched lazily within each row, tags inside a cell such as links are
            // stripped, and entities are decoded. Rows with no td cells are dropped. Because "."
            // does not match a newline, rows and cells must each be written on one line.
            return Regex.Matches(html, "<tr>(.*?)</tr>").Cast<Match>()
                .Select(m => Regex.Matches(m.Groups[1].Value, "<td>(.*?)</td>").Cast<Match>().Select(c => WebUtility.HtmlDecode(Regex.Replace(c.Groups[1].Value, "<[^>]*>", ""))).ToArray())
                .Where(cells => cells.Length > 0).ToList();
        }

        private static string Count(string html)
        {
            // The digits after the localized records-found label, up to the next tag; an empty
            // string if the label is absent.
            return Regex.Match(html, Common.RecordsFound + ": (\\d+)<").Groups[1].Value;
        }

        /// <summary>
        /// The lines of a CSV export: UTF-16 text starting with a byte order mark.
        /// </summary>
        private static string[] Csv(string action, KeyValuePair<string, string>[] fields)
        {
            // Exports also need LoggedInUser and ProductType besides the filter fields.
            HttpResponseMessage response = App.PostForm("/Reports.aspx/" + action, fields.Concat(new[] { App.Field("LoggedInUser", "admin"), App.Field("ProductType", 1) }).ToArray());
            // Encoding.Unicode is UTF-16 little-endian and keeps the byte order mark as the first
            // character. That character is checked, then dropped, and the text is split on CRLF or
            // LF with empty lines removed.
            string text = Encoding.Unicode.GetString(response.Content.ReadAsByteArrayAsync().Result);
            Assert.StartsWith("\uFEFF", text);
            return text.Substring(1).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Line(params object[] cells)
        {
            // Each cell is quoted and the cells are joined by tabs, so Line("a", 1) gives "a", a
            // tab, then "1". Quotes inside a value are not doubled here; the caller passes them
            // already doubled.
            return "\"" + string.Join("\"\t\"", cells) + "\"";
        }

        [Fact]
        public void PatchManagementReportListsCountsPagesAndExportsTheRecords()
        {
            string groupName = App.NewId("group"), pcA = App.NewId("pcA"), pcB = App.NewId("pcB"), t = App.NewId("t");
            int group = AddGroup(groupName);
            int a = AddClient(group, pcA), b = AddClient(group, pcB);
            int x = AddPatch("x-" + t, 3), y = AddPatch("y-" + t, 0);
            Record(a, x, 8, 9);
            Record(a, y, 0, 10);
            Record(b, x, 7, 11, scanType: 1, error: 5023);
            Record(b, y, 4, 12, scanType: 1);
            // The 19 fillers are dated a minute apart at 08:00 to 08:18, so together with the four
            // rows above they push the all-records view past one page.
            for (int i = 0; i < 19; i++)
            {
                Record(a, AddPatch("f-" + i.ToString("00") + t, 1), 0, 8, i);
            }
            App.Exec("INSERT INTO pm_patch_scan_fact(client_id, patch_id, installation_status, incident_date) VALUES(@p0, @p1, 0, '2026-05-13 00:00:00')", b, AddPatch("later-" + t, 1));

            string page = App.Text(App.Get("/Reports.aspx/PatchMgmt"));
            Assert.Contains(groupName, page);
            // The status filter offers 0 as missing, and the severity filter offers 4 as
            // unspecified.
            Assert.Contains("<option value=\"0\">" + Common.Missing + "</option>", page);
            Assert.Contains("<option value=\"4\">" + Common.Unspecified + "</option>", page);

            string all = Post("PMAllRecordsTable", Filter(group, "PatchStatus", -1, "GetCount", true, "PageNumber", 1));
            // Four rows plus 19 fillers make 23; the row dated the next day is left out.
            Assert.Equal("23", Count(all));
            // Newest first: status 4 shows as missing, and severity 0 as low.
            Assert.Equal(new[] { "12 May 2026 (12:00:00)", pcB, "corp", "y-" + t, Common.Low, "Updates", "Office", Common.OnDemandScan, Common.Missing }, Rows(all)[0]);
            // With 20 rows a page, page 1 ends at 08:03, so page 2 holds the last three rows in
            // descending time.
            Assert.Equal(new[] { "12 May 2026 (08:02:00)", "12 May 2026 (08:01:00)", "12 May 2026 (08:00:00)" },
                Rows(Post("PMAllRecordsTable", Filter(group, "PatchStatus", -1, "PageNumber", 2))).Select(r => r[0]));

            string clients = Post("PMClientWiseTable", Filter(group, "GetCount", true, "PageNumber", 1));
            Assert.Equal("2", Count(clients));
            // Columns are missing, downloaded, installed and failed. pcA has 20 missing (y and the
            // fillers) and 1 installed. pcB's status 4 counts as missing and downloaded, and its
            // status 7 as missing and failed.
            var clientRows = new[] { new[] { pcA, "corp", "20", "0", "1", "0" }, new[] { pcB, "corp", "2", "1", "0", "1" } };
            Assert.Equal(clientRows, Rows(clients));

            // 21 distinct patches; ordered by title, f-00 to f-18 and x fill page 1, leaving only
            // y on page 2 with 2 missing and 0 installed.
            Assert.Equal("21", Count(Post("PMPatchWiseTable", Filter(group, "GetCount", true, "PageNumber", 1))));
            Assert.Equal(new[] { new[] { "y-" + t, Common.Low, "2", "0" } }, Rows(Post("PMPatchWiseTable", Filter(group, "PageNumber", 2))));

            // ReportType 0 selects the all-records export, which holds a title line, filter lines
            // such as group and record count, and one line per record.
            string[] csv = Csv("PMAllRecordsTableExportCSV", Filter(group, "GroupName", groupName, "PatchStatus", -1, "ReportType", 0, "RecordCount", 23));
            Assert.Equal(Line(Common.PatchManagementReport), csv[0]);
            Assert.Contains(Line(Common.Group, groupName), csv);
            Assert.Contains(Line(Common.RecordsFound, 23), csv);
            Assert.Equal(23, csv.Count(l => l.Contains(pcA) || l.Contains(pcB)));
            Assert.Contains(Line("12 May 2026 (09:00:00)", pcA, "corp", "x-" + t, Common.Critical, "Updates", "Office", Common.ScheduledScan, Common.Installed), csv);

            csv = Csv("PMClientWiseTableExportCSV", Filter(group, "GroupName", groupName, "PatchStatus", -1, "ReportType", 1, "RecordCount", 2));
            // The client-wise export lines carry the same cells as the table rows.
            Assert.Equal(clientRows.Select(r => Line(r)), csv.Where(l => l.Contains(pcA) || l.Contains(pcB)));

            csv = Csv("PMPatchWiseTableExportCSV", Filter(group, "GroupName", groupName, "PatchStatus", -1, "ReportType", 2, "RecordCount", 21));
            Assert.Equal(21, csv.Count(l => l.Contains(t)));
            // x is missing on pcB (its failed row) and installed on pcA.
            Assert.Contains(Line("x-" + t, Common.Critical, 1, 1), csv);
        }

        [Fact]
        public void PopupsListThePatchesOfAnEndpointAndTheEndpointsOfAPatch()
        {
            string groupName = App.NewId("group"), pcA = App.NewId("pcA"), pcB = App.NewId("pcB"), title = App.NewId("x");
            int group = AddGroup(groupName);
            int a = AddClient(group, pcA), b = AddClient(group, pcB);
            int x = AddPatch(title, 3);
            Record(a, x, 8, 9);
            Record(b, x, 7, 11, scanType: 1, error: 5023);

            Assert.Contains(pcB, App.Text(App.Get("/Reports.aspx/PMPatchListPopup?patchStatus=3&clientId=" + b + "&endpointName=" + pcB + "&recordCount=1")));
            // In this popup the application comes before the category, the reverse of the
            // all-records view, and error 5023 appears as its resource text.
            string[] failed = { "12 May 2026 (11:00:00)", title, Common.Critical, "Office", "Updates", Common.PatchError5023 };
            string patches = Post("PMPatchListPopupTable", Filter(group, "ClientId", b, "PatchStatus", 3, "RecordCount", 1, "PageNumber", 1));
            Assert.Equal("1", Count(patches));
            Assert.Equal(new[] { failed }, Rows(patches));
            string[] csv = Csv("PMPatchListPopupTableExportCSV", Filter(group, "GroupName", groupName, "ClientId", b, "PatchStatus", 3, "RecordCount", 1));
            // The status filter 3 is named as installation failed, and the record is the last line
            // of the file.
            Assert.Contains(Line(Common.PatchStatus, Common.InstallationFailed), csv);
            Assert.Equal(Line(failed), csv.Last());

            Assert.Contains(title, App.Text(App.Get("/Reports.aspx/PMClientListPopup?patchStatus=1&patchId=" + x + "&patchTitle=" + title + "&recordCount=1")));
            // Filtered on installed patch x, the client list popup shows pcA with its group, IP
            // and scan type.
            string[] installed = { "12 May 2026 (09:00:00)", pcA, "corp", groupName, "10.4.4.4", Common.ScheduledScan };
            Assert.Equal(new[] { installed }, Rows(Post("PMClientListPopupTable", Filter(group, "PatchId", x, "PatchStatus", 1, "RecordCount", 1, "PageNumber", 1))));
            csv = Csv("PMClientListPopupTableExportCSV", Filter(group, "GroupName", groupName, "PatchId", x, "PatchTitle", title, "PatchStatus", 1, "RecordCount", 1));
            Assert.Contains(Line(Common.PatchTitle, title), csv);
            Assert.Equal(Line(installed), csv.Last());
        }

        [Fact]
        public void PatchDetailsCsvWritesTheDetailsOfThePatch()
        {
            string kb = App.NewId("KB");
            int patch = Insert("INSERT INTO pm_patch_master(patch_guid, patch_revision, patch_title, severity_id, kb_article_no, vendor, max_download_size, eula_accept_required, patch_desc) "
                + "VALUES(@p0, 1, @p1, 2, @p0, 'Microsoft', 1572864, 1, 'Fixes \"it\"')", kb, kb + " title");

            // The details CSV is fetched by GET, with the user and product type in the query
            // string.
            HttpResponseMessage response = App.Get("/Reports.aspx/PatchDetailsCsv?PatchId=" + patch + "&LoggedInUser=admin&ProductType=1");
            Assert.Equal("attachment; filename=PatchDetails.csv", string.Join("", response.Content.Headers.GetValues("content-disposition")));
            // Unlike Csv, the byte order mark is not stripped here, so it starts the first line.
            string[] csv = Encoding.Unicode.GetString(response.Content.ReadAsByteArrayAsync().Result).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            Assert.Equal("\uFEFF" + Line(Common.PatchDetails), csv[0]);
            Assert.Contains(Line(Common.PatchTitle, kb + " title"), csv);
            Assert.Contains(Line(Common.KbArticleNumber, kb), csv);
            // severity_id 2 is shown as important.
            Assert.Contains(Line(Common.Severity, Common.Important), csv);
            // 1572864 bytes divided by 1048576 gives 1.5 MB.
            Assert.Contains(Line(Common.MaxDownloadSize, "1.5 MB"), csv);
            Assert.Contains(Line(Common.EulaStatus, Common.Required), csv);
            // The quotes around it in the description are doubled in the export.
            Assert.Equal(Line(Common.Description, "Fixes \"\"it\"\""), csv.Last());
        }

        [Fact]
        public void PatchStatusSplitsRecordsIntoMissingInstalledDownloadedAndFailed()
        {
            string pc = App.NewId("pc");
            int group = AddGroup(App.NewId("group"));
            int client = AddClient(group, pc);
            var titles = new Dictionary<int, string>();
            // -1 stands for a row whose installation_status is NULL.
            foreach (int status in new[] { -1, 0, 4, 6, 7, 8 })
            {
                titles[status] = App.NewId("s" + status);
                Record(client, AddPatch(titles[status], 1), status < 0 ? (int?)null : status, 10);
            }

            // Filter 0, missing, counts every row except the installed status 8, NULL included.
            Assert.Equal("6", Count(Post("PMAllRecordsTable", Filter(group, "PatchStatus", -1, "GetCount", true, "PageNumber", 1))));
            Assert.Equal("5", Count(Post("PMAllRecordsTable", Filter(group, "PatchStatus", 0, "GetCount", true, "PageNumber", 1))));
            var installed = Rows(Post("PMAllRecordsTable", Filter(group, "PatchStatus", 1, "GetCount", true, "PageNumber", 1)));
            Assert.Equal(new[] { titles[8] + " " + Common.Installed }, installed.Select(r => r[3] + " " + r[8]));

            // Status 4 and 6 count both as missing and as downloaded, 7 as missing and failed, and
            // 8 only as installed.
            var expected = new Dictionary<int, int[]>
            {
                { 0, new[] { -1, 0, 4, 6, 7 } }, { 1, new[] { 8 } }, { 2, new[] { 4, 6 } }, { 3, new[] { 7 } }
            };
            foreach (var e in expected)
            {
                var rows = Rows(Post("PMPatchListPopupTable", Filter(group, "ClientId", client, "PatchStatus", e.Key, "PageNumber", 1)));
                // The missing and downloaded popups start with the title; the installed and failed
                // ones start with the date, so there the title is the second cell.
                int column = e.Key == 0 || e.Key == 2 ? 0 : 1;
                Assert.Equal(e.Value.Select(s => titles[s]).OrderBy(s => s), rows.Select(r => r[column]).OrderBy(s => s));
            }
            Assert.Equal(new[] { new[] { pc, "corp", "5", "2", "1", "1" } }, Rows(Post("PMClientWiseTable", Filter(group, "PageNumber", 1))));
        }

        [Fact]
        public void ThePatchListPopupOfAClientWiseCountListsThatManyPatches()
        {
            string t = App.NewId("t");
            int group = AddGroup(App.NewId("group")), client = AddClient(group, App.NewId("pc"));
            foreach (int severity in new[] { 0, 2, 3 })
            {
                Record(client, AddPatch(severity + "-" + t, severity), 0, 10);
            }

            string table = Post("PMClientWiseTable", Filter(group, "PageNumber", 1));
            // Takes the link on the client's missing count of 3, and decodes &amp; in its href
            // before the GET.
            string link = Regex.Match(table, "<a href=\"(/Reports.aspx/PMPatchListPopup\\?patchStatus=0&amp;[^\"]*)\">3</a>").Groups[1].Value;
            string popup = App.Text(App.Get(WebUtility.HtmlDecode(link)));
            // Every name/value input of the popup is posted back unchanged, so the list sees only
            // what the popup carries.
            var fields = Regex.Matches(popup, "name=\"([^\"]*)\" value=\"([^\"]*)\"").Cast<Match>()
                .Select(m => App.Field(m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value))).ToArray();
            string list = Post("PMPatchListPopupTable", fields);

            // The count reached through the link must equal the client-wise figure for all three
            // severities.
            Assert.Equal("3", Count(list));
            Assert.Equal(3, Rows(list).Count);
        }

        [Fact]
        public void SeverityFilterTakesZeroAsLowAndEachSeverityHasItsText()
        {
            string groupName = App.NewId("group"), t = App.NewId("t");
            int group = AddGroup(groupName);
            int client = AddClient(group, App.NewId("pc"));
            int?[] severities = { 0, 1, 2, 3, 4, null };
            for (int i = 0; i < severities.Length; i++)
            {
                Record(client, AddPatch(i + "-" + t, severities[i]), 0, 10);
            }

            // Severity 4 and a NULL severity both show as unspecified.
            var texts = new[] { Common.Low, Common.Moderate, Common.Important, Common.Critical, Common.Unspecified, Common.Unspecified };
            Assert.Equal(texts, Rows(Post("PMPatchWiseTable", Filter(group, "PageNumber", 1))).Select(r => r[1]));
            // SeverityId 0 filters on low; it is not taken as no filter.
            Assert.Equal(new[] { "0-" + t }, Rows(Post("PMPatchWiseTable", Filter(group, "SeverityId", 0, "PageNumber", 1))).Select(r => r[0]));
            // Filter 4 picks up both severity 4 and NULL.
            Assert.Equal(new[] { "4-" + t, "5-" + t }, Rows(Post("PMPatchWiseTable", Filter(group, "SeverityId", 4, "PageNumber", 1))).Select(r => r[0]));
            Assert.Equal("1", Count(Post("PMAllRecordsTable", Filter(group, "SeverityId", 0, "PatchStatus", -1, "GetCount", true, "PageNumber", 1))));
            Assert.Equal("1", Count(Post("PMPatchWiseTable", Filter(group, "SeverityId", 3, "GetCount", true, "PageNumber", 1))));
            Assert.Equal("2", Rows(Post("PMClientWiseTable", Filter(group, "SeverityId", 4, "PageNumber", 1))).Single()[2]);

            foreach (var filter in new Dictionary<int, string> { { -1, Common.All }, { 0, Common.Low }, { 3, Common.Critical }, { 7, Common.Unspecified } })
            {
                // The export's severity line names the filter: -1 as All, and 7, which no patch
                // has, as unspecified.
                string[] csv = Csv("PMAllRecordsTableExportCSV", Filter(group, "GroupName", groupName, "SeverityId", filter.Key, "PatchStatus", -1, "RecordCount", 0));
                Assert.Contains(Line(Common.Severity, filter.Value), csv);
            }
        }
    }
}
