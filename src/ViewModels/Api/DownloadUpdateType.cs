/*
 * Declares the download update modes: ON_DEMAND is 0 and AUTOMATIC is 1.
 */
namespace epswebapp.ViewModels.Api
{
    public enum DownloadUpdateType
    {
        ON_DEMAND,
        AUTOMATIC
    };
}
