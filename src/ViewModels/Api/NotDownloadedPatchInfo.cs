using System.Collections.Generic;

namespace epswebapp.ViewModels.Api
{
    /// <summary>
    /// The patches of one patch management server that are not downloaded yet.
    /// </summary>
    public class NotDownloadedPatchInfo
    {
        public NotDownloadedPatchInfo(string pmServerId)
        {
            PMSeverId = pmServerId;
        }

        public string PMSeverId { get; set; }
        public List<UpdateIdentity> UpdateIdentityList { get; set; }
    }
}
