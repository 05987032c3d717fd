using System.Collections.Generic;

namespace epswebapp.ViewModels.Api
{
    /// <summary>
    /// The patch filter catalogue of a patch management server and its new filter anchor.
    /// </summary>
    public class PatchFilters
    {
        public List<Category> Categories { get; set; }
        public List<Product> Products { get; set; }
        public List<Language> Languages { get; set; }
        public string Anchor { get; set; }
    }
}
