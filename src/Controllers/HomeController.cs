/*
 * Serves the dashboard pages and the AJAX data behind them. Page actions build view models or hand
 * a DashboardFilter to a view, chart actions return JSON, and table actions return one page of
 * rows. All data comes from static HomeDbHelper queries, and MyFormat shapes chart lists and
 * computes paging offsets. The two paged table actions share one sequence: they optionally query a
 * total count with the filter as received, then write StartIndex and MaxRecords onto the same
 * filter before the row query runs.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using epswebapp.ViewModels.Home;
using MySql.Data.MySqlClient;
using epswebapp.DBHelpers;
using epswebapp.Filters;
using epswebapp.Util;


namespace epswebapp.Controllers
{
    [EPSTextLog]
    public class HomeController : Controller
    {
        /// <summary>
        /// Page size for both paged tables. It goes to MyFormat.GetStartIndex along with the page
        /// number, and it also becomes the filter's MaxRecords.
        /// </summary>
        private const int RecordsPerPage = 20;

        public ActionResult Dashboard()
        {
            return View();
        }

        /// <summary>
        /// Returns exactly chartDays points, one per calendar day ending today, so the chart has no
        /// gaps even when the query returned no row for a day.
        /// </summary>
        public JsonResult NetworkHealthChart(int chartType, int chartDays)
        {
            List<NetChartItem> netChartItems = HomeDbHelper.GetNetChartItems(chartType, chartDays);
            List<NetChartItem> netChartItemsNew = new List<NetChartItem>();
            // Counting down puts the points oldest first. With chartDays 3, i runs 2, 1, 0, which
            // gives the day before yesterday, then yesterday, then today. A chartDays of zero or
            // less yields an empty list.
            for (int i = (chartDays - 1); i >= 0; i--)
            {
                // Formatted to match the InfectedDate strings from the query. DateTime.Now makes
                // the server's local day decide which rows match.
                string infectedDate = DateTime.Now.AddDays(-i).ToString("yyyy-MM-dd");
                // Find returns the first match, so if the query returned two rows for one date,
                // only the first is used.
                NetChartItem netChartItem = netChartItems.Find(x => x.InfectedDate == infectedDate);
                if (netChartItem != null)
                {
                    // Found values are clamped into 5..40, so 55 becomes 40 and 2 becomes 5. As a
                    // result, a 0 in the output only ever marks a day that had no row.
                    if (netChartItem.InfectionPercentage > 40)
                    {
                        netChartItem.InfectionPercentage = 40;
                    }
                    if (netChartItem.InfectionPercentage < 5)
                    {
                        netChartItem.InfectionPercentage = 5;
                    }
                    netChartItemsNew.Add(netChartItem);
                }
                else
                {
                    // Placeholder for a day with no data: it carries zero machines and zero
                    // percentage, and it is tagged with the requested chart type.
                    netChartItem = new NetChartItem();
                    netChartItem.IncidentDate = DateTime.Now.AddDays(-i);
                    netChartItem.MachinesInfected = 0;
                    netChartItem.ChartTypeId = chartType;
                    netChartItem.InfectionPercentage = 0;
                    netChartItemsNew.Add(netChartItem);
                }

            }
            return Json(netChartItemsNew);
        }

        public ActionResult NetworkHealthChartSummary(int chartType, int chartDays)
        {
            List<NetChartSummaryItem> netChartSummaryItems = HomeDbHelper.GetNetChartSummaryItems(chartType, chartDays);
            return View(netChartSummaryItems);
        }

        public ActionResult NetworkHealthChartDetails(DashboardFilter filter)
        {
            ViewBag.DashboardFilter = filter;

            return View();
        }

        /// <summary>
        /// Returns one page of detail rows. The total count is queried only when the request sets
        /// GetCount; otherwise the view receives 0.
        /// </summary>
        public ActionResult NetworkHealthChartDetailsTable(DashboardFilter filter)
        {
            int totalRecords = 0;
            if (filter.GetCount)
            {
                totalRecords = HomeDbHelper.GetNetChartDetailsCount(filter);
            }

            // The paging fields are written after the count call and before the row query, which
            // overrides whatever the request bound to them.
            filter.StartIndex = MyFormat.GetStartIndex(filter.PageNumber, RecordsPerPage);
            filter.MaxRecords = RecordsPerPage;

            ViewBag.TotalRecordCount = totalRecords;
            ViewBag.ChartTypeId = filter.ChartTypeId;

            return View(HomeDbHelper.GetNetChartDetailsTable(filter));
        }

        public ActionResult NetworkHealthChartSummaryDetails(DashboardFilter filter)
        {
            return View();
        }


        public ActionResult Status()
        {
            StatusViewModel statusViewModel = new StatusViewModel();

            statusViewModel.TotalEndpoints_Protection = 2;
            statusViewModel.DeployedEndpoints = 2;
            statusViewModel.UnprotectedEndpoints = 0;
            statusViewModel.InstallationFailedEndpoints = 0;

            statusViewModel.TotalEndpoints_Connection = 2;
            statusViewModel.OnlineEndpoints = 1;
            statusViewModel.OfflineEndpoints = 1;
            statusViewModel.DisconnectedEndpoints = 0;
            statusViewModel.RoamingEndpoints = 0;


            statusViewModel.TotalEndpoints_Update = 2;
            statusViewModel.VirusDefinationUpdated = 2;
            statusViewModel.VirusDefinationNotUpdated = 0;

            return View(statusViewModel);
        }

        public ActionResult ProtectionStatusDetails(DashboardFilter filter)
        {
            return View();
        }


        public ActionResult ConnectionStatusDetails(DashboardFilter filter)
        {

            return View();
        }

        public ActionResult UpdateStatusDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult Security()
        {
            SecurityViewModel securityViewModel = new SecurityViewModel();

            securityViewModel.VirProtNotEnabledEndpoints = 0;
            securityViewModel.BrowProtNotEnabledEndpoints = -1;
            securityViewModel.PhishProtNotEnabledEndpoints = 2;

            securityViewModel.WebSecurityChart = HomeDbHelper.GetWebSecurityChartItems();
            securityViewModel.WebSecurityChartSummary = HomeDbHelper.GetWebSecurityChartSummaryItems();

            securityViewModel.DlpChart = HomeDbHelper.GetDlpChartItems();
            securityViewModel.DlpChartSummary = HomeDbHelper.GetDlpChartSummaryItems();

            securityViewModel.AffectedEndpoints = HomeDbHelper.GetVulnAffectedEndpoints();
            securityViewModel.TotalEndpoints = HomeDbHelper.GetTotalEndpoints();
            securityViewModel.VulnerabilityChart = HomeDbHelper.GetVulnChartItems();
            securityViewModel.VulnerabilityChartSummary = HomeDbHelper.GetVulnSummaryItems();

            return View(securityViewModel);
        }

        public ActionResult SecurityDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult WebSecurityChartDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult WebSecuritySummaryDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult DlpChartDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult DlpSummaryDetails(DashboardFilter filter)
        {
            return View();
        }


        public ActionResult VulnerabilityChartDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult VulnerabilitySummaryDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult Compliance()
        {
            ComplianceViewModel complianceViewModel = new ComplianceViewModel();

            complianceViewModel.DeviceConChart = HomeDbHelper.GetDeviceConChartItems();
            complianceViewModel.DeviceConChartSummary = HomeDbHelper.GetDeviceConChartSummaryItems();

            complianceViewModel.AppConChart = HomeDbHelper.GetAppConChartItems();
            complianceViewModel.AppConChartSummary = HomeDbHelper.GetAppConChartSummaryItems();

            return View(complianceViewModel);
        }

        public ActionResult DevConChartDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult DevConSummaryDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult AppConChartDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult AppConSummaryDetails(DashboardFilter filter)
        {
            return View();
        }

        public ActionResult Assets()
        {
            AssetsViewModel assetsViewModel = new AssetsViewModel();

            assetsViewModel.HardwareChanges = 20;
            assetsViewModel.SoftwareChanges = 30;
            // -1 requests every platform, and the result is passed through
            // GetAllPlatformsIncluded, just as AssetsPlatformChart does for the same value.
            assetsViewModel.PlatformsChart = MyFormat.GetAllPlatformsIncluded(HomeDbHelper.GetPlatformsChartItems(-1));
            assetsViewModel.SoftwaresInstalledChart = HomeDbHelper.GetSoftwaresInstalledChartItems(1);

            return View(assetsViewModel);
        }

        public ActionResult AssetsDetails(int assetType, int recordCount)
        {

            return View();
        }

        public JsonResult AssetsPlatformChart(int osPlatform)
        {
            // Only the -1 case gets the extra GetAllPlatformsIncluded pass before formatting; any
            // other platform value goes straight to formatting. Both branches pass the same 10 and
            // empty-string arguments.
            if (osPlatform == -1)
            {
                return Json(MyFormat.GetFormattedObjectList4Chart(MyFormat.GetAllPlatformsIncluded(HomeDbHelper.GetPlatformsChartItems(osPlatform)), 10, ""));
            }
            else
            {
                return Json(MyFormat.GetFormattedObjectList4Chart(HomeDbHelper.GetPlatformsChartItems(osPlatform), 10, ""));
            }
        }

        public ActionResult AssetsPlatformDetails(DashboardFilter filter)
        {
            ViewBag.DashboardFilter = filter;
            // The display name is resolved from both OsPlatform and OsId for the view.
            ViewBag.OsName = MyFormat.GetOsName(filter.OsPlatform, filter.OsId);

            return View();
        }

        /// <summary>
        /// Follows the same count-then-page sequence as NetworkHealthChartDetailsTable, but runs
        /// against the platform detail queries and sets no ChartTypeId.
        /// </summary>
        public ActionResult AssetsPlatformDetailsTable(DashboardFilter filter)
        {
            int totalRecords = 0;
            if (filter.GetCount)
            {
                totalRecords = HomeDbHelper.GetPlatformsChartDetailsTableCount(filter);
            }

            filter.StartIndex = MyFormat.GetStartIndex(filter.PageNumber, RecordsPerPage);
            filter.MaxRecords = RecordsPerPage;

            ViewBag.TotalRecordCount = totalRecords;

            return View(HomeDbHelper.GetPlatformsChartDetailsTable(filter));
        }

        public JsonResult AssetsSoftwaresInstalledChart(int type)
        {
            return Json(MyFormat.GetFormattedObjectList4Chart(HomeDbHelper.GetSoftwaresInstalledChartItems(type), 10, ""));
        }

        public ActionResult SoftwaresInstalledDetails(DashboardFilter filter)
        {
            return View();
        }

        /// <summary>
        /// The whole filter is passed to the search query and the matches are rendered; no paging
        /// fields are set here.
        /// </summary>
        public ActionResult SearchByEndpointNameOrIp(DashboardFilter filter)
        {
            return View(HomeDbHelper.SearchByEndpointNameOrIp(filter));
        }

    }
}
