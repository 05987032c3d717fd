using System.Collections.Generic;

namespace epswebapp.ViewModels.Clients
{
    /// <summary>
    /// The filter of the patch install grid, its affected-endpoint list and their CSV exports:
    /// the ids go to the procedures, the display texts to the export headers.
    /// </summary>
    public class PatchFilter
    {
        public List<KeyValuePair<string, int>> SeverityList { get; set; }
        public List<KeyValuePair<string, int>> RestartRequiredList { get; set; }
        public List<KeyValuePair<string, int>> EulaList { get; set; }
        public List<KeyValuePair<string, int>> PatchCategoryList { get; set; }
        public bool GetCount { get; set; }
        public int PageNumber { get; set; }
        public int StartIndex { get; set; }
        public int MaxRecords { get; set; }
        public int TotalCount { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public string ComputerName { get; set; }
        public int SeverityId { get; set; }
        public string Severity { get; set; }
        public int RestartRequiredId { get; set; }
        public string RestartRequired { get; set; }
        public int PatchCategoryId { get; set; }
        public string Category { get; set; }
        public int EulaStatusId { get; set; }
        public string EulaStatus { get; set; }
        public int LicenseAcceptanceRequiredId { get; set; }
        public string Application { get; set; }
        public string SearchPatchByKbIdBulletinId { get; set; }
        public string StrSearch { get; set; }
        public bool ShowSubGroupPatches { get; set; }
        public string OrderBy { get; set; }
        public string Order { get; set; }
        public int PatchId { get; set; }
        public string PatchTitle { get; set; }
        public int ProductType { get; set; }
        public string LoggedInUser { get; set; }
    }
}
