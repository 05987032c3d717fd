namespace epswebapp.ViewModels.Home
{
    public class DashboardChart
    {
        public string Key { get; set; }
        public int? Value { get; set; }
        public int Id { get; set; }
        public string OtherIds { get; set; }
    }
}
