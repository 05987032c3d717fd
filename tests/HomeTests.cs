/*
 * Seeds clients, OS rows and dashboard summary tables directly in the database, then calls the
 * dashboard endpoints and checks the HTML widgets, JSON charts and drill-down tables they return;
 * two MyFormat helpers are also called directly. NewNumber gives each call a distinct number for
 * chart types, category ids and OS ids, and App.NewId makes names for this test only, so each test
 * can pick out its own rows among shared data. Epoch turns "n days ago" into the epoch-second
 * values the dashboard tables store. Html removes white space between tags so that the assertions
 * can match adjacent tags as one string. Clients whose client_status has bit 8 set are left out of
 * the searches, counts and charts checked here.
 */
using epswebapp.Resources;
using epswebapp.Tests.Support;
using epswebapp.Util;
using epswebapp.ViewModels.Home;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// The dashboard: its page, the network health, status, security, compliance and assets widgets
    /// and their drill-downs.
    /// </summary>
    public class HomeTests
    {
        /// <summary>
        /// Starts at a random point between one million and one billion, so numbers from separate
        /// runs against the same database are unlikely to clash.
        /// </summary>
        private static int next = new Random().Next(1000000, 1000000000);

        private static int NewNumber()
        {
            // Interlocked.Increment gives each call a distinct value, even when tests run in
            // parallel.
            return Interlocked.Increment(ref next);
        }

        private static string AddClient(string name, int status, int osPlatform, int osId)
        {
            string guid = App.NewId("guid");
            App.Exec("INSERT INTO client_master(guid, computer_name, ip_address, client_status) VALUES(@p0, @p1, @p2, @p3)", guid, name, "10.1." + name.Length + "." + status, status);
            // Each client gets one OS row keyed by the same guid; its OsVersion, "os of" plus the
            // name, shows in the platform details table.
            App.Exec("INSERT INTO clientos(guid, OsPlatform, OsID, OsVersion) VALUES(@p0, @p1, @p2, @p3)", guid, osPlatform, osId, "os of " + name);
            return guid;
        }

        /// <summary>
        /// Epoch seconds of today's UTC midnight less daysAgo days, plus seconds.
        /// </summary>
        private static long Epoch(int daysAgo, int seconds)
        {
            // Example: daysAgo 1 with seconds 3600 gives 01:00 UTC yesterday. Because the count
            // starts at UTC midnight, each seeded time stays inside its UTC day while seconds is
            // below 86400.
            return (long)(DateTime.UtcNow.Date.AddDays(-daysAgo) - new DateTime(1970, 1, 1)).TotalSeconds + seconds;
        }

        /// <summary>
        /// The page with the white space between tags taken out.
        /// </summary>
        private static string Html(HttpResponseMessage response)
        {
            // The response body becomes the failure message, so a server error shows its page; the
            // popup and drill-down calls are checked by this assertion alone.
            Assert.True(response.IsSuccessStatusCode, App.Text(response));
            // Only white space between a '>' and the next '<' is removed; text inside elements is
            // kept.
            return Regex.Replace(App.Text(response), @">\s+<", "><").Trim();
        }

        private static JArray Json(HttpResponseMessage response)
        {
            Assert.True(response.IsSuccessStatusCode, App.Text(response));
            // The body must be a JSON array at its top level, or Parse throws.
            return JArray.Parse(App.Text(response));
        }

        [Fact]
        public void DashboardOpensAtItsPathAndAtDefaultAndSearchFindsEndpointsOfThePlatform()
        {
            string prefix = App.NewId("srch");
            AddClient(prefix + "-win", 0, 0, 7);
            AddClient(prefix + "-mac", 0, 1, 0);

            // Both the dashboard path and /default must render the dashboard, which is recognised
            // by its search endpoint URL.
            Assert.Contains("/Home.aspx/SearchByEndpointNameOrIp", Html(App.Get("/Home.aspx/Dashboard")));
            Assert.Contains("/Home.aspx/SearchByEndpointNameOrIp", Html(App.Get("/default")));
            // OsPlatform -1 with OsId 0 selects the whole Windows platform, as the OS-name theory
            // below maps (-1, 0) to Windows, so only the platform-0 client matches; the result is
            // a bare list.
            Assert.Equal("<ul><li>" + prefix + "-win</li></ul>", Html(App.Get("/Home.aspx/SearchByEndpointNameOrIp?OsPlatform=-1&OsId=0&SearchString=" + prefix)));
        }

        [Fact]
        public void NetworkHealthDrillDownListsTheIncidentsOfTheDayAndTheTopAttacks()
        {
            int chartType = NewNumber();
            string name = App.NewId("pc");
            string guid = AddClient(name, 0, 0, 10);
            // Adds one incident at 01:00 UTC today and one at 01:00 UTC yesterday, for the same
            // client and chart type. The backslashes are escaped once for C# and once for the SQL
            // string literal, which leaves C:\eicar.com in the row.
            App.Exec("INSERT INTO dash_incidents(incident_date, m_id, charttype, attack_name, attack_type, infected_file, module, action_taken) VALUES"
                + "(@p0, @p2, @p3, 'EICAR', 4, 'C:\\\\eicar.com', 'RealTime', 'Quarantined'), (@p1, @p2, @p3, 'Worm', 2, 'C:\\\\w.exe', 'Scan', 'Deleted')",
                Epoch(0, 3600), Epoch(1, 3600), guid, chartType);
            // A1 and A2 have lastxdays 2 and A3 has lastxdays 1; only the first two are expected
            // in the 7-day summary.
            App.Exec("INSERT INTO dash_top_attacks(name, machcnt, charttype, orgtype, lastxdays) VALUES('A1', 9, @p0, 4, 2), ('A2', 3, @p0, 5, 2), ('A3', 50, @p0, 5, 1)", chartType);
            // The day is taken in UTC to match the UTC midnight that the Epoch values start from.
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd");

            string table = Html(App.PostForm("/Home.aspx/NetworkHealthChartDetailsTable", App.Field("ChartTypeId", chartType), App.Field("DetailsDate", today),
                App.Field("GetCount", "true"), App.Field("PageNumber", 1)));
            // Only today's incident is counted, and yesterday's Worm must not appear.
            Assert.Contains(Common.RecordsFound + ": 1<", table);
            Assert.Contains("<td>" + name + "</td><td>EICAR</td><td>4</td><td>C:\\eicar.com</td><td>RealTime</td><td>Quarantined</td>", table);
            Assert.DoesNotContain("Worm", table);

            string summary = Html(App.Get("/Home.aspx/NetworkHealthChartSummary?chartDays=7&chartType=" + chartType));
            // Each summary row shows the name, the orgtype and then the machine count, with A1
            // before A2.
            Assert.Contains("<tr><td>A1</td><td>4</td><td>9</td></tr><tr><td>A2</td><td>5</td><td>3</td></tr></table>", summary);
            Assert.DoesNotContain("A3", summary);

            // The details page puts the chart type into a form field named ChartTypeId.
            Assert.Contains("name=\"ChartTypeId\" value=\"" + chartType + "\"", Html(App.Get("/Home.aspx/NetworkHealthChartDetails?ChartTypeId=" + chartType + "&DetailsDate=" + today)));
            Html(App.Get("/Home.aspx/NetworkHealthChartSummaryDetails"));
        }

        [Fact]
        public void NetworkHealthChartHasOneItemPerDayWithPercentagesClampedAndMissingDaysZero()
        {
            for (int i = 0; i < 5; i++)
            {
                AddClient(App.NewId("pc"), 0, 0, 10);
            }
            // Counts the clients with bit 8 clear, including the five just added, so total is at
            // least 5 and some, a fifth of it, is at least 1.
            int total = Convert.ToInt32(App.Scalar("SELECT COUNT(*) FROM client_master WHERE client_status & 8 != 8"));
            int some = total / 5;
            int chartType = NewNumber();
            // Adds rows for this chart type: today with the total machine count, 2 days ago with
            // 0, 4 days ago with some, and 10 days ago, which is outside the 7-day window.
            App.Exec("INSERT INTO dash_summary(incident_date, name, machcnt, charttype, orgtype) VALUES(@p0, 'all', @p4, @p5, 1), (@p1, 'none', 0, @p5, 1), (@p2, 'some', @p6, @p5, 1), (@p3, 'old', @p4, @p5, 1)",
                Epoch(0, 60), Epoch(2, 60), Epoch(4, 60), Epoch(10, 60), total, chartType, some);

            JArray items = Json(App.PostForm("/Home.aspx/NetworkHealthChart", App.Field("chartType", chartType), App.Field("chartDays", 7)));

            // Expects seven items, one per day from six days ago through today, as local dates in
            // yyyy-MM-dd form.
            Assert.Equal(Enumerable.Range(0, 7).Select(i => DateTime.Now.AddDays(i - 6).ToString("yyyy-MM-dd")), items.Select(x => (string)x["InfectedDate"]));
            // Days with no row read 0. The day with 0 machines reads 5, and the day with every
            // machine reads 40 instead of 100, while the other day keeps its integer percentage:
            // total 10 and some 2 give 20.
            Assert.Equal(new[] { 0, 0, some * 100 / total, 0, 5, 0, 40 }, items.Select(x => (int)x["InfectionPercentage"]));
            // MachinesInfected is not clamped and keeps the stored counts.
            Assert.Equal(new[] { 0, 0, some, 0, 0, 0, total }, items.Select(x => (int)x["MachinesInfected"]));
            Assert.All(items, x => Assert.Equal(chartType, (int)x["ChartTypeId"]));
        }

        [Fact]
        public void StatusWidgetShowsItsNumbersAndItsPopupsOpen()
        {
            string status = Html(App.Get("/Home.aspx/Status"));

            // The status table shows each figure as a <th> label followed by its <td> value.
            Assert.Contains("<th>OnlineEndpoints</th><td>1</td>", status);
            Assert.Contains("<th>VirusDefinationUpdated</th><td>2</td>", status);
            foreach (string popup in new[] { "ProtectionStatusDetails", "ConnectionStatusDetails", "UpdateStatusDetails" })
            {
                // Each popup only has to load successfully.
                Html(App.Get("/Home.aspx/" + popup));
            }
        }

        [Fact]
        public void SecurityWidgetSumsTheLastSevenDaysOfWebSecurityDlpAndVulnerabilities()
        {
            string name1 = App.NewId("pc"), name2 = App.NewId("pc");
            // The third client has status 8, so it must stay out of the affected-endpoint count
            // below.
            string c1 = AddClient(name1, 0, 0, 10), c2 = AddClient(name2, 0, 0, 10), deleted = AddClient(App.NewId("pc"), 8, 0, 10);
            string category = App.NewId("cat"), url = "http://" + App.NewId("url") + ".example", user = App.NewId("user"), cve = App.NewId("CVE");
            int categoryId = NewNumber();
            string before = Html(App.Get("/Home.aspx/Security"));
            // The affected-endpoint figure is read before seeding, so the later check is relative
            // to whatever data already exists.
            int affected = int.Parse(Regex.Match(before, Common.AffectedEndpoints + @": (\d+)").Groups[1].Value);

            // The two rows from today sum to 50000000; the 90000000 row is 8 days old and falls
            // outside the seven days.
            App.Exec("INSERT INTO web_security_optm(incident_date, blocked_url, category, category_id, count) VALUES(@p0, @p2, @p3, @p4, 30000000), (@p0, @p2, @p3, @p4, 20000000), (@p1, @p2, @p3, @p4, 90000000)",
                Epoch(0, 60), Epoch(8, 60), url, category, categoryId);
            // Two rows from 6 days ago for c1 sum to 50000000 and are shown with that client's
            // computer name.
            App.Exec("INSERT INTO dlp_optm_summary(incident_date, user, m_id, count) VALUES(@p0, @p1, @p2, 40000000), (@p0, @p1, @p2, 10000000)", Epoch(6, 60), user, c1);
            // Adds three rows for one CVE yesterday: 30000000 each for c1 and c2, plus 1 for the
            // deleted client.
            App.Exec("INSERT INTO vulnscan_optm_summary(incident_date, m_id, cve_id, severity, count) VALUES(@p0, @p1, @p4, 3, 30000000), (@p0, @p2, @p4, 3, 30000000), (@p0, @p3, @p4, 3, 1)",
                Epoch(1, 60), c1, c2, deleted, cve);

            string security = Html(App.Get("/Home.aspx/Security"));

            Assert.Contains("<tr><td>" + category + "</td><td>50000000</td></tr>", security);
            Assert.Contains("<tr><td>" + url + "</td><td>" + category + "</td><td>50000000</td></tr>", security);
            Assert.Contains("<tr><td>" + user + "</td><td>" + name1 + "</td><td>50000000</td></tr>", security);
            // The CVE total of 60000001 includes the deleted client's row, yet the affected count
            // below rises by only 2, which leaves that client out.
            Assert.Contains("<tr><td>" + cve + "</td><td>3</td><td>60000001</td></tr>", security);
            Assert.Contains(Common.AffectedEndpoints + ": " + (affected + 2) + " ", security);
            foreach (string popup in new[] { "SecurityDetails", "WebSecurityChartDetails", "WebSecuritySummaryDetails", "DlpChartDetails", "DlpSummaryDetails", "VulnerabilityChartDetails", "VulnerabilitySummaryDetails" })
            {
                Html(App.Get("/Home.aspx/" + popup));
            }
        }

        [Fact]
        public void ComplianceWidgetShowsDeviceAndApplicationControl()
        {
            string name = App.NewId("pc");
            string guid = AddClient(name, 0, 0, 10);
            string user = App.NewId("user"), appUser = App.NewId("user"), category = "日本-" + App.NewId("cat");
            App.Exec("INSERT INTO devctrl_optm_summary(incident_date, user, m_id, count) VALUES(@p0, @p1, @p2, 70000000)", Epoch(0, 60), user, guid);
            // The category is stored as UTF-8 bytes and must come back as the same text, non-ASCII
            // characters included.
            App.Exec("INSERT INTO appctrl_optm_chart(incident_date, application_category, app_category_id, count) VALUES(@p0, @p1, @p2, 80000000)", Epoch(0, 60), Encoding.UTF8.GetBytes(category), NewNumber());
            App.Exec("INSERT INTO appctrl_optm_summary(incident_date, user_name, m_id, count) VALUES(@p0, @p1, @p2, 60000000)", Epoch(0, 60), appUser, guid);

            string compliance = Html(App.Get("/Home.aspx/Compliance"));

            // Each device-control and application-control summary row shows the user, the computer
            // name and the count.
            Assert.Contains("<tr><td>" + user + "</td><td>" + name + "</td><td>70000000</td></tr>", compliance);
            Assert.Contains("<tr><td>" + category + "</td><td>80000000</td></tr>", compliance);
            Assert.Contains("<tr><td>" + appUser + "</td><td>" + name + "</td><td>60000000</td></tr>", compliance);
            foreach (string popup in new[] { "DevConChartDetails", "DevConSummaryDetails", "AppConChartDetails", "AppConSummaryDetails" })
            {
                Html(App.Get("/Home.aspx/" + popup));
            }
        }

        [Fact]
        public void AssetsWidgetCountsPlatformsAndSoftwareAndListsTheEndpointsOfAnOs()
        {
            string prefix = App.NewId("pc"), program = App.NewId("prog");
            int osId = NewNumber();
            // Clients -b, -c and -a share a new OS id; -c gets no program, so the program's count
            // is 2.
            foreach (string suffix in new[] { "-b", "-c", "-a" })
            {
                string guid = AddClient(prefix + suffix, 0, 0, osId);
                if (suffix != "-c")
                    App.Exec("INSERT INTO Installed_Programs(ClientGuid, Name) VALUES(@p0, @p1)", guid, program);
            }

            string assets = Html(App.Get("/Home.aspx/Assets"));
            // The hardware-change figure shows 20 and links to the details page with recordCount
            // 20.
            Assert.Contains("<p>" + Common.HardwareChanges + ": <a href=\"/Home.aspx/AssetsDetails?assetType=1&amp;recordCount=20\">20</a></p>", assets);
            Assert.Contains("<tr><td>" + program + "</td><td>2</td></tr>", assets);
            JArray platforms = Json(App.PostForm("/Home.aspx/AssetsPlatformChart", App.Field("osPlatform", 0)));
            // Exactly one chart entry has the new OS id, and it counts all three clients.
            Assert.Equal(3, (int)platforms.Single(x => (int)x["Id"] == osId)["Value"]);
            JArray software = Json(App.PostForm("/Home.aspx/AssetsSoftwaresInstalledChart", App.Field("type", 2)));
            // Chart type 2 counts the program on the two clients that have it.
            Assert.Equal(2, (int)software.Single(x => (string)x["Key"] == program)["Value"]);
            // OsId 10 on platform 0 is titled Windows10.
            Assert.Contains("<h2>" + Common.Windows10 + "</h2>", Html(App.Get("/Home.aspx/AssetsPlatformDetails?OsPlatform=0&OsId=10")));

            string table = Html(App.PostForm("/Home.aspx/AssetsPlatformDetailsTable", App.Field("OsPlatform", 0), App.Field("OsId", osId), App.Field("GetCount", "true"),
                App.Field("PageNumber", 1), App.Field("OrderByField", "ComputerName"), App.Field("OrderBy", "desc")));
            Assert.Contains(Common.RecordsFound + ": 3<", table);
            // Sorting by ComputerName in descending order lists -c, -b, -a.
            Assert.Equal(new[] { prefix + "-c", prefix + "-b", prefix + "-a" }, Regex.Matches(table, "<td>(" + prefix + "-.)</td>").Cast<Match>().Select(m => m.Groups[1].Value));
            // For -a the name is the prefix plus two characters and the status is 0, so its IP is
            // 10.1.(prefix length + 2).0.
            Assert.Contains("<td>" + prefix + "-a</td><td>10.1." + (prefix.Length + 2) + ".0</td><td>os of " + prefix + "-a</td>", table);
            Html(App.Get("/Home.aspx/AssetsDetails?assetType=1&recordCount=5"));
            Html(App.Get("/Home.aspx/SoftwaresInstalledDetails"));
        }

        [Fact]
        public void DeletedClientsAreLeftOutOfSearchPlatformsAndSoftware()
        {
            string prefix = App.NewId("pc"), program = App.NewId("prog");
            int osId = NewNumber();
            // Statuses 8 and 40 (32 + 8) have bit 8 set and must be left out; 0 and 32 must be
            // kept.
            foreach (int status in new[] { 0, 32, 8, 40 })
            {
                string guid = AddClient(prefix + "-" + status, status, 0, osId);
                App.Exec("INSERT INTO Installed_Programs(ClientGuid, Name) VALUES(@p0, @p1)", guid, program);
            }

            Assert.Equal("<ul><li>" + prefix + "-0</li><li>" + prefix + "-32</li></ul>",
                Html(App.Get("/Home.aspx/SearchByEndpointNameOrIp?OsPlatform=0&OsId=" + osId + "&SearchString=" + prefix)));
            Assert.Contains(Common.RecordsFound + ": 2<", Html(App.PostForm("/Home.aspx/AssetsPlatformDetailsTable", App.Field("OsPlatform", 0),
                App.Field("OsId", osId), App.Field("GetCount", "true"), App.Field("PageNumber", 1))));
            Assert.Equal(2, (int)Json(App.PostForm("/Home.aspx/AssetsPlatformChart", App.Field("osPlatform", 0))).Single(x => (int)x["Id"] == osId)["Value"]);
            // Software chart type 1 also counts only the two kept clients.
            Assert.Equal(2, (int)Json(App.PostForm("/Home.aspx/AssetsSoftwaresInstalledChart", App.Field("type", 1))).Single(x => (string)x["Key"] == program)["Value"]);
        }

        [Fact]
        public void PlatformChartGainsAZeroEntryForEachMissingPlatform()
        {
            // A Linux-only list keeps its own entry first, then gains zero entries for Windows (Id
            // 0) and Mac (Id 1) in id order; an empty list gains all three.
            List<DashboardChart> linuxOnly = MyFormat.GetAllPlatformsIncluded(new List<DashboardChart> { new DashboardChart { Key = Common.Linux, Value = 4, Id = 2 } });
            List<DashboardChart> none = MyFormat.GetAllPlatformsIncluded(new List<DashboardChart>());

            Assert.Equal(new[] { "2:" + Common.Linux + "=4", "0:" + Common.Windows + "=0", "1:" + Common.Mac + "=0" }, linuxOnly.Select(x => x.Id + ":" + x.Key + "=" + x.Value));
            Assert.Equal(new[] { "0:" + Common.Windows + "=0", "1:" + Common.Mac + "=0", "2:" + Common.Linux + "=0" }, none.Select(x => x.Id + ":" + x.Key + "=" + x.Value));
        }

        [Theory]
        [InlineData(-1, 0, "Windows")]
        [InlineData(-1, 1, "Mac")]
        [InlineData(-1, 2, "Linux")]
        [InlineData(0, 10, "Windows10")]
        [InlineData(0, 100, "Mac100")]
        [InlineData(0, 15, null)]
        [InlineData(2, 3, "Linux3")]
        [InlineData(1, 1012, "Mac1012")]
        [InlineData(2, 101, null)]
        [InlineData(3, 0, null)]
        public void OsNameFollowsThePlatformsNumbering(int osPlatform, int osId, string resourceName)
        {
            // Platform -1 names the platform given by OsId; other pairs map to the resources
            // listed in the cases, and a pair with no resource gives an empty string rather than
            // null.
            Assert.Equal(resourceName == null ? "" : Common.ResourceManager.GetString(resourceName), MyFormat.GetOsName(osPlatform, osId));
        }
    }
}
