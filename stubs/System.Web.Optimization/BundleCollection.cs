// Stand-in for System.Web.Optimization (package Microsoft.AspNet.Web.Optimization), which is not
// served here. It holds only the members App_Start/BundleConfig and Global.asax use: a bundle
// collection that the application registers its (empty) bundle list into.
using System.Collections.Generic;

namespace System.Web.Optimization
{
    public class BundleCollection : List<object>
    {
    }

    public static class BundleTable
    {
        private static readonly BundleCollection bundles = new BundleCollection();

        public static BundleCollection Bundles
        {
            get { return bundles; }
        }
    }
}
