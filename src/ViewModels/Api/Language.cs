namespace epswebapp.ViewModels.Api
{
    public class Language
    {
        public string LangID { get; set; }
        public string LangName { get; set; }
    }
}
