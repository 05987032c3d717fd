/*
 * Receives patch-management server events posted as JSON, turns each one into a localized EventLog
 * message, and stores it through ApiDbHelper. The server's GUID is first checked against removed
 * servers and then used to look up a display name that prefixes the message. The integer return
 * value is a status code for the caller, and unexpected exceptions are logged and rethrown.
 */
using System;
using System.Web.Http;
using epswebapp.DBHelpers;
using epswebapp.Filters;
using epswebapp.Models;
using epswebapp.Util;
using epswebapp.Resources;
using epswebapp.ViewModels.Api;
using MySql.Data.MySqlClient;

using System.Text;

namespace epswebapp.Controllers
{
    [EPSTextLog]
    public class NotifyEventApiController : ApiController
    {
        // POST api/<controller>
        public int Post([FromBody]PMSEventLog pmsEventLog)
        {
            try
            {
                // Return codes are 1 for a missing body, 8001 for a removed server, and 0 after
                // the event is stored.
                if (pmsEventLog == null)
                {
                    Log.Error("NotifyEventApi -> 'pmsEventLog' can not be null");
                    return 1;
                }


                Log.Debug("NotifyEventApi -> " + "PMSGuid: " + pmsEventLog.PMSGuid + ", IncDateTime: " + pmsEventLog.IncDateTime + ", EventCode: " + pmsEventLog.EventCode + ", ErrorCode: " + pmsEventLog.ErrorCode); 

                if (ApiDbHelper.IsPMServerRemoved(pmsEventLog.PMSGuid))
                {
                    Log.Error("NotifyPatchDownloadApi: This PMS is REMOVED.");
                    return 8001;
                }

                EventLog eventLog = new EventLog();
                // The incident time is kept exactly as the string the server sent.
                eventLog.IncDateTimeStr = pmsEventLog.IncDateTime;

                PMServerInfo pmServerInfo = ApiDbHelper.GetPMServerInfo(pmsEventLog.PMSGuid);

                StringBuilder sb = new StringBuilder();
                // The prefix is added only when a non-empty name is found; for example, a server
                // named PMS1 puts "PMS1: " before the event text.
                if(pmServerInfo != null && pmServerInfo.PMServerName != null && pmServerInfo.PMServerName != "")
                {
                    sb.Append(pmServerInfo.PMServerName + ": ");
                }
                
                // Codes 2 and 5, the failed-sync events, get category 2, while codes 1, 3 and 4
                // get category 1. Any other code appends no text and leaves CategoryId at its
                // default.
                switch(pmsEventLog.EventCode)
                {
                    case 1:  sb.Append(Common.PatchSyncCompleted);
                             eventLog.CategoryId = 1;
                             break;

                    case 2:  sb.Append(Common.PatchSyncFailed);
                             eventLog.CategoryId = 2;
                             break;

                    case 3:  sb.Append(Common.ScheduledPatchSyncStart);
                             eventLog.CategoryId = 1;
                             break;

                    case 4:  sb.Append(Common.ScheduledPatchSyncCompleted);
                             eventLog.CategoryId = 1;
                             break;

                    case 5:  sb.Append(Common.ScheduledPatchSyncFailed);
                             eventLog.CategoryId = 2;
                             break;
                }

                // A non-zero error code is appended in parentheses. For example, EventCode 2 with
                // ErrorCode 5 yields the sync-failed text followed by "(", the ErrorCode label,
                // and ": 5)".
                if(pmsEventLog.ErrorCode != 0)
                {
                    sb.Append("(" + Common.ErrorCode + ": " + pmsEventLog.ErrorCode + ")");
                }

                eventLog.Message = sb.ToString();

                ApiDbHelper.AddEventLog(eventLog);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }

            return 0;
        }

        // GET api/<controller>
        public PMSEventLog Get()
        {
            // Returns a sample PMSEventLog with a placeholder GUID, stamped with the current local
            // time in yyyy-MM-dd HH:mm:ss form.
            return new PMSEventLog() { PMSGuid = "default", IncDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), EventCode = 1, ErrorCode = 0 };
        }

    }
}
