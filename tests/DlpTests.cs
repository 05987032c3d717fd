/*
 * Seeds groups, endpoints, on-access incidents and data-at-rest scans with findings straight into
 * the database. It then requests the DLP report pages, posts their filter forms and fetches their
 * CSV exports through the App helper, checking the HTML, the drill-down links and the export
 * lines. Each test makes its own group and endpoint with App.NewId and filters by that group, so
 * the expected counts come from the rows that test inserts. Post, Csv, Line, Header and Link
 * rebuild requests and expected output in the shape the reports use. Range sets January 2024 as
 * the period, so rows dated 1 February fall outside it.
 */
using epswebapp.Resources;
using epswebapp.Tests.Support;
using epswebapp.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// The data loss prevention reports: on-access incidents (page, chart, table, CSV and the top user,
    /// content type and application drill-downs) and data-at-rest scans (page, chart, table, CSV and the
    /// scan and matched item drill-downs).
    /// </summary>
    public class DlpTests
    {
        /// <summary>
        /// Report period for every form and CSV query. The end date takes in 31 January at 23:00,
        /// since incidents at that time are counted while one at 1 February 00:00 is not.
        /// </summary>
        private const string Range = "StartDate=01 Jan 2024&EndDate=31 Jan 2024";
        /// <summary>
        /// Csv appends this to every export query; the LoggedInUser value reappears as the
        /// generated-by line that Header expects.
        /// </summary>
        private const string CsvExtras = "&LoggedInUser=admin&ProductType=1";
        /// <summary>
        /// Indexed by channel id: AddIncident stores Channels[channelId] as the channel type, so
        /// ids run from 0 (empty name) to 6. Any other id throws IndexOutOfRangeException before
        /// the insert.
        /// </summary>
        private static readonly string[] Channels = { "", "Removable devices", "Applications", "Network share", "Clipboard", "Print screen", "Printer" };
        /// <summary>
        /// Indexed by content type id in the same way: 2 is stored as Confidential data, 3 as
        /// User-defined dictionary and 0 as an empty name, which CSV rows show as an empty field.
        /// Ids above 3 throw.
        /// </summary>
        private static readonly string[] ContentTypes = { "", "Files copied", "Confidential data", "User-defined dictionary" };

        /// <summary>
        /// Inserts the group and reads its generated id back by name, so the name passed should not
        /// already be in the groups table.
        /// </summary>
        private static int AddGroup(string name)
        {
            App.Exec("INSERT INTO groups(GroupName) VALUES(@p0)", name);
            return Convert.ToInt32(App.Scalar("SELECT GroupId FROM groups WHERE GroupName=@p0", name));
        }

        private static int AddClient(string computerName, int groupId)
        {
            App.Exec("INSERT INTO client_master(guid, computer_name, domain_name, str_ip_address, GroupId) VALUES(@p0, @p1, 'corp', '10.1.1.1', @p2)", App.NewId("guid"), computerName, groupId);
            return Convert.ToInt32(App.Scalar("SELECT client_id FROM client_master WHERE computer_name=@p0", computerName));
        }

        /// <summary>
        /// An on-access incident; the file path names it, the application (channel 2) also sends mail fields.
        /// </summary>
        private static void AddIncident(int clientId, int userId, string user, string date, int channelId, int contentTypeId, string path, int applicationId = 0)
        {
            // matched_item, channel_details and action_taken are fixed to Visa, details and
            // Blocked. With applicationId 0 the sender, receiver and subject are null and the
            // application name is empty. Any other id gets the same mail fields, including a
            // subject with embedded quotes that the CSV export shows doubled.
            App.Exec("INSERT INTO dlp_oa_incident(client_id, user_id, username, incident_date, file_path, content_type_id, content_type, matched_item, channel_id, channel_type, channel_details, action_taken, sender, receiver, subject, application_id, application_name) " +
                "VALUES(@p0, @p1, @p2, @p3, @p4, @p5, @p6, 'Visa', @p7, @p8, 'details', 'Blocked', @p9, @p10, @p11, @p12, @p13)",
                clientId, userId, user, date, path, contentTypeId, ContentTypes[contentTypeId], channelId, Channels[channelId],
                applicationId == 0 ? null : "ann@corp", applicationId == 0 ? null : "x@y", applicationId == 0 ? null : "Q \"1\"", applicationId, applicationId == 0 ? "" : "Mail");
        }

        /// <summary>
        /// Every scan has type Scheduled; its findings point back to it through scanId.
        /// </summary>
        private static void AddScan(string scanId, int clientId, string user, string date)
        {
            App.Exec("INSERT INTO dlp_od_scan(scan_info_id, client_id, username, scan_start_date, scan_type) VALUES(@p0, @p1, @p2, @p3, 'Scheduled')", scanId, clientId, user, date);
        }

        /// <summary>
        /// Each finding is a txt file in category Financial, and the matched item is named item
        /// plus its id, so item 1 shows as item1 in the chart.
        /// </summary>
        private static void AddFinding(string scanId, string date, int contentTypeId, int itemId, string path)
        {
            App.Exec("INSERT INTO dlp_od_incident(scan_info_id, incident_date, file_type, file_path, content_type_id, content_type, conf_data_cat, matched_item_id, matched_item) " +
                "VALUES(@p0, @p1, 'txt', @p2, @p3, @p4, 'Financial', @p5, @p6)", scanId, date, path, contentTypeId, ContentTypes[contentTypeId], itemId, "item" + itemId);
        }

        private static string Post(string action, string fields)
        {
            // Turns an ampersand-joined query into form fields by splitting on & and then on =. A
            // value containing either sign is cut short, and a pair without = throws. For example,
            // Range becomes StartDate "01 Jan 2024" and EndDate "31 Jan 2024".
            return App.Text(App.PostForm("/Reports.aspx/" + action, fields.Split('&').Select(f => App.Field(f.Split('=')[0], f.Split('=')[1])).ToArray()));
        }

        private static string[] Csv(string action, string query)
        {
            // Exports are fetched by GET with the fields in the query string, whereas the tables
            // are posted as forms.
            var response = App.Get("/Reports.aspx/" + action + "?" + query + CsvExtras);
            // The body is decoded as UTF-16 little-endian without dropping the byte order mark, so
            // the first line starts with U+FEFF as Header expects. Splitting on
            // Environment.NewLine keeps the empty string after the last line break, which is why
            // every expected array ends with an empty string.
            return Encoding.Unicode.GetString(response.Content.ReadAsByteArrayAsync().Result).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        }

        private static string Line(params object[] fields)
        {
            // Builds one expected export line by wrapping each field in double quotes and joining
            // the fields with tabs. Inner quotes are not doubled here, so callers write them
            // already doubled.
            return string.Join("\t", fields.Select(f => "\"" + f + "\""));
        }

        /// <summary>
        /// The header block of an export of January 2024 for one group, all computers and users.
        /// </summary>
        private static string[] Header(string title, string summary, string group, int count)
        {
            // Twelve lines: the title behind the byte order mark, product, generation date,
            // generator, a blank pair, summary, period, group, endpoint and user (both All),
            // record count and a second blank pair. The generation date is rebuilt from
            // DateTime.Now with the same formatter, so it matches only when the request and the
            // assertion produce the same formatted date.
            return new[] { "\uFEFF\"" + title + "\"", Line(Common.ProductName, Common.EndpointSecurity + " - " + Common.Business),
                Line(Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)), Line(Common.Generatedby, "admin"), Line("", ""),
                Line(Common.ReportSummary, summary), Line(Common.DateRange, "01 Jan 2024-31 Jan 2024"), Line(Common.Group, group),
                Line(Common.EndpointName, Common.All), Line(Common.UserName, Common.All), Line(Common.RecordsFound, count), Line("", "") };
        }

        private static string Link(string action, string query)
        {
            // Expected hrefs appear HTML-encoded in the page, so each & of the query becomes
            // &amp;. Other characters are left as given.
            return "/Reports.aspx/" + action + "?" + query.Replace("&", "&amp;");
        }

        [Fact]
        public void OnAccessReportShowsPagesChartTableAndCsvOfTheChosenGroup()
        {
            string groupName = App.NewId("group"), pc = App.NewId("pc");
            int group = AddGroup(groupName), client = AddClient(pc, group);
            // Four incidents. Ann has a confidential-data incident on removable devices and a
            // dictionary match in application 7. Bob has a print screen incident with content type
            // 0 at 31 Jan 23:00, plus a removable-device incident at 1 Feb 00:00 that the period
            // excludes.
            AddIncident(client, 1, "ann", "2024-01-10 10:00:00", 1, 2, "c:\\a");
            AddIncident(client, 1, "ann", "2024-01-11 10:00:00", 2, 3, "c:\\b", 7);
            AddIncident(client, 2, "bob", "2024-01-31 23:00:00", 5, 0, "c:\\c");
            AddIncident(client, 2, "bob", "2024-02-01 00:00:00", 1, 2, "c:\\late");

            Assert.Contains("<option value=\"" + group + "\">" + groupName + "</option>", App.Text(App.Get("/Reports.aspx/Dlp")));
            // The on-access page offers a channel picker whose value 6 is printer activity,
            // matching index 6 of Channels.
            Assert.Contains("<option value=\"6\">" + Common.PrinterActivity + "</option>", App.Text(App.Get("/Reports.aspx/DlpOnAccessScan")));

            // ChannelId 0 keeps every channel. Removable devices counts 1 because the February
            // incident is out of range, and network share still gets a row with 0.
            string chart = Post("DlpOnAccessScanChart", Range + "&GroupId=" + group + "&ChannelId=0");
            foreach (var count in new[] { Tuple.Create(Common.RemovableDevices, 1), Tuple.Create(Common.Applications, 1), Tuple.Create(Common.NetworkShare, 0), Tuple.Create(Common.PrintScreen, 1) })
                Assert.Contains("<tr><td>" + count.Item1 + "</td><td>" + count.Item2 + "</td></tr>", chart);
            // Top-user link: ann (user 1) has two in-period incidents on this endpoint, hence
            // recordCount=2, with the endpoint name and address from client_master.
            Assert.Contains(Link("DlpOATopUserDetails", "userId=1&clientId=" + client + "&userName=ann&endpointName=" + pc + "&ipAddress=10.1.1.1&recordCount=2"), chart);
            // Content type 2 counts only ann's confidential-data incident, because bob's February
            // one is out of range. Content type 4 counts bob's print screen incident, whose own
            // content type is 0.
            Assert.Contains(Link("DlpOAContentTypeDetails", "contentTypeId=2&recordCount=1"), chart);
            Assert.Contains(Link("DlpOAContentTypeDetails", "contentTypeId=4&recordCount=1"), chart);
            // Although ann's second incident has application 7, the chart holds no application
            // drill-down link.
            Assert.DoesNotContain("DlpOAApplicationDetails", chart);

            // GetCount=true asks for the total, which is the three January incidents. Dates render
            // as day, month and year with the time in brackets.
            string table = Post("DlpOnAccessScanTable", Range + "&GroupId=" + group + "&ChannelId=0&GetCount=true&PageNumber=1");
            Assert.Contains(Common.RecordsFound + ": 3", table);
            Assert.Contains("<td>11 Jan 2024 (10:00:00)</td><td>" + pc + "</td><td>ann</td>", table);
            Assert.DoesNotContain("late", table);

            // The expected export has rows newest first. Null mail fields and the empty content
            // type name export as empty fields, and the subject's quotes come out doubled.
            string[] csv = Csv("DlpOnAccessScanTableExportCSV", Range + "&GroupId=" + group + "&GroupName=" + groupName + "&ChannelId=0&RecordCount=3");
            Assert.Equal(Header(Common.DataLossPreventionReport, Common.DataLossPrevention, groupName, 3).Concat(new[] {
                Line(Common.DateAndTime, Common.EndpointName, Common.UserName, Common.Domain, Common.IPAddress, Common.Source, Common.ContentType, Common.MatchedItem, Common.Channel, Common.ChannelDetails, Common.Sender, Common.Receiver, Common.Subject, Common.ActionTaken),
                Line("31 Jan 2024 (23:00:00)", pc, "bob", "corp", "10.1.1.1", "c:\\c", "", "Visa", "Print screen", "details", "", "", "", "Blocked"),
                Line("11 Jan 2024 (10:00:00)", pc, "ann", "corp", "10.1.1.1", "c:\\b", "User-defined dictionary", "Visa", "Applications", "details", "ann@corp", "x@y", "Q \"\"1\"\"", "Blocked"),
                Line("10 Jan 2024 (10:00:00)", pc, "ann", "corp", "10.1.1.1", "c:\\a", "Confidential data", "Visa", "Removable devices", "details", "", "", "", "Blocked"), "" }).ToArray(), csv);
        }

        [Fact]
        public void OnAccessDrillDownsShowTheIncidentsOfTheUserTheContentTypeAndTheApplication()
        {
            // Each drill-down below tells the incidents apart by file path. Ann's c:\a is
            // confidential data on removable devices, and her c:\b is a dictionary match in
            // application 7. Bob's c:\c is confidential data in application 8.
            string groupName = App.NewId("group"), pc = App.NewId("pc");
            int group = AddGroup(groupName), client = AddClient(pc, group);
            AddIncident(client, 1, "ann", "2024-01-10 10:00:00", 1, 2, "c:\\a");
            AddIncident(client, 1, "ann", "2024-01-11 10:00:00", 2, 3, "c:\\b", 7);
            AddIncident(client, 2, "bob", "2024-01-12 10:00:00", 2, 2, "c:\\c", 8);
            string filter = Range + "&GroupId=" + group + "&ChannelId=0&PageNumber=1";

            // The top-user popup is a form posting to DlpOATopUsersTable with the client id in a
            // hidden field, so the table posted next filters by both user and endpoint.
            string popup = App.Text(App.Get("/Reports.aspx/DlpOATopUserDetails?userId=1&clientId=" + client + "&userName=ann&endpointName=" + pc + "&ipAddress=10.1.1.1&recordCount=2"));
            Assert.Contains("action=\"/Reports.aspx/DlpOATopUsersTable\"", popup);
            Assert.Contains("name=\"ClientId\" value=\"" + client + "\"", popup);
            // User 1 on this client has two incidents; bob's c:\c is left out.
            string table = Post("DlpOATopUsersTable", filter + "&UserId=1&ClientId=" + client + "&recordCount=2");
            Assert.Contains(Common.RecordsFound + ": 2", table);
            Assert.Contains("c:\\a", table);
            Assert.DoesNotContain("c:\\c", table);
            // Skip(14) drops the header block and the column titles, leaving only the data rows.
            // The user export has no endpoint, user or address columns, and its rows run newest
            // first.
            Assert.Equal(new[] { Line("11 Jan 2024 (10:00:00)", "corp", "c:\\b", "User-defined dictionary", "Visa", "Applications", "details", "ann@corp", "x@y", "Q \"\"1\"\"", "Blocked"),
                Line("10 Jan 2024 (10:00:00)", "corp", "c:\\a", "Confidential data", "Visa", "Removable devices", "details", "", "", "", "Blocked"), "" },
                Csv("DlpOATopUsersTableExportCSV", filter + "&UserId=1&ClientId=" + client + "&RecordCount=2&UserName=ann&IPAddress=10.1.1.1").Skip(14));

            // The content type popup keeps the id in a hidden field for its table post.
            Assert.Contains("name=\"ContentTypeId\" value=\"2\"", App.Text(App.Get("/Reports.aspx/DlpOAContentTypeDetails?contentTypeId=2&recordCount=2")));
            // ContentTypeId 2 matches ann's c:\a and bob's c:\c although they are on different
            // channels, but not the dictionary incident c:\b.
            table = Post("DlpOAContentTypeTable", filter + "&ContentTypeId=2&recordCount=2");
            Assert.Contains("c:\\a", table);
            Assert.Contains("c:\\c", table);
            Assert.DoesNotContain("c:\\b", table);
            // This export asks for content type 3, so its only row is c:\b. Skip(13) leaves the
            // data rows and the trailing empty string.
            Assert.Equal(new[] { Line("11 Jan 2024 (10:00:00)", pc, "ann", "corp", "10.1.1.1", "c:\\b", "User-defined dictionary", "Visa", "Applications", "details", "ann@corp", "x@y", "Q \"\"1\"\"", "Blocked"), "" },
                Csv("DlpOAContentTypeTableExportCSV", filter + "&ContentTypeId=3&RecordCount=1").Skip(13));

            // The application popup shows the name from the query and keeps the application id in
            // a hidden field.
            popup = App.Text(App.Get("/Reports.aspx/DlpOAApplicationDetails?applicationId=7&recordCount=1&applicationName=Mail&channelType=Applications"));
            Assert.Contains(Common.ApplicationName + ": Mail", popup);
            Assert.Contains("name=\"applicationId\" value=\"7\"", popup);
            // Application 7 covers ann's incident only; application 8 is bob's.
            table = Post("DlpOAApplicationTable", filter + "&applicationId=7&recordCount=1");
            Assert.Contains("<td>11 Jan 2024 (10:00:00)</td><td>" + pc + "</td><td>ann</td>", table);
            Assert.DoesNotContain("c:\\c", table);
            // After Skip(12), the application 8 export opens with application name and channel
            // lines, then the column titles. Bob's row has the same mail fields as ann's, because
            // AddIncident sets them alike for every non-zero application id.
            Assert.Equal(new[] { Line(Common.ApplicationName, "Mail"), Line(Common.Channel, "Applications"), Line("", ""),
                Line(Common.DateAndTime, Common.EndpointName, Common.UserName, Common.Domain, Common.IPAddress, Common.Source, Common.ContentType, Common.MatchedItem, Common.Sender, Common.Receiver, Common.Subject, Common.ActionTaken),
                Line("12 Jan 2024 (10:00:00)", pc, "bob", "corp", "10.1.1.1", "c:\\c", "Confidential data", "Visa", "ann@corp", "x@y", "Q \"\"1\"\"", "Blocked"), "" },
                Csv("DlpOAApplicationTableExportCSV", filter + "&applicationId=8&RecordCount=1&ApplicationName=Mail&Channel=Applications").Skip(12));
        }

        [Fact]
        public void DataAtRestReportShowsPageChartTableAndCsvOfTheChosenGroup()
        {
            // One January scan by ann has two confidential-data findings on item 1 and a
            // dictionary finding on item 9. One scan by bob on 1 February falls outside the
            // period.
            string groupName = App.NewId("group"), pc = App.NewId("pc"), scan1 = App.NewId("scan"), scan2 = App.NewId("scan");
            int group = AddGroup(groupName), client = AddClient(pc, group);
            AddScan(scan1, client, "ann", "2024-01-05 09:00:00");
            AddFinding(scan1, "2024-01-05 09:01:00", 2, 1, "c:\\1");
            AddFinding(scan1, "2024-01-05 09:02:00", 2, 1, "c:\\2");
            AddFinding(scan1, "2024-01-05 09:03:00", 3, 9, "c:\\3");
            AddScan(scan2, client, "bob", "2024-02-01 09:00:00");

            // The data-at-rest page's content type picker lists value 3 as user-defined
            // dictionary, as in ContentTypes.
            Assert.Contains("<option value=\"3\">" + Common.UserDefinedDictionary + "</option>", App.Text(App.Get("/Reports.aspx/DlpOnDemand")));

            string chart = Post("DlpOnDemandScanChart", Range + "&GroupId=" + group + "&ContentTypeId=0");
            // Each chart row links to its matched item's details with the content type and finding
            // count: two for item1, one for item9. The trailing &amp; only checks that more query
            // fields follow.
            Assert.Contains("<tr><td>item1</td><td><a href=\"" + Link("DlpODChartDetails", "matchedItemId=1&matchedItem=item1&contentTypeId=2&recordCount=2") + "&amp;", chart);
            Assert.Contains("<tr><td>item9</td><td><a href=\"" + Link("DlpODChartDetails", "matchedItemId=9&matchedItem=item9&contentTypeId=3&recordCount=1") + "&amp;", chart);

            // Table rows are scans, not findings, so one record is found and bob's out-of-range
            // scan is absent.
            string table = Post("DlpOnDemandScanTable", Range + "&GroupId=" + group + "&ContentTypeId=0&GetCount=true&PageNumber=1");
            Assert.Contains(Common.RecordsFound + ": 1", table);
            // The scan details link carries the percent-encoded scan time: spaces become %20,
            // brackets %28 and %29, and colons %3A. It also carries recordCount=3 for the scan's
            // three findings.
            Assert.Contains(Link("DlpODTableDetails", "scanInfoId=" + scan1 + "&scanDateTime=05%20Jan%202024%20%2809%3A00%3A00%29&recordCount=3&endpointName=" + pc + "&userName=ann&ipAddress=10.1.1.1"), table);
            Assert.DoesNotContain(scan2, table);

            string[] csv = Csv("DlpOnDemandScanTableExportCSV", Range + "&GroupId=" + group + "&GroupName=" + groupName + "&ContentTypeId=0&RecordCount=1");
            // The scan row counts its findings by content type: 2 confidential data and 1
            // dictionary.
            Assert.Equal(Header(Common.DataAtRestScanReport, Common.DataAtRestScan, groupName, 1).Concat(new[] {
                Line(Common.DateAndTime, Common.EndpointName, Common.UserName, Common.Domain, Common.IPAddress, Common.ScanType, Common.ConfidentialDataIncidents, Common.DataDictionaryIncidents),
                Line("05 Jan 2024 (09:00:00)", pc, "ann", "corp", "10.1.1.1", "Scheduled", 2, 1), "" }).ToArray(), csv);
        }

        [Fact]
        public void DataAtRestDrillDownsShowTheFindingsOfTheScanAndOfTheMatchedItem()
        {
            string groupName = App.NewId("group"), pc = App.NewId("pc"), scan = App.NewId("scan");
            int group = AddGroup(groupName), client = AddClient(pc, group);
            // One scan with a confidential-data finding on item 1 at 09:01 and a dictionary
            // finding on item 9 at 09:02.
            AddScan(scan, client, "ann", "2024-01-05 09:00:00");
            AddFinding(scan, "2024-01-05 09:01:00", 2, 1, "c:\\1");
            AddFinding(scan, "2024-01-05 09:02:00", 3, 9, "c:\\2");

            // The popup posts to DlpODTabularDetailsTable with the scan id in a hidden field;
            // scanDateTime is passed unencoded here.
            string popup = App.Text(App.Get("/Reports.aspx/DlpODTableDetails?scanInfoId=" + scan + "&scanDateTime=05 Jan 2024&recordCount=2&endpointName=" + pc + "&userName=ann&ipAddress=10.1.1.1"));
            Assert.Contains("action=\"/Reports.aspx/DlpODTabularDetailsTable\"", popup);
            Assert.Contains("name=\"ScanInfoId\" value=\"" + scan + "\"", popup);
            // ContentTypeId 0 keeps both findings, so two records are found, and the dictionary
            // row shows file type, path and type name.
            string table = Post("DlpODTabularDetailsTable", "ScanInfoId=" + scan + "&ContentTypeId=0&PageNumber=1&recordCount=2");
            Assert.Contains(Common.RecordsFound + ": 2", table);
            Assert.Contains("<td>05 Jan 2024 (09:02:00)</td><td>txt</td><td>c:\\2</td><td>User-defined dictionary</td>", table);
            // With ContentTypeId 2 the export has only the item1 finding. Skip(10) starts at the
            // address line, which shows the posted IPAddress, followed by the record count and the
            // column titles.
            Assert.Equal(new[] { Line(Common.IPAddress, "10.1.1.1"), Line(Common.RecordsFound, 1), Line("", ""),
                Line(Common.ScanDateAndTime, Common.FileType, Common.FilePath, Common.ContentType, Common.Type, Common.MatchedItem),
                Line("05 Jan 2024 (09:01:00)", "txt", "c:\\1", "Confidential data", "Financial", "item1"), "" },
                Csv("DlpODTabularDetailsTableExportCSV", "ScanInfoId=" + scan + "&ContentTypeId=2&RecordCount=1&IPAddress=10.1.1.1").Skip(10));
            // Without an IPAddress field, the same line reads All.
            Assert.Equal(Line(Common.IPAddress, Common.All), Csv("DlpODTabularDetailsTableExportCSV", "ScanInfoId=" + scan + "&ContentTypeId=2&RecordCount=1")[10]);

            // otherItemIds is empty for a named item. The popup shows the item name and keeps its
            // id in a hidden field.
            popup = App.Text(App.Get("/Reports.aspx/DlpODChartDetails?matchedItemId=9&matchedItem=item9&contentTypeId=3&recordCount=1&otherItemIds="));
            Assert.Contains(Common.MatchedItem + ": item9", popup);
            Assert.Contains("name=\"MatchedItemId\" value=\"9\"", popup);
            // Item 9 with content type 3 returns only the 09:02 finding, with endpoint and user
            // taken from its scan.
            table = Post("DlpODChartDetailsTable", Range + "&GroupId=" + group + "&MatchedItemId=9&ContentTypeId=3&PageNumber=1&recordCount=1");
            Assert.Contains("<td>05 Jan 2024 (09:02:00)</td><td>" + pc + "</td><td>ann</td>", table);
            Assert.DoesNotContain("c:\\1", table);
            // The matched-item export puts address before domain, and Skip(12) leaves the column
            // titles as its first remaining line.
            Assert.Equal(new[] { Line(Common.ScanDateAndTime, Common.EndpointName, Common.UserName, Common.IPAddress, Common.Domain, Common.FileType, Common.FilePath),
                Line("05 Jan 2024 (09:01:00)", pc, "ann", "10.1.1.1", "corp", "txt", "c:\\1"), "" },
                Csv("DlpODChartDetailsTableExportCSV", Range + "&GroupId=" + group + "&MatchedItemId=1&ContentTypeId=2&RecordCount=1").Skip(12));
        }

        [Fact]
        public void ChannelFilterKeepsTheIncidentsOfTheChosenChannel()
        {
            string pc = App.NewId("pc");
            int group = AddGroup(App.NewId("group")), client = AddClient(pc, group);
            // Three incidents by ann on channels 1, 5 and 6; the last two have content type 0.
            AddIncident(client, 1, "ann", "2024-01-10 10:00:00", 1, 2, "c:\\removable");
            AddIncident(client, 1, "ann", "2024-01-11 10:00:00", 5, 0, "c:\\screen");
            AddIncident(client, 1, "ann", "2024-01-12 10:00:00", 6, 0, "c:\\printer");
            string filter = Range + "&GroupId=" + group + "&PageNumber=1";

            // Channel 1 keeps only the removable-device incident.
            string table = Post("DlpOnAccessScanTable", filter + "&ChannelId=1&GetCount=true");
            Assert.Contains(Common.RecordsFound + ": 1", table);
            Assert.Contains("c:\\removable", table);
            Assert.DoesNotContain("c:\\screen", table);

            // With channel 5 the chart counts only print screen but still shows removable devices
            // with 0. The confidential-data link counts 0 because its incident is on channel 1.
            string chart = Post("DlpOnAccessScanChart", filter + "&ChannelId=5");
            Assert.Contains("<tr><td>" + Common.PrintScreen + "</td><td>1</td></tr>", chart);
            Assert.Contains("<tr><td>" + Common.RemovableDevices + "</td><td>0</td></tr>", chart);
            Assert.Contains(Link("DlpOAContentTypeDetails", "contentTypeId=2&recordCount=0"), chart);

            // Content types 4 and 5 of the chart are the print screen and printer channels.
            table = Post("DlpOAContentTypeTable", filter + "&ChannelId=0&ContentTypeId=5&recordCount=1");
            Assert.Contains("c:\\printer", table);
            Assert.DoesNotContain("c:\\screen", table);
            // The channel filter also applies inside the content type drill-down: channel 5
            // returns the print screen incident and not the removable-device one.
            table = Post("DlpOAContentTypeTable", filter + "&ChannelId=5&ContentTypeId=0&recordCount=1");
            Assert.Contains("c:\\screen", table);
            Assert.DoesNotContain("c:\\removable", table);
        }

        [Fact]
        public void ContentTypeFilterKeepsTheScansAndIncidentsOfTheChosenType()
        {
            string pc = App.NewId("pc"), confidential = App.NewId("scan"), dictionary = App.NewId("scan");
            int group = AddGroup(App.NewId("group")), client = AddClient(pc, group);
            // A confidential-data scan and a dictionary scan, plus one on-access incident of each
            // content type, all on channel 1.
            AddScan(confidential, client, "ann", "2024-01-05 09:00:00");
            AddFinding(confidential, "2024-01-05 09:01:00", 2, 1, "c:\\1");
            AddScan(dictionary, client, "ann", "2024-01-06 09:00:00");
            AddFinding(dictionary, "2024-01-06 09:01:00", 3, 9, "c:\\2");
            AddIncident(client, 1, "ann", "2024-01-10 10:00:00", 1, 2, "c:\\confidential");
            AddIncident(client, 1, "ann", "2024-01-11 10:00:00", 1, 3, "c:\\dictionary");
            string filter = Range + "&GroupId=" + group + "&PageNumber=1";

            // ContentTypeId 3 keeps only the dictionary scan and drops the confidential-data
            // column from the table.
            string table = Post("DlpOnDemandScanTable", filter + "&ContentTypeId=3&GetCount=true");
            Assert.Contains(Common.RecordsFound + ": 1", table);
            Assert.Contains(dictionary, table);
            Assert.DoesNotContain(confidential, table);
            Assert.DoesNotContain(Common.ConfidentialDataIncidents, table);

            // Content type 2 keeps item1 in the chart and drops item9.
            string chart = Post("DlpOnDemandScanChart", filter + "&ContentTypeId=2");
            Assert.Contains("item1", chart);
            Assert.DoesNotContain("item9", chart);

            // The same id filters on-access incidents in the content type drill-down.
            table = Post("DlpOAContentTypeTable", filter + "&ChannelId=0&ContentTypeId=3&recordCount=1");
            Assert.Contains("c:\\dictionary", table);
            Assert.DoesNotContain("c:\\confidential", table);
        }

        [Fact]
        public void DataAtRestChartGathersTheItemsBeyondTheTopFiveAsOther()
        {
            string pc = App.NewId("pc"), scan = App.NewId("scan");
            int group = AddGroup(App.NewId("group")), client = AddClient(pc, group);
            AddScan(scan, client, "ann", "2024-01-05 09:00:00");
            // Items 1 to 7 of content type 2 get one finding each, at 09:01 to 09:07. Item 1 gets
            // a second finding below, giving it two, and item 9 of content type 3 has one.
            for (int item = 1; item <= 7; item++)
                AddFinding(scan, "2024-01-05 09:0" + item + ":00", 2, item, "c:\\" + item);
            AddFinding(scan, "2024-01-05 10:00:00", 2, 1, "c:\\again");
            AddFinding(scan, "2024-01-05 10:01:00", 3, 9, "c:\\word");
            string filter = Range + "&GroupId=" + group;

            string chart = Post("DlpOnDemandScanChart", filter + "&ContentTypeId=0");
            // Items 6 and 7 are grouped under Other. Its link has matchedItemId -1, recordCount 2
            // (one finding each), and otherItemIds 0 to 5 joined by commas that are
            // percent-encoded as %2C.
            Assert.Contains("<tr><td>" + Common.Other + "</td><td><a href=\"" + Link("DlpODChartDetails", "matchedItemId=-1&matchedItem=" + Common.Other + "&contentTypeId=2&recordCount=2&otherItemIds=0%2C1%2C2%2C3%2C4%2C5") + "&amp;", chart);
            Assert.DoesNotContain("item6", chart);
            // Splitting on the Other row's opening yields two parts, so the row appears exactly
            // once.
            Assert.Equal(2, chart.Split(new[] { "<tr><td>" + Common.Other + "</td>" }, StringSplitOptions.None).Length);

            // With MatchedItemId -1, the table keeps content type 2 findings whose items are not
            // in OtherItemIds. That gives c:\6 and c:\7, but neither item 5's c:\5 nor the
            // dictionary finding c:\word.
            string table = Post("DlpODChartDetailsTable", filter + "&MatchedItemId=-1&OtherItemIds=0,1,2,3,4,5&ContentTypeId=2&PageNumber=1&recordCount=2");
            Assert.Contains("c:\\6", table);
            Assert.Contains("c:\\7", table);
            Assert.DoesNotContain("c:\\5", table);
            Assert.DoesNotContain("c:\\word", table);
            // The export lists them newest first, 09:07 before 09:06, and Skip(13) leaves only the
            // data rows.
            Assert.Equal(new[] { Line("05 Jan 2024 (09:07:00)", pc, "ann", "10.1.1.1", "corp", "txt", "c:\\7"), Line("05 Jan 2024 (09:06:00)", pc, "ann", "10.1.1.1", "corp", "txt", "c:\\6"), "" },
                Csv("DlpODChartDetailsTableExportCSV", filter + "&MatchedItemId=-1&OtherItemIds=0,1,2,3,4,5&ContentTypeId=2&RecordCount=2").Skip(13));
        }
    }
}
