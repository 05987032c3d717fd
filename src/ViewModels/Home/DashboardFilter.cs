using System;

namespace epswebapp.ViewModels.Home
{
    /// <summary>
    /// Bound from the dashboard's drill-down and search requests. StartIndex and MaxRecords are set
    /// by the server from PageNumber.
    /// </summary>
    public class DashboardFilter
    {
        public bool GetCount { get; set; }
        public int PageNumber { get; set; }
        public int StartIndex { get; set; }
        public int MaxRecords { get; set; }

        public int ChartTypeId { get; set; }
        public DateTime DetailsDate { get; set; }

        public int OsPlatform { get; set; }
        public int OsId { get; set; }
        public string SearchString { get; set; }
        public string OrderByField { get; set; }
        public string OrderBy { get; set; }
    }
}
