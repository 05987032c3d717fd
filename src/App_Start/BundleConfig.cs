/*
 * Holds a bundle-registration method that adds nothing to the given collection.
 */
using System.Web;
using System.Web.Optimization;

namespace epswebapp.App_Start
{
    public class BundleConfig
    {
        public static void RegisterBundles(BundleCollection bundles)
        {
        }
    }
}
