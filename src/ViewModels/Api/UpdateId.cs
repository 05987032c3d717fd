namespace epswebapp.ViewModels.Api
{
    public class UpdateId
    {
        public string updateID { get; set; }
        public int revisionNumber { get; set; }
    }
}
