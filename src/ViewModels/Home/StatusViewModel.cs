namespace epswebapp.ViewModels.Home
{
    public class StatusViewModel
    {
        public int TotalEndpoints_Protection { get; set; }
        public int DeployedEndpoints { get; set; }
        public int UnprotectedEndpoints { get; set; }
        public int InstallationFailedEndpoints { get; set; }

        public int TotalEndpoints_Connection { get; set; }
        public int OnlineEndpoints { get; set; }
        public int OfflineEndpoints { get; set; }
        public int DisconnectedEndpoints { get; set; }
        public int RoamingEndpoints { get; set; }

        public int TotalEndpoints_Update { get; set; }
        public int VirusDefinationUpdated { get; set; }
        public int VirusDefinationNotUpdated { get; set; }
    }
}
