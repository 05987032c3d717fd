namespace epswebapp.ViewModels.Clients
{
    /// <summary>
    /// One child group in the group tree of the patch install page.
    /// </summary>
    public class GroupInfo
    {
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public int SubGroups { get; set; }
        public int ParentGroupId { get; set; }
        public int PolicyId { get; set; }
        public string PolicyName { get; set; }
        public int SyncStatus { get; set; }
    }
}
