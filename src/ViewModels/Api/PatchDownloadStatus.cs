using System.Collections.Generic;

namespace epswebapp.ViewModels.Api
{
    /// <summary>
    /// The download results the patch management server reports for its patches.
    /// </summary>
    public class PatchDownloadStatus
    {
        public string PMServerId { get; set; }
        public List<PatchForDownload> Patches { get; set; }
    }
}
