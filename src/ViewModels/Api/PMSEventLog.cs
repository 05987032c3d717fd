namespace epswebapp.ViewModels.Api
{
    /// <summary>
    /// An event the patch management server reports; IncDateTime is "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public class PMSEventLog
    {
        public string PMSGuid { get; set; }
        public string IncDateTime { get; set; }
        public int EventCode { get; set; }
        public int ErrorCode { get; set; }
    }
}
