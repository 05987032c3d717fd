/*
 * Checks the client reports page and the health probes of the running program over HTTP. The probe
 * test cuts the program off from its database by locking the program's database account through an
 * administrator shell call. It then unlocks the account in a finally block, so that later tests,
 * which run one at a time, find the database reachable again.
 */
using epswebapp.Tests.Support;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace epswebapp.Tests
{
    /// <summary>
    /// The client reports area and the probes.
    /// </summary>
    public class ReportsTests
    {
        [Fact]
        public void ClientReportShowsItsTabAndTimeOutUrl()
        {
            string page = App.Text(App.Get("/Reports.aspx/ClientReport?goToTab=VirusScan"));
            string root = App.Text(App.Get("/Reports.aspx?goToTab=Fam"));

            Assert.Contains(">VirusScan<", page);
            Assert.Contains("http://127.0.0.1:8090/html/pgmain/timeout.htm", page);
            Assert.Contains(">Fam<", root);
            // On the bare page, the tab chosen by goToTab is the link wrapped in strong, while
            // another tab stays a plain link.
            Assert.Contains("<strong><a href=\"/Reports.aspx/Fam\">", root);
            Assert.Contains("<a href=\"/Reports.aspx/PatchMgmt\">", root);
        }

        [Fact]
        public void ProbesAnswerWhileTheDatabaseIsUpAndFailWhileItIsNot()
        {
            Assert.Equal("Done", App.Text(App.Get("/Reports.aspx/DummyAction")));
            Assert.Equal(HttpStatusCode.OK, App.Get("/Reports.aspx/CheckDatabaseConnection").StatusCode);

            // The console's account is locked and its connections are dropped, so no new
            // connection to the database can be made.
            try
            {
                // A lock only stops new logins, so the account's open sessions are also killed;
                // both host forms are locked because either may be used to connect.
                Root("ALTER USER 'epsweb'@'127.0.0.1' ACCOUNT LOCK; ALTER USER 'epsweb'@'localhost' ACCOUNT LOCK; KILL USER 'epsweb';");
                // With no connection possible, the probe is expected to answer with status 555
                // rather than 200.
                Assert.Equal(555, (int)App.Get("/Reports.aspx/CheckDatabaseConnection").StatusCode);
            }
            finally
            {
                // Unlocking in finally keeps a failed assertion from leaving the account locked
                // for every later test.
                Root("ALTER USER 'epsweb'@'127.0.0.1' ACCOUNT UNLOCK; ALTER USER 'epsweb'@'localhost' ACCOUNT UNLOCK;");
            }
            Assert.Equal(HttpStatusCode.OK, App.Get("/Reports.aspx/CheckDatabaseConnection").StatusCode);
        }

        /// <summary>
        /// Runs SQL as the database's administrator, through the socket scripts/start.sh gives it.
        /// </summary>
        private static void Root(string sql)
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            // Quotes inside the SQL are escaped because the statement travels inside the quoted -e
            // argument.
            ProcessStartInfo info = new ProcessStartInfo("mariadb", "--no-defaults -S \"" + Path.Combine(root, ".run", "mysqld.sock") + "\" -u root -e \"" + sql.Replace("\"", "\\\"") + "\"")
            {
                UseShellExecute = false
            };
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                // A non-zero exit means the statement failed, so the test stops before asserting
                // against an unchanged database.
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
