namespace epswebapp.ViewModels.Api
{
    /// <summary>
    /// The patch management server's answer; Status 0 is success.
    /// </summary>
    public class WebApiResult
    {
        public int Status { get; set; }
    }
}
