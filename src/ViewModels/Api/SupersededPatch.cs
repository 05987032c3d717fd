namespace epswebapp.ViewModels.Api
{
    /// <summary>
    /// A patch that supersedes, or is superseded by, another one.
    /// </summary>
    public class SupersededPatch
    {
        public string Title { get; set; }
    }
}
