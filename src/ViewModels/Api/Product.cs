namespace epswebapp.ViewModels.Api
{
    public class Product
    {
        public string ProdID { get; set; }
        public string ProdName { get; set; }
        public string ParentID { get; set; }
        public string ProdType { get; set; }
    }
}
