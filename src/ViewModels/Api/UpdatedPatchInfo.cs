using System.Collections.Generic;

namespace epswebapp.ViewModels.Api
{
    /// <summary>
    /// The patches changed since an anchor, the anchor to send next time and the batch size for
    /// metadata requests.
    /// </summary>
    public class UpdatedPatchInfo
    {
        public List<UpdateId> UpdateIds { get; set; }
        public string NewAnchor { get; set; }
        public int MaxUpdatesPerRequest { get; set; }
    }
}
