/*
 * Web API endpoint through which a PM server reports that it was uninstalled or retired. The body
 * binds to the small id-plus-reason class below, and the stored server status is changed to match.
 * The caller gets an integer code: 0 on success, 1 for a missing body or id or for any exception,
 * and 8001 when the server is already removed.
 */
using epswebapp.DBHelpers;
using epswebapp.Filters;
using System;
using System.Web.Http;

namespace epswebapp.Controllers
{
    public class NotifyPMServerUninstallApiController : ApiController
    {
        [EPSTextLog]
        public int Post([FromBody] PMServerUninstall pmServerUninstall)
        {
            try
            {
                if (pmServerUninstall == null)
                {
                    Log.Error("NotifyPMServerUninstallApi: 'pmServerUninstall' can not be null");
                    return 1;
                }

                if (pmServerUninstall.PMServerId == null || pmServerUninstall.PMServerId == string.Empty)
                {
                    Log.Error("NotifyPMServerUninstallApi: 'pmServerId' can not be blank");
                    return 1;
                }

                // Checked before writing, so a removed server's status is never overwritten here.
                if (ApiDbHelper.IsPMServerRemoved(pmServerUninstall.PMServerId))
                {
                    Log.Error("NotifyPMServerUninstallApi: This PMS is REMOVED.");
                    return 8001;
                }

                // Reason 1 (uninstall) and 2 (retire) are stored as status 3 and 4
                int status = 3;
                // Any Reason other than 2, such as 0 or 5, keeps the default status 3.
                if (pmServerUninstall.Reason == 1)
                {
                    status = 3;
                }
                else if (pmServerUninstall.Reason == 2)
                {
                    status = 4;
                }

                ApiDbHelper.UpdatePMServerStatus(pmServerUninstall.PMServerId, status);

                return 0;
            }
            catch(Exception ex)
            {
                Log.Error(ex);
                // Exceptions become code 1 instead of propagating, so the caller cannot tell them
                // apart from bad input.
                return 1;
            }
        }

        public string Get()
        {
            return "This Api does not support GET method.";
        }
    }

    public class PMServerUninstall
    {
        public string PMServerId { get; set; }
        public int Reason { get; set; }
    }
}
