namespace epswebapp.ViewModels.Home
{
    /// <summary>
    /// One row of a dashboard widget's top-five list; each widget fills only its own members.
    /// </summary>
    public class DashboardChartSummary
    {
        public string Username { get; set; }
        public string ComputerName { get; set; }
        public int Count { get; set; }
        public string MachineGuid { get; set; }
        public string UrlBlocked { get; set; }
        public string UrlCategory { get; set; }
        public int UrlCategoryId { get; set; }
        public string CveId { get; set; }
        public int SeverityId { get; set; }
    }
}
