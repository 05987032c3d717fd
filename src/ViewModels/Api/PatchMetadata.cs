using System.Collections.Generic;

namespace epswebapp.ViewModels.Api
{
    /// <summary>
    /// The metadata of one patch. The lists start empty, since the sync reads them without a null
    /// check.
    /// </summary>
    public class PatchMetadata
    {
        public UpdateId UpdateId { get; set; }
        public string Title { get; set; }
        public string Desc { get; set; }
        public List<string> Classifications { get; set; } = new List<string>();
        public int Severity { get; set; }
        public string KBID { get; set; }
        public List<string> Applications { get; set; } = new List<string>();
        public List<string> AppFamily { get; set; } = new List<string>();
        public string BulletinId { get; set; }
        public string Vendor { get; set; }
        public List<SupersededPatch> Superseded { get; set; } = new List<SupersededPatch>();
        public List<SupersededPatch> Superseding { get; set; } = new List<SupersededPatch>();
        public string ReferenceUrl { get; set; }
        public bool EulaRequired { get; set; }
        public string EulaURL { get; set; }
        public long MaxDownloadSize { get; set; }
        public List<string> CVEIDs { get; set; } = new List<string>();
    }
}
