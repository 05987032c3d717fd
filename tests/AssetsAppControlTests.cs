/*
 * Seeds groups, clients, change rows, hardware inventory and application control scans straight
 * into the database, then drives the reports under /Reports.aspx. Pages are fetched with GET,
 * tables and charts are posted as forms, and exports are downloaded as UTF-16 text split into
 * lines. Filter gives every form post a January date range, page 1 and a count request. Head and
 * Line build the expected export preamble and the quoted, tab-separated rows, which AssertCsv
 * compares line by line. Each test filters on its own group, computer, maker or scan name from
 * App.NewId, so rows seeded by other tests stay out of its counts.
 */
using epswebapp.Resources;
using epswebapp.Tests.Support;
using epswebapp.Util;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// The asset management reports (hardware and software changes, current assets) and the application
    /// control reports (blocked applications, application inventory scans and their applications).
    /// </summary>
    public class AssetsAppControlTests
    {
        private static int AddGroup(string name)
        {
            // The id is read back by name, so the name must be unique for the lookup to return
            // this row.
            App.Exec("INSERT INTO groups(GroupName) VALUES(@p0)", name);
            return Convert.ToInt32(App.Scalar("SELECT GroupId FROM groups WHERE GroupName=@p0", name));
        }

        private static int AddClient(string computerName, int groupId, int status = 0)
        {
            // Every client gets domain corp and the same IP address, which the table and export
            // checks expect. Status 8 is the value used for a client that the current-assets
            // report must leave out.
            App.Exec("INSERT INTO client_master(guid, computer_name, domain_name, str_ip_address, client_status, GroupId) VALUES(@p0, @p1, 'corp', '10.1.2.3', @p2, @p3)",
                App.NewId("guid"), computerName, status, groupId);
            return Convert.ToInt32(App.Scalar("SELECT client_id FROM client_master WHERE computer_name=@p0", computerName));
        }

        /// <summary>
        /// A hardware (category 2) or software (category 1) change.
        /// </summary>
        private static void AddChange(int clientId, string date, int category, string asset, string details, string user)
        {
            // Dates are passed as text in year-month-day order with the time, and the reports show
            // them as day, month name, year with the time in parentheses.
            App.Exec("INSERT INTO assets_rpt(client_id, incident_date, category_id, asset_name, details, username) VALUES(@p0, @p1, @p2, @p3, @p4, @p5)",
                clientId, date, category, asset, details, user);
        }

        /// <summary>
        /// A client not deleted with its hardware inventory; shutdown null = never shut down.
        /// </summary>
        private static string AddAsset(int platform, int os, string manufacturer, decimal ram, string shutdown)
        {
            string pc = App.NewId("pc");
            // The client row must exist first, because the SysInfo insert copies its guid and
            // computer name through INSERT ... SELECT. Without the client, the select matches
            // nothing and no inventory row is written.
            AddClient(pc, 0);
            App.Exec("INSERT INTO SysInfo(ClientGuid, ComputerName, PlatformID, OSID, OSName, SystemManufacturer, ProcessorName, PhysicalRam, SystemLastShutDownTime) " +
                "SELECT guid, computer_name, @p1, @p2, 'Windows 10 Pro', @p3, 'Core i5', @p4, @p5 FROM client_master WHERE computer_name=@p0", pc, platform, os, manufacturer, ram, shutdown);
            return pc;
        }

        private static KeyValuePair<string, string>[] Filter(params KeyValuePair<string, string>[] more)
        {
            // The caller's fields are appended after these defaults rather than replacing them, so
            // passing a default key again posts it twice.
            var fields = new List<KeyValuePair<string, string>> { App.Field("StartDate", "01 Jan 2024"), App.Field("EndDate", "31 Jan 2024"), App.Field("PageNumber", 1), App.Field("GetCount", "true") };
            fields.AddRange(more);
            return fields.ToArray();
        }

        private static string Post(string action, params KeyValuePair<string, string>[] more)
        {
            return App.Text(App.PostForm("/Reports.aspx/" + action, Filter(more)));
        }

        private static string[] Csv(string pathAndQuery)
        {
            // The path must already contain a query string, since the user and product fields are
            // appended with "&". The body is decoded as UTF-16 and split on Environment.NewLine,
            // so the array ends with an empty element when the export ends with a newline.
            var response = App.Get("/Reports.aspx/" + pathAndQuery + "&LoggedInUser=admin&ProductType=1");
            return Encoding.Unicode.GetString(response.Content.ReadAsByteArrayAsync().Result).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        }

        private static string Line(params object[] fields)
        {
            // Quotes each field and joins the fields with tabs; for example, Line("RAM",
            // "Removed") gives "RAM" and "Removed" in quotes separated by a tab. Embedded quotes
            // are not doubled here, so callers pass them already doubled.
            return string.Join("\t", fields.Select(f => "\"" + f + "\""));
        }

        /// <summary>
        /// The lines every report export starts with, up to the title and product.
        /// </summary>
        private static List<string> Head(string title)
        {
            // The first line starts with a byte order mark before the quoted title. The
            // generated-on value is formatted from DateTime.Now through
            // MyFormat.ConvertSystemDateToLocalizedDate, and the fifth line is an empty quoted
            // pair.
            return new List<string> { "\uFEFF\"" + title + "\"", Line(Common.ProductName, Common.EndpointSecurity + " - " + Common.Business),
                Line(Common.Generatedon, MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now, false)), Line(Common.Generatedby, "admin"), Line("", "") };
        }

        private static void AssertCsv(IEnumerable<string> expected, string[] lines)
        {
            string[] wanted = expected.ToArray();
            // The leading lines must match exactly, and the next line must then be empty. Any
            // extra data row after the expected ones therefore fails the second check.
            Assert.Equal(wanted, lines.Take(wanted.Length).ToArray());
            Assert.Equal("", lines[wanted.Length]);
        }

        [Fact]
        public void AssetChangesShowAsChartTablesAndCsvs()
        {
            string groupName = App.NewId("group"), pc = App.NewId("pc");
            int group = AddGroup(groupName), client = AddClient(pc, group);
            AddChange(client, "2024-01-05 10:00:00", 2, "Disk \"D\"", "Added", "ann");
            AddChange(client, "2024-01-06 11:00:00", 2, "RAM", "Removed", "bob");
            // This change falls outside the posted range, so two hardware changes remain in range
            // for the client.
            AddChange(client, "2024-02-01 00:00:00", 2, "NIC", "Added", "ann");
            AddChange(client, "2024-01-07 09:00:00", 1, "Office", "Installed", "ann");

            Assert.Contains(Url("AssetIncidents"), App.Text(App.Get("/Reports.aspx/AssetMgmt")));
            Assert.Contains("<option value=\"" + group + "\">" + groupName + "</option>", App.Text(App.Get("/Reports.aspx/AssetIncidents")));

            // The chart counts category 2 changes per computer and links each computer to its
            // details with computerId, categoryId and count, with the ampersands HTML-encoded.
            string chart = Post("AssetMgmtChart", App.Field("CategoryId", 2), App.Field("ComputerName", pc));
            Assert.Contains(Common.HardwareChange, chart);
            Assert.Contains(Common.RecordsFound + ": 2", chart);
            Assert.Contains("computerId=" + client + "&amp;categoryId=2&amp;count=2\">" + pc + "</a></td>", chart);

            string hardware = Post("HardwareChangesTable", App.Field("CategoryId", 2), App.Field("ComputerName", pc));
            Assert.Contains(Common.RecordsFound + ": 2", hardware);
            Assert.Contains("<td>06 Jan 2024 (11:00:00)</td><td>" + pc + "</td><td>bob</td>", hardware);
            Assert.Contains("<td>RAM</td><td>Removed</td>", hardware);
            Assert.Contains("<td>Office</td><td>Installed</td>", Post("SoftwareChangesTable", App.Field("CategoryId", 1), App.Field("ComputerName", pc)));

            // The exports read their filters from the query string, with RecordCount set to the
            // number of records the table found.
            string query = "?StartDate=01 Jan 2024&EndDate=31 Jan 2024&GroupId=" + group + "&GroupName=" + groupName + "&ComputerName=" + pc;
            var head = Head(Common.AssetManagementReport).Concat(new[] { Line(Common.ReportSummary, Common.AssetManagement), Line(Common.DateRange, "01 Jan 2024-31 Jan 2024"),
                Line(Common.Group, groupName), Line(Common.EndpointName, pc), Line(Common.UserName, Common.All) });
            // Rows come newest first, and the embedded quotes of the disk name are doubled inside
            // the quoted field, so Disk "D" becomes Disk ""D"".
            AssertCsv(head.Concat(new[] { Line(Common.RecordsFound, 2), Line("", ""), Line(Common.Category, Common.HardwareChanges), Line("", ""),
                Line(Common.DateAndTime, Common.EndpointName, Common.UserName, Common.DeviceName, Common.Details),
                Line("06 Jan 2024 (11:00:00)", pc, "bob", "RAM", "Removed"), Line("05 Jan 2024 (10:00:00)", pc, "ann", "Disk \"\"D\"\"", "Added") }),
                Csv("HardwareChangesTableExportCSV" + query + "&CategoryId=2&RecordCount=2"));
            AssertCsv(head.Concat(new[] { Line(Common.RecordsFound, 1), Line("", ""), Line(Common.Category, Common.SoftwareChanges), Line("", ""),
                Line(Common.DateAndTime, Common.EndpointName, Common.UserName, Common.SoftwareNames, Common.Activity),
                Line("07 Jan 2024 (09:00:00)", pc, "ann", "Office", "Installed") }),
                Csv("SoftwareChangesTableExportCSV" + query + "&CategoryId=1&RecordCount=1"));
        }

        private static string Url(string action)
        {
            return "href=\"/Reports.aspx/" + action;
        }

        [Fact]
        public void ChangesOfOneEndpointShowInItsDetailsTablesAndCsvs()
        {
            string pc = App.NewId("pc");
            // The second client has a change on the same day. The details table filters by
            // ClientId, so that change must not appear.
            int client = AddClient(pc, 0), other = AddClient(App.NewId("pc"), 0);
            AddChange(client, "2024-01-05 10:00:00", 2, "Disk", "Added", "ann");
            AddChange(client, "2024-01-08 10:00:00", 2, "Mouse", "Removed", "ann");
            AddChange(client, "2024-01-06 10:00:00", 1, "Editor", "Uninstalled", "bob");
            AddChange(other, "2024-01-05 10:00:00", 2, "Elsewhere", "Added", "ann");

            // The details page echoes the category label and computer, and its form posts to
            // HardChartDetailsTable.
            string details = App.Text(App.Get("/Reports.aspx/AssetMgmtChartDetails?computerName=" + pc + "&computerId=" + client + "&categoryId=2&count=2"));
            Assert.Contains(Common.HardwareChanges, details);
            Assert.Contains(pc, details);
            Assert.Contains("action=\"/Reports.aspx/HardChartDetailsTable\"", details);

            string table = Post("HardChartDetailsTable", App.Field("ClientId", client), App.Field("CategoryId", 2), App.Field("RecordCount", 2));
            Assert.Contains(Common.RecordsFound + ": 2", table);
            Assert.Contains("<tr><td>08 Jan 2024 (10:00:00)</td><td>Mouse</td><td>Removed</td></tr>", table);
            Assert.DoesNotContain("Elsewhere", table);
            Assert.Contains("<td>bob</td><td>Editor</td><td>Uninstalled</td>", Post("SoftChartDetailsTable", App.Field("ClientId", client), App.Field("CategoryId", 1), App.Field("RecordCount", 1)));

            string query = "?StartDate=01 Jan 2024&EndDate=31 Jan 2024&ComputerName=" + pc + "&ClientId=" + client;
            string[] hardware = Csv("HardChartDetailsTableExportCSV" + query + "&CategoryId=2&RecordCount=2");
            // Skip(12) passes the common head and the summary lines. The expected array ends with
            // the empty string that follows the final newline.
            Assert.Equal(new[] { Line(Common.Category, Common.HardwareChanges), Line("", ""), Line(Common.DateAndTime, Common.DeviceName, Common.Details),
                Line("08 Jan 2024 (10:00:00)", "Mouse", "Removed"), Line("05 Jan 2024 (10:00:00)", "Disk", "Added"), "" }, hardware.Skip(12).ToArray());
            string[] software = Csv("SoftChartDetailsTableExportCSV" + query + "&CategoryId=1&RecordCount=1");
            Assert.Equal(new[] { Line(Common.Category, Common.SoftwareChanges), Line("", ""), Line(Common.DateAndTime, Common.UserName, Common.SoftwareNames, Common.Activity),
                Line("06 Jan 2024 (10:00:00)", "bob", "Editor", "Uninstalled"), "" }, software.Skip(12).ToArray());
        }

        [Fact]
        public void CurrentAssetsShowTheirFiltersTableAndCsv()
        {
            string maker = App.NewId("maker"), app = App.NewId("app");
            // Three inventory rows share a fresh maker: one shut down before the cutoff, one never
            // shut down, and one shut down after the cutoff. Only the early one is later given the
            // installed application.
            string shutEarly = AddAsset(0, 16, maker, 4m, "2024-01-10 18:00:00"), neverShut = AddAsset(0, 16, maker, 8m, null);
            AddAsset(0, 16, maker, 4m, "2024-01-16 08:00:00");
            string deleted = App.NewId("pc");
            AddClient(deleted, 0, 8);
            // This client has status 8 but still has an inventory row, inserted with raw SQL, and
            // the table must still leave it out.
            App.Exec("INSERT INTO SysInfo(ClientGuid, PlatformID, OSID, OSName, SystemManufacturer, ProcessorName, PhysicalRam) SELECT guid, 0, 16, 'Windows 10', @p1, 'Core i5', 4 FROM client_master WHERE computer_name=@p0", deleted, maker);
            App.Exec("INSERT INTO Installed_Programs(ClientGuid, Name) SELECT guid, @p1 FROM client_master WHERE computer_name=@p0", shutEarly, app);

            string page = App.Text(App.Get("/Reports.aspx/AssetCurrentStatus"));
            // An operating system option's value is "platform,os", here 0,16, and its label comes
            // from MyFormat.GetOsName.
            Assert.Contains("<option value=\"0,16\">" + MyFormat.GetOsName(0, 16) + "</option>", page);
            Assert.Contains("<option value=\"" + maker + "\">" + maker + "</option>", page);
            Assert.Contains("<option value=\"" + app + "\">" + app + "</option>", page);

            // "-1,-1" and RAM -1 switch those filters off. The shutdown cutoff keeps the early row
            // and the never-shut-down row, giving 2 records. Adding ApplicationName narrows the
            // result to the one client that has the program.
            var filter = new[] { App.Field("AssetOperatingSystem", "-1,-1"), App.Field("RAM", -1), App.Field("SystemManufacturer", maker), App.Field("LastShutdownBefore", "15 Jan 2024") };
            string table = Post("AssetsCurrentStatusTable", filter);
            Assert.Contains(Common.RecordsFound + ": 2", table);
            Assert.Contains("<td>" + shutEarly + "</td><td>corp</td><td>10.1.2.3</td><td>Windows 10 Pro</td>", table);
            Assert.Contains("<td>" + maker + "</td><td>Core i5</td><td>10 Jan 2024</td>", table);
            Assert.Contains("<td>" + neverShut + "</td>", table);
            Assert.DoesNotContain(deleted, table);
            Assert.Contains(Common.RecordsFound + ": 1", Post("AssetsCurrentStatusTable", filter.Concat(new[] { App.Field("ApplicationName", app) }).ToArray()));

            // The export writes RAM with two decimals and GB, so 4m becomes "4.00 GB". It writes
            // All for filters that are -1 or absent, such as Processor.
            string[] csv = Csv("AssetsCurrentStatusTableExportCSV?AssetOperatingSystem=-1,-1&RAM=-1&SystemManufacturer=" + maker + "&LastShutdownBefore=15 Jan 2024&ApplicationName=" + app + "&RecordCount=1");
            AssertCsv(Head(Common.AssetManagementReport).Concat(new[] { Line(Common.ReportSummary, Common.CurrentAssets), Line(Common.OperatingSystem, Common.All),
                Line(Common.SystemManufacturer, maker), Line(Common.Processor, Common.All), Line(Common.LastShutDownBefore, "15 Jan 2024"), Line(Common.RAM, Common.All),
                Line(Common.ApplicationName, app), Line(Common.RecordsFound, 1), Line("", ""),
                Line(Common.EndpointName, Common.Domain, Common.IPAddress, Common.OperatingSystem, Common.SystemManufacturer, Common.Processor, Common.LastShutDownBefore, Common.RAM),
                Line(shutEarly, "corp", "10.1.2.3", "Windows 10 Pro", maker, "Core i5", "10 Jan 2024", "4.00 GB") }), csv);
        }

        [Fact]
        public void CurrentAssetsFilterByPlatformAndOperatingSystemTogether()
        {
            string maker = App.NewId("maker");
            // win11 differs only in OSID and mac only in PlatformID. The "0,16" filter must match
            // both parts together to keep a single row.
            string win10 = AddAsset(0, 16, maker, 4m, null), win11 = AddAsset(0, 17, maker, 4m, null), mac = AddAsset(1, 16, maker, 4m, null);
            var filter = new[] { App.Field("RAM", -1), App.Field("SystemManufacturer", maker) };

            string one = Post("AssetsCurrentStatusTable", filter.Concat(new[] { App.Field("AssetOperatingSystem", "0,16") }).ToArray());
            Assert.Contains(Common.RecordsFound + ": 1", one);
            Assert.Contains(win10, one);
            Assert.DoesNotContain(win11, one);
            Assert.DoesNotContain(mac, one);
            Assert.Contains(Common.RecordsFound + ": 3", Post("AssetsCurrentStatusTable", filter.Concat(new[] { App.Field("AssetOperatingSystem", "-1,-1") }).ToArray()));
        }

        [Fact]
        public void RamFilterKeepsAtMostTheGivenSizeOrMoreThanEightGigabytes()
        {
            string maker = App.NewId("maker");
            // RAM 2 keeps sizes up to 2, which are the 1 and 2 rows. RAM 9 keeps only sizes above
            // 8, so the 8 row drops and the 16 row shows as "16.00 GB". RAM -1 keeps all four.
            string one = AddAsset(0, 16, maker, 1m, null), two = AddAsset(0, 16, maker, 2m, null), eight = AddAsset(0, 16, maker, 8m, null), big = AddAsset(0, 16, maker, 16m, null);
            Func<int, string> table = ram => Post("AssetsCurrentStatusTable", App.Field("AssetOperatingSystem", "-1,-1"), App.Field("SystemManufacturer", maker), App.Field("RAM", ram));

            string upToTwo = table(2);
            Assert.Contains(Common.RecordsFound + ": 2", upToTwo);
            Assert.Contains(one, upToTwo);
            Assert.Contains(two, upToTwo);
            string overEight = table(9);
            Assert.Contains(Common.RecordsFound + ": 1", overEight);
            Assert.Contains("<td>16.00 GB</td>", overEight);
            Assert.DoesNotContain(eight, overEight);
            Assert.Contains(Common.RecordsFound + ": 4", table(-1));
        }

        [Fact]
        public void HardwareAndSoftwareChangesAreKeptApart()
        {
            string pc = App.NewId("pc");
            int client = AddClient(pc, 0);
            // One hardware change and two software changes for the same client. Each table and
            // chart must count only its own category.
            AddChange(client, "2024-01-05 10:00:00", 2, "Keyboard", "Added", "ann");
            AddChange(client, "2024-01-05 11:00:00", 1, "Browser", "Installed", "ann");
            AddChange(client, "2024-01-05 12:00:00", 1, "Player", "Installed", "ann");

            string hardware = Post("HardwareChangesTable", App.Field("CategoryId", 2), App.Field("ComputerName", pc));
            Assert.Contains(Common.RecordsFound + ": 1", hardware);
            Assert.DoesNotContain("Browser", hardware);
            string software = Post("SoftwareChangesTable", App.Field("CategoryId", 1), App.Field("ComputerName", pc));
            Assert.Contains(Common.RecordsFound + ": 2", software);
            Assert.DoesNotContain("Keyboard", software);

            string chart = Post("AssetMgmtChart", App.Field("CategoryId", 1), App.Field("ComputerName", pc));
            Assert.Contains(Common.SoftwareChange, chart);
            // The software chart is expected to show a count of 2 for this client.
            Assert.Contains("<td>2</td>", chart);
            string details = Post("SoftChartDetailsTable", App.Field("ClientId", client), App.Field("CategoryId", 1), App.Field("RecordCount", 2));
            Assert.DoesNotContain("Keyboard", details);
            Assert.Contains("Player", details);
            Assert.Contains(Common.SoftwareChanges, App.Text(App.Get("/Reports.aspx/AssetMgmtChartDetails?computerName=" + pc + "&computerId=" + client + "&categoryId=1&count=2")));
        }

        [Fact]
        public void BlockedApplicationsShowAsChartTableAndCsv()
        {
            string groupName = App.NewId("group"), pc = App.NewId("pc");
            int group = AddGroup(groupName), client = AddClient(pc, group);
            // The C# literal holds doubled backslashes, which the SQL string literal turns into
            // single ones. The stored path therefore reads c:\cards.exe, as the export check
            // shows. The row before January must drop out.
            App.Exec("INSERT INTO appcon_oa_rpt(client_id, incident_date, username, application_name, application_version, app_category_name, application_path) VALUES" +
                "(@p0, '2024-01-05 10:00:00', 'ann', 'game.exe', '1.0', 'Games', 'c:\\\\games\\\\game.exe'), (@p0, '2024-01-06 10:00:00', 'bob', 'chat.exe', '2.1', 'Chat', 'c:\\\\chat.exe')," +
                "(@p0, '2024-01-07 10:00:00', 'ann', 'cards.exe', '3.0', 'Games', 'c:\\\\cards.exe'), (@p0, '2023-12-31 10:00:00', 'ann', 'old.exe', '1.0', 'Games', 'c:\\\\old.exe')", client);

            Assert.Contains(Url("ApplicationControlOnAccessScan"), App.Text(App.Get("/Reports.aspx/ApplicationControl")));
            Assert.Contains("<option value=\"" + group + "\">" + groupName + "</option>", App.Text(App.Get("/Reports.aspx/ApplicationControlOnAccessScan")));

            var chart = JArray.Parse(Post("AppConOnAcessScanChart", App.Field("ComputerName", pc)));
            // The chart answers key and count pairs, compared as compact JSON, so the order with
            // Games before Chat is part of the check.
            Assert.Equal("[{\"Key\":\"Games\",\"Value\":2},{\"Key\":\"Chat\",\"Value\":1}]", chart.ToString(Newtonsoft.Json.Formatting.None));

            string table = Post("AppConOnAcessScanTable", App.Field("ComputerName", pc));
            Assert.Contains(Common.RecordsFound + ": 3", table);
            Assert.Contains("<td>06 Jan 2024 (10:00:00)</td><td>" + pc + "</td><td>bob</td>", table);
            Assert.DoesNotContain("old.exe", table);

            // The UserName filter leaves that user's two rows, newest first.
            string[] csv = Csv("AppConOnAcessTableExportCSV?StartDate=01 Jan 2024&EndDate=31 Jan 2024&GroupId=" + group + "&GroupName=" + groupName + "&ComputerName=" + pc + "&UserName=ann&RecordCount=2");
            AssertCsv(Head(Common.ApplicationControlOnAccessScanReport).Concat(new[] { Line(Common.ReportSummary, Common.ApplicationControlOnAccessScan),
                Line(Common.DateRange, "01 Jan 2024-31 Jan 2024"), Line(Common.Group, groupName), Line(Common.EndpointName, pc), Line(Common.UserName, "ann"), Line(Common.RecordsFound, 2), Line("", ""),
                Line(Common.DateAndTime, Common.EndpointName, Common.UserName, Common.Domain, Common.BlockedApplication, Common.ApplicationVersion, Common.ApplicationCategory, Common.ApplicationPath),
                Line("07 Jan 2024 (10:00:00)", pc, "ann", "corp", "cards.exe", "3.0", "Games", "c:\\cards.exe"),
                Line("05 Jan 2024 (10:00:00)", pc, "ann", "corp", "game.exe", "1.0", "Games", "c:\\games\\game.exe") }), csv);
        }

        /// <summary>
        /// A scan of a new client with one unauthorized, one authorized and one other application.
        /// </summary>
        private static string AddScan(string pc, int group, string scan)
        {
            int client = AddClient(pc, group);
            // One scan row for a new client, plus three application rows for the scan with
            // app_status 1, 2 and 0. The tests read 1 as unauthorized and 2 as authorized, and
            // count all three as installed.
            App.Exec("INSERT INTO appcon_od_rpt(scan_info_id, client_id, incident_date, scan_info_type, module, summary) VALUES(@p0, @p1, '2024-01-09 08:30:00', 1, 'Application Control', 'Scan completed')", scan, client);
            App.Exec("INSERT INTO appcon_od_applications_rpt(scan_info_id, app_status, application_name, application_version, app_category, app_path, publisher, install_date) VALUES" +
                "(@p0, 1, 'Torrent', '4.2', 'P2P', 'c:\\\\torrent.exe', 'Nobody', '2023-11-02 00:00:00'), (@p0, 2, 'Office', '16.0', 'Productivity', 'c:\\\\office.exe', 'Contoso', '2023-05-01 00:00:00')," +
                "(@p0, 0, 'Notes', '1.1', 'Utility', 'c:\\\\notes.exe', 'Fabrikam', '2023-07-15 00:00:00')", scan);
            return scan;
        }

        [Fact]
        public void ApplicationScansShowAsTableAndCsv()
        {
            string groupName = App.NewId("group"), pc = App.NewId("pc");
            int group = AddGroup(groupName);
            string scan = AddScan(pc, group, App.NewId("scan"));

            Assert.Contains(Url("ApplicationControlApplicationInstalled"), App.Text(App.Get("/Reports.aspx/ApplicationControl")));
            Assert.Contains("<option value=\"" + group + "\">" + groupName + "</option>", App.Text(App.Get("/Reports.aspx/ApplicationControlApplicationInstalled")));

            string table = Post("AppConApplicationInstalledTable", App.Field("ComputerName", pc));
            Assert.Contains(Common.RecordsFound + ": 1", table);
            Assert.Contains("<td>09 Jan 2024 (08:30:00)</td><td>" + pc + "</td><td>corp</td>", table);
            Assert.Contains("<td>" + groupName + "</td><td>Application Control</td>", table);
            // The summary link carries the scan type, the scan id and the counts for this scan: 1
            // authorized, 1 unauthorized and 3 installed.
            Assert.Contains("scanInfoType=1&amp;scanInfoId=" + scan + "&amp;authorizedAppCnt=1&amp;unAuthorizedAppCnt=1&amp;installedAppCnt=3\">Scan completed</a>", table);

            string[] csv = Csv("AppConApplicationInstalledTableExportCSV?StartDate=01 Jan 2024&EndDate=31 Jan 2024&GroupId=" + group + "&GroupName=" + groupName + "&ComputerName=" + pc + "&RecordCount=1");
            AssertCsv(Head(Common.ApplicationControlApplicationInstalledReport).Concat(new[] { Line(Common.ReportSummary, Common.ApplicationControlApplicationInstalled),
                Line(Common.DateRange, "01 Jan 2024-31 Jan 2024"), Line(Common.Group, groupName), Line(Common.EndpointName, pc), Line(Common.RecordsFound, 1), Line("", ""),
                Line(Common.DateAndTime, Common.EndpointName, Common.Domain, Common.GroupName, Common.ModuleName, Common.Summary),
                Line("09 Jan 2024 (08:30:00)", pc, "corp", groupName, "Application Control", "Scan completed") }), csv);
        }

        [Fact]
        public void ApplicationsOfOneScanShowByAuthorizationInTablesAndCsvs()
        {
            string pc = App.NewId("pc");
            string scan = AddScan(pc, 0, App.NewId("scan"));
            // A second scan with the same application names forces every details query to filter
            // by ScanInfoId to get counts of 1 and 3.
            AddScan(App.NewId("pc"), 0, App.NewId("scan"));

            string details = App.Text(App.Get("/Reports.aspx/AppConAppInstalledDetails?computerName=" + pc + "&domain=corp&dateTime=09 Jan 2024&scanInfoType=1&scanInfoId=" + scan +
                "&authorizedAppCnt=1&unAuthorizedAppCnt=1&installedAppCnt=3"));
            Assert.Contains(pc, details);
            Assert.Contains("<input type=\"hidden\" name=\"ScanInfoId\" value=\"" + scan + "\" />", details);
            Assert.Contains(Common.InstalledCountMsg + " 3", details);

            // ScanInfoType selects the list: 1 for unauthorized, 2 for authorized, 0 for all
            // installed.
            var ofScan = new[] { App.Field("ScanInfoId", scan), App.Field("RecordCount", 1) };
            string unauthorized = Post("AppConAppInstalledDetailsUnauthTable", ofScan.Concat(new[] { App.Field("ScanInfoType", 1) }).ToArray());
            Assert.Contains("<tr><td>Torrent</td><td>4.2</td><td>P2P</td><td>c:\\torrent.exe</td></tr>", unauthorized);
            Assert.DoesNotContain("Office", unauthorized);
            string authorized = Post("AppConAppInstalledDetailsAuthTable", ofScan.Concat(new[] { App.Field("ScanInfoType", 2) }).ToArray());
            Assert.Contains("<td>Office</td>", authorized);
            Assert.DoesNotContain("Torrent", authorized);
            string installed = Post("AppConAppInstalledDetailsInstalledTable", ofScan.Concat(new[] { App.Field("ScanInfoType", 0) }).ToArray());
            Assert.Contains("<tr><td>Notes</td><td>1.1</td><td>15 Jul 2023 (00:00:00)</td><td>Fabrikam</td></tr>", installed);
            Assert.Contains("Torrent", installed);
            Assert.Contains("Office", installed);
            // Without ScanInfoType the details table counts all 3 applications; with type 1 it
            // counts only the unauthorized one.
            Assert.Contains(Common.RecordsFound + ": 3", Post("AppConApplicationInstalledDetailsTable", App.Field("ComputerName", pc), App.Field("ScanInfoId", scan)));
            Assert.Contains(Common.RecordsFound + ": 1", Post("AppConApplicationInstalledDetailsTable", App.Field("ScanInfoId", scan), App.Field("ScanInfoType", 1)));

            var head = Head(Common.ApplicationControlApplicationInstalledReport);
            string columns = Line(Common.ApplicationName, Common.Version, Common.ApplicationCategory, Common.ApplicationPath);
            AssertCsv(head.Concat(new[] { Line(Common.UnauthorizedCountMsg, 1), Line("", ""), columns, Line("Torrent", "4.2", "P2P", "c:\\torrent.exe") }),
                Csv("AppConAppInstalledDetailsUnauthTableExportCSV?ScanInfoId=" + scan + "&ScanInfoType=1&RecordCount=1"));
            // The combined export writes the unauthorized section, an empty pair, then the
            // authorized section, each with its own count line and column row.
            AssertCsv(head.Concat(new[] { Line(Common.UnauthorizedCountMsg, 1), Line("", ""), columns, Line("Torrent", "4.2", "P2P", "c:\\torrent.exe"),
                Line("", ""), Line(Common.AuthorizedCountMsg, 1), Line("", ""), columns, Line("Office", "16.0", "Productivity", "c:\\office.exe") }),
                Csv("AppConAppInstalledDetailsAuthUnauthTableExportCSV?ScanInfoId=" + scan + "&RecordCountUnAuth=1&RecordCountAuth=1"));
            // The installed export lists the three applications in name order, with install dates
            // shown with the time.
            AssertCsv(head.Concat(new[] { Line(Common.InstalledCountMsg, 3), Line("", ""), Line(Common.ApplicationName, Common.Version, Common.InstalledOn, Common.Publisher),
                Line("Notes", "1.1", "15 Jul 2023 (00:00:00)", "Fabrikam"), Line("Office", "16.0", "01 May 2023 (00:00:00)", "Contoso"), Line("Torrent", "4.2", "02 Nov 2023 (00:00:00)", "Nobody") }),
                Csv("AppConAppInstalledDetailsInstalledTableExportCSV?ScanInfoId=" + scan + "&ScanInfoType=0&RecordCount=3"));
        }
    }
}
