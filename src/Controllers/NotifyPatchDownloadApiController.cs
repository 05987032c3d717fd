/*
 * Accepts a patch-management server's report of patch downloads, records each patch's download
 * status, and then passes the patches on for installation. Each patch's GUID and revision number
 * are resolved to an integer id through ApiDbHelper. The collected ids are handed to
 * ClientsController.StartInstall, and the returned integer is a status code; exceptions are logged
 * and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using epswebapp.DBHelpers;
using MySql.Data.MySqlClient;
using epswebapp.Models;
using epswebapp.Util;
using epswebapp.Resources;
using epswebapp.ViewModels.Api;
using Newtonsoft.Json;
using t = Newtonsoft.Json;
using epswebapp.Filters;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace epswebapp.Controllers
{
    [EPSTextLog]
    public class NotifyPatchDownloadApiController : ApiController
    {
        // POST api/<controller>
        public int Post([FromBody]PatchDownloadStatus patchDownloadStatus)
        {
            try
            {
                // Return codes are 1 for a missing body, 2 when Patches is null, 8001 for a
                // removed server, and 0 once install has been started. An empty but non-null
                // Patches list passes all of these checks.
                if (patchDownloadStatus == null)
                {
                    Log.Error("NotifyPatchDownloadApi: 'patchDownloadStatus' can not be null");
                    return 1;
                }


                if (patchDownloadStatus.Patches == null)
                {
                    Log.Error("NotifyPatchDownloadApi: Zero patch count");
                    return 2;
                }

                if (ApiDbHelper.IsPMServerRemoved(patchDownloadStatus.PMServerId))
                {
                    Log.Error("NotifyPatchDownloadApi: This PMS is REMOVED.");
                    return 8001;
                }

                Log.Error("NotifyPatchDownloadApi: PMServerId=" + patchDownloadStatus.PMServerId);

                Log.Error("NotifyPatchDownloadApi: PatchCount=" + patchDownloadStatus.Patches.Count);

                List<int> patchIds = new List<int>();

                if (patchDownloadStatus.Patches != null)
                {
                    foreach (PatchForDownload pfd in patchDownloadStatus.Patches)
                    {
                        // The status is stored for every patch before its id lookup. A lookup
                        // result of 0 is treated as not found, so that patch is left out of the
                        // install list even though its status was updated.
                        ApiDbHelper.UpdatePatchDownloadStatus(patchDownloadStatus.PMServerId, pfd);
                        int patchIntId = ApiDbHelper.GetPatchIntegerId(pfd.PatchGuid, pfd.RevisionNumber);
                        if (patchIntId != 0)
                        {
                            patchIds.Add(patchIntId);
                        }
                    }
                }

                Log.Info("NotifyPatchDownloadApi: Download status updated sucessfully.");
                Log.Info("NotifyPatchDownloadApi: Calling Install Action with Patch Count=" + patchIds.Count);
                // A new controller instance is created only to call StartInstall, and the call
                // runs even when no ids were collected.
                ClientsController clientsController = new ClientsController();
                clientsController.StartInstall(patchIds);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
            return 0;
        }

        // GET api/<controller>
        public int Get()
        {
            // Returns 0 and performs no other work.
            return 0;
        }
    }
}
