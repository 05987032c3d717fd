using System.Collections.Generic;

namespace epswebapp.Models
{
    /// <summary>
    /// The report export page's filter and the modules chosen; a module flag is 1 when chosen.
    /// </summary>
    public class ExportSetting
    {
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public List<Group> GroupList { get; set; }
        public int GroupId { get; set; }
        public string ComputerName { get; set; }
        public int AllReports { get; set; }
        public int ServerReport { get; set; }
        public int VirusScan { get; set; }
        public int AntiMalware { get; set; }
        public int WebSecurity { get; set; }
        public int TuneUp { get; set; }
        public int DeviceControl { get; set; }
        public int DLP { get; set; }
        public int DataAtRestScan { get; set; }
        public int ApplicationControl { get; set; }
        public int IdsIps { get; set; }
        public int Firewall { get; set; }
        public int VulnScan { get; set; }
        public int FAM { get; set; }
        public int AssetMgmt { get; set; }
    }
}
