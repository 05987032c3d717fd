/*
 * Checks the file activity report end to end. Each test builds a Scene, which writes a group, an
 * endpoint, two users and seven file events into the database. The test then requests the page and
 * posts Scene.Filter forms to the chart, summary, table and export actions, reading back JSON,
 * HTML or UTF-16 CSV. Filter sets the period to Day and the next day and adds the scene's group,
 * so only the scene's in-period rows are counted. Expected CSV lines are rebuilt with Tabbed and
 * read through CsvLines.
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
    /// The file activity monitor (FAM) report: page, chart, summaries, table, the two drill-downs and their CSV exports.
    /// </summary>
    public class FamTests
    {
        /// <summary>
        /// Start of the report period. Filter covers this day and the next, so an event at midnight
        /// two days later falls outside.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2025, 2, 10);

        /// <summary>
        /// A fresh group with one endpoint and two users. User 1 copies two .doc files to the local drive and one to a
        /// removable drive, deletes a .txt file on the local drive and renames an .xls file on a network drive; user 2
        /// deletes a .txt file on a removable drive. One more copy falls after the report's two days.
        /// </summary>
        private class Scene
        {
            public int GroupId, ClientId, UserId1, UserId2;
            /// <summary>
            /// Field initializers run before the constructor body, so these generated names exist
            /// when it inserts the rows.
            /// </summary>
            public string GroupName = App.NewId("famgroup"), Computer = App.NewId("fampc"), User1 = App.NewId("famuser"), User2 = App.NewId("famuser");

            public Scene()
            {
                App.Exec("INSERT INTO groups(GroupName) VALUES(@p0)", GroupName);
                GroupId = Convert.ToInt32(App.Scalar("SELECT GroupId FROM groups WHERE GroupName=@p0", GroupName));
                // The computer name doubles as the guid, which is how the new client id is read
                // back; no address is set.
                App.Exec("INSERT INTO client_master(guid, computer_name, domain_name, GroupId) VALUES(@p0, @p0, 'fam.dom', @p1)", Computer, GroupId);
                ClientId = Convert.ToInt32(App.Scalar("SELECT client_id FROM client_master WHERE guid=@p0", Computer));
                UserId1 = AddUser(User1);
                UserId2 = AddUser(User2);
                // As the chart and table assertions read them, event ids 1, 2 and 3 are copy,
                // delete and rename. Location ids 1, 2 and 3 are local, removable and network
                // drive.
                AddEvent(UserId1, Day.AddHours(9), 1, 1, "a.doc");
                AddEvent(UserId1, Day.AddHours(10), 1, 1, "b.doc");
                AddEvent(UserId1, Day.AddHours(11), 1, 2, "c.doc");
                AddEvent(UserId1, Day.AddHours(12), 2, 1, "d.txt");
                AddEvent(UserId1, Day.AddDays(1).AddHours(23), 3, 3, "e.xls");
                AddEvent(UserId2, Day.AddHours(13), 2, 2, "f.txt");
                // Midnight two days after Day lies past the end date, so no expected output
                // includes late.doc.
                AddEvent(UserId1, Day.AddDays(2), 1, 1, "late.doc");
            }

            private static int AddUser(string name)
            {
                // Reads the new user's generated id back by name.
                App.Exec("INSERT INTO fam_user_master(username) VALUES(@p0)", name);
                return Convert.ToInt32(App.Scalar("SELECT user_id FROM fam_user_master WHERE username=@p0", name));
            }

            public void AddEvent(int userId, DateTime date, int eventId, int locationId, string fileName)
            {
                // Files are stored under C:\fam\ and the details echo the file name. The extension
                // is the text after the first dot, so a name without a dot throws.
                App.Exec("INSERT INTO fam_incident(client_id, user_id, incident_date, event_id, location_id, file_name, file_extension, event_details) VALUES(@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                    ClientId, userId, date, eventId, locationId, "C:\\fam\\" + fileName, fileName.Split('.')[1], "details of " + fileName);
            }

            /// <summary>
            /// The report's filter: the two days and the group, then the given fields.
            /// </summary>
            public KeyValuePair<string, string>[] Filter(params object[] fieldsAndValues)
            {
                // Base fields for every post: the two-day period formatted with MyFormat, the
                // group's id and name, and the logged-in user the exports expect.
                var fields = new List<KeyValuePair<string, string>>
                {
                    App.Field("StartDate", MyFormat.ConvertSystemDateToLocalizedDate(Day, false)),
                    App.Field("EndDate", MyFormat.ConvertSystemDateToLocalizedDate(Day.AddDays(1), false)),
                    App.Field("GroupId", GroupId), App.Field("GroupName", GroupName), App.Field("LoggedInUser", "admin")
                };
                // Extra arguments are read as name and value pairs. An odd count throws on the
                // missing value.
                for (int i = 0; i < fieldsAndValues.Length; i += 2)
                    fields.Add(App.Field((string)fieldsAndValues[i], fieldsAndValues[i + 1]));
                return fields.ToArray();
            }
        }

        /// <summary>
        /// The lines of a CSV export after checking that it is UTF-16 with a byte order mark.
        /// </summary>
        private static List<string> CsvLines(HttpResponseMessage response)
        {
            byte[] bytes = response.Content.ReadAsByteArrayAsync().Result;
            // The first two bytes must be the UTF-16 little-endian byte order mark FF FE. They are
            // skipped before decoding, so the first line has no mark.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2).ToArray());
            // Splitting on line feeds and trimming carriage returns accepts either line ending; a
            // final line break leaves an empty last element.
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        }

        private static string Tabbed(params object[] values)
        {
            // Same shape as an export line: values quoted and tab-separated, with inner quotes
            // left as given.
            return "\"" + string.Join("\"\t\"", values) + "\"";
        }

        [Fact]
        public void FamReportShowsChartSummaryTableAndCsv()
        {
            Scene s = new Scene();

            string page = App.Text(App.Get("/Reports.aspx/Fam"));
            Assert.Contains("<option value=\"" + s.GroupId + "\">" + s.GroupName + "</option>", page);
            Assert.Contains("<option value=\"2\">" + Common.RemovableDrive + "</option>", page);

            // The chart has one series per event, with one value per category in the order local,
            // removable, network. Copies are a.doc and b.doc locally and c.doc on a removable
            // drive, giving 2, 1, 0; the only rename is e.xls on the network drive.
            JObject chart = JObject.Parse(App.Text(App.PostForm("/Reports.aspx/FamChart", s.Filter())));
            Assert.Equal(new[] { 2, 1, 0 }, chart["Series"].First(x => (string)x["Name"] == Common.Copy)["Data"].Select(x => (int)x));
            Assert.Equal(new[] { 0, 0, 1 }, chart["Series"].First(x => (string)x["Name"] == Common.Rename)["Data"].Select(x => (int)x));
            // Filtering by delete on removable drives leaves one category, and f.txt is the only
            // delete in it.
            chart = JObject.Parse(App.Text(App.PostForm("/Reports.aspx/FamChart", s.Filter("EventId", 2, "LocationId", 2))));
            Assert.Equal(Common.RemovableDrive, (string)chart["Categories"].Single());
            Assert.Equal(1, (int)chart["Series"].Single(x => (string)x["Name"] == Common.Delete)["Data"].Single());

            // Each summary link targets one user, event and location. User 1 copied two files
            // locally, hence recordCount=2.
            string summary = App.Text(App.PostForm("/Reports.aspx/FamChartSummary", s.Filter()));
            Assert.Contains(Common.FilesRenamedinNetworkDrive, summary);
            Assert.Contains("eventId=1&amp;locationId=1&amp;userName=" + s.User1 + "&amp;endpointName=" + s.Computer + "&amp;recordCount=2", summary);
            // Filtering by location 1 changes the heading and adds a link for the local delete
            // d.txt with recordCount=1.
            summary = App.Text(App.PostForm("/Reports.aspx/FamChartSummary", s.Filter("LocationId", 1)));
            Assert.Contains(Common.FileActivityinLocalDrives, summary);
            Assert.Contains("eventId=2&amp;locationId=1&amp;userName=" + s.User1 + "&amp;endpointName=" + s.Computer + "&amp;recordCount=1", summary);

            // Six events fall in the period: e.xls at 23:00 on the second day is in, and late.doc
            // is not.
            string table = App.Text(App.PostForm("/Reports.aspx/FamTable", s.Filter("GetCount", true, "PageNumber", 1)));
            Assert.Contains(Common.RecordsFound + ": 6", table);
            Assert.Contains("<td>" + MyFormat.ConvertSystemDateToLocalizedDate(Day.AddDays(1).AddHours(23), true) + "</td><td>" + s.Computer + "</td><td>" + s.User1
                + "</td><td>fam.dom</td><td>C:\\fam\\e.xls</td><td>" + Common.NetworkDrive + "</td><td>details of e.xls</td>", table);
            Assert.DoesNotContain("late.doc", table);

            // With EventId 1 the export holds the three in-period copies newest first, so c.doc at
            // 11:00 follows the column titles. The title is the first line once the byte order
            // mark is dropped.
            List<string> csv = CsvLines(App.PostForm("/Reports.aspx/FamTableExportCSV", s.Filter("RecordCount", 6, "EventId", 1)));
            Assert.Equal("\"" + Common.FileActivityMonitorReport + "\"", csv[0]);
            Assert.Contains(Tabbed(Common.Group, s.GroupName), csv);
            Assert.Equal(Tabbed(MyFormat.ConvertSystemDateToLocalizedDate(Day.AddHours(11), true), s.Computer, s.User1, "fam.dom", "C:\\fam\\c.doc", Common.RemovableDrive, "details of c.doc"),
                csv[csv.IndexOf(Tabbed(Common.DateAndTime, Common.EndpointName, Common.UserName, Common.Domain, Common.FileName, Common.Location, Common.Details)) + 1]);
            Assert.Equal(3, csv.Count(l => l.Contains("C:\\fam\\")));
        }

        [Fact]
        public void ChartDrillDownCountsEachFileTypeByDrive()
        {
            Scene s = new Scene();

            string details = App.Text(App.Get("/Reports.aspx/FamChartDetails?eventId=1&locationId=0"));
            Assert.Contains("name=\"EventId\" value=\"1\"", details);

            // Rows are file types with a count per drive. For copies only doc exists, two local
            // and one removable, so one record is found.
            string table = App.Text(App.PostForm("/Reports.aspx/FamChartDetailsTable", s.Filter("EventId", 1, "GetCount", true, "PageNumber", 1)));
            Assert.Contains(Common.RecordsFound + ": 1", table);
            Assert.Contains("<tr><td>doc</td><td>2</td><td>1</td><td>0</td></tr>", table);
            Assert.DoesNotContain("<td>txt</td>", table);

            // EventId 0 takes every event: doc 2, 1, 0; txt 1, 1, 0 from d.txt and f.txt; xls 0,
            // 0, 1. Sorting the three lines after the column titles leaves their order unchecked.
            List<string> csv = CsvLines(App.PostForm("/Reports.aspx/FamChartDetailsTableExportCSV", s.Filter("EventId", 0, "RecordCount", 3)));
            int header = csv.IndexOf(Tabbed(Common.FileType, Common.LocalDrive, Common.RemovableDrive, Common.NetworkDrive));
            Assert.Equal(new[] { Tabbed("doc", 2, 1, 0), Tabbed("txt", 1, 1, 0), Tabbed("xls", 0, 0, 1) }, csv.Skip(header + 1).Take(3).OrderBy(l => l));
        }

        [Fact]
        public void SummaryDrillDownListsOneUsersEventsOnOneEndpoint()
        {
            Scene s = new Scene();

            // User 1 made three copies in the period, matching recordCount=3 in the query.
            string details = App.Text(App.Get("/Reports.aspx/FamSummaryDetails?userId=" + s.UserId1 + "&clientId=" + s.ClientId
                + "&eventId=1&locationId=0&userName=" + s.User1 + "&endpointName=" + s.Computer + "&recordCount=3"));
            Assert.Contains(s.User1, details);
            Assert.Contains(Common.RecordsFound + ": 3", details);

            // EventId 0 with location 2 keeps user 1's removable-drive events, so c.doc is in,
            // while the local a.doc and user 2's f.txt are not.
            string table = App.Text(App.PostForm("/Reports.aspx/FamSummaryDetailsTable", s.Filter("ClientId", s.ClientId, "UserId", s.UserId1, "EventId", 0, "LocationId", 2, "PageNumber", 1)));
            Assert.Contains("<td>C:\\fam\\c.doc</td><td>" + Common.RemovableDrive + "</td><td>details of c.doc</td>", table);
            Assert.DoesNotContain("f.txt", table);
            Assert.DoesNotContain("a.doc", table);

            // The user line follows the UserName field. With it, the line names user 2. Without
            // it, in the last assertion, it reads All even though UserId is still user 2.
            List<string> csv = CsvLines(App.PostForm("/Reports.aspx/FamSummaryDetailsTableExportCSV",
                s.Filter("ClientId", s.ClientId, "UserId", s.UserId2, "EventId", 0, "LocationId", 0, "UserName", s.User2, "RecordCount", 1)));
            Assert.Contains(Tabbed(Common.UserName, s.User2), csv);
            Assert.Equal(Tabbed(MyFormat.ConvertSystemDateToLocalizedDate(Day.AddHours(13), true), "fam.dom", "C:\\fam\\f.txt", Common.RemovableDrive, "details of f.txt"),
                csv[csv.IndexOf(Tabbed(Common.DateAndTime, Common.Domain, Common.FileName, Common.Location, Common.EventDetails)) + 1]);
            Assert.Contains(Tabbed(Common.UserName, Common.All), CsvLines(App.PostForm("/Reports.aspx/FamSummaryDetailsTableExportCSV",
                s.Filter("ClientId", s.ClientId, "UserId", s.UserId2, "EventId", 0, "LocationId", 0, "RecordCount", 1))));
        }

        [Fact]
        public void EventAndLocationFiltersNarrowTheTableAndShapeTheSummary()
        {
            Scene s = new Scene();

            // Posts the table with an event and a location filter and returns the page; 0 leaves
            // that field unfiltered.
            Func<int, int, string> count = (eventId, locationId) =>
                App.Text(App.PostForm("/Reports.aspx/FamTable", s.Filter("EventId", eventId, "LocationId", locationId, "GetCount", true, "PageNumber", 1)));
            // The deletes are d.txt and f.txt, and the removable-drive events are c.doc and f.txt.
            // Both filters together leave only f.txt.
            Assert.Contains(Common.RecordsFound + ": 2", count(2, 0));
            Assert.Contains(Common.RecordsFound + ": 2", count(0, 2));
            string both = count(2, 2);
            Assert.Contains(Common.RecordsFound + ": 1", both);
            Assert.Contains("f.txt", both);

            // The copy-only summary gets a network heading and separate links per location for
            // user 1: one removable copy and two local ones.
            string summary = App.Text(App.PostForm("/Reports.aspx/FamChartSummary", s.Filter("EventId", 1)));
            Assert.Contains(Common.CopyActivityintheNetwork, summary);
            Assert.Contains("eventId=1&amp;locationId=2&amp;userName=" + s.User1 + "&amp;endpointName=" + s.Computer + "&amp;recordCount=1", summary);
            Assert.Contains("eventId=1&amp;locationId=1&amp;userName=" + s.User1 + "&amp;endpointName=" + s.Computer + "&amp;recordCount=2", summary);
        }

        [Fact]
        public void SummaryIsEmptyOnlyWhenEveryCountIsZero()
        {
            Scene s = new Scene();

            // User 2 made no removable copies yet still has a row with recordCount=0, while user 1
            // has one copy.
            string summary = App.Text(App.PostForm("/Reports.aspx/FamChartSummary", s.Filter("EventId", 1, "LocationId", 2)));
            Assert.Contains("userName=" + s.User1 + "&amp;endpointName=" + s.Computer + "&amp;recordCount=1", summary);
            Assert.Contains("userName=" + s.User2 + "&amp;endpointName=" + s.Computer + "&amp;recordCount=0", summary);

            // The UserName filter keeps only user 2's row.
            summary = App.Text(App.PostForm("/Reports.aspx/FamChartSummary", s.Filter("UserName", s.User2)));
            Assert.Contains("<td>" + s.User2 + "</td>", summary);
            Assert.DoesNotContain(s.User1, summary);

            // With user 2 as the only user and a zero count, the heading remains but no user row
            // is rendered.
            summary = App.Text(App.PostForm("/Reports.aspx/FamChartSummary", s.Filter("EventId", 1, "LocationId", 2, "UserName", s.User2)));
            Assert.Contains(Common.CopyActivityinRemovableDrives, summary);
            Assert.DoesNotContain("<td>" + s.User2 + "</td>", summary);
        }
    }
}
