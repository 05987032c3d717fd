namespace epswebapp.ViewModels.Api
{
    public class Category
    {
        public string CatID { get; set; }
        public string CatName { get; set; }
    }
}
