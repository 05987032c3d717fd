using System.Collections.Generic;

namespace epswebapp.ViewModels.Home
{
    public class AssetsViewModel
    {
        public int HardwareChanges { get; set; }
        public int SoftwareChanges { get; set; }
        public List<DashboardChart> PlatformsChart { get; set; }
        public List<DashboardChart> SoftwaresInstalledChart { get; set; }
    }
}
