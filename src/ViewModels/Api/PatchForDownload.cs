namespace epswebapp.ViewModels.Api
{
    public class PatchForDownload
    {
        public string PatchGuid { get; set; }
        public int RevisionNumber { get; set; }
        public int ErrorCode { get; set; }
    }
}
