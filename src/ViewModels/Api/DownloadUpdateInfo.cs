namespace epswebapp.ViewModels.Api
{
    /// <summary>
    /// A download request sent to the patch management server.
    /// </summary>
    public class DownloadUpdateInfo
    {
        public UpdateIdentity[] UpdateIdsToDownload { get; set; }
        public DownloadUpdateType DownloadType { get; set; }
    }
}
