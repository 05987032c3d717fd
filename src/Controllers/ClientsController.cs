/*
 * Serves the patch-management pages: filtered patch lists, the endpoints a patch affects, EULA
 * handling, restart and exclusion settings, and the start of patch download and install jobs. Most
 * actions pass request values to ClientsDbHelper and return a view, JSON or an int. On exception
 * they log the error and hand it to MyFormat's error-status helpers. The two CSV exports write a
 * header block, then stream rows fetched in batches of CSVRecordsPerBatch. StartDownload groups
 * not-downloaded patches by server through GetNotDownloadedPatchDic and posts one JSON request per
 * server, while StartInstall posts an XML list of client GUIDs to a CGI endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Text;
using System.Web;
using System.Web.Mvc;
using epswebapp.DBHelpers;
using epswebapp.Filters;
using epswebapp.Models;
using epswebapp.Util;
using epswebapp.ViewModels.Api;
using epswebapp.ViewModels.Clients;
using Newtonsoft.Json;

namespace epswebapp.Controllers {
    /// <summary>
    /// Actions that return int use 0 as their failure value. View and JSON actions instead return
    /// the error response built by MyFormat, so the client can tell failure by HTTP status.
    /// </summary>
    [EPSTextLog]
    public class ClientsController:Controller {
        /// <summary>
        /// Page size of the paged patch table, which also forces MaxRecords to this value.
        /// FindAffectedClients passes it as its record limit.
        /// </summary>
        private const int RecordsPerPage = 300;
        /// <summary>
        /// Rows fetched per database call during CSV export. The number of calls is the record
        /// total divided by this and rounded up.
        /// </summary>
        private const int CSVRecordsPerBatch = 100000;
        public ActionResult Patch() {
            return View();
        }
        public ActionResult PatchInstall() {
            try {
                // Builds the filter drop-down choices; each pair couples a localized label with
                // the integer the filter uses for that choice.
                PatchFilter patchFilter = new PatchFilter();
                //Severity
                List<KeyValuePair<string,int>> SeverityList = new List<KeyValuePair<string,int>>();
                SeverityList.Add(new KeyValuePair<string,int>(Resources.Common.Critical,(int)Constants.SEVERITY.CRITICAL));
                SeverityList.Add(new KeyValuePair<string,int>(Resources.Common.Important,(int)Constants.SEVERITY.IMPORTANT));
                SeverityList.Add(new KeyValuePair<string,int>(Resources.Common.Moderate,(int)Constants.SEVERITY.MODERATE));
                SeverityList.Add(new KeyValuePair<string,int>(Resources.Common.Low,(int)Constants.SEVERITY.LOW));
                // Unspecified is given the literal value 4 rather than a SEVERITY member, and it
                // comes last in the list.
                SeverityList.Add(new KeyValuePair<string,int>(Resources.Common.Unspecified,4));
                patchFilter.SeverityList = SeverityList;
                //RestartRequired
                List<KeyValuePair<string,int>> RestartRequiredList = new List<KeyValuePair<string,int>>();
                // Restart codes run 0 to 2 in list order; the EULA list below uses 0 and 1 the
                // same way.
                RestartRequiredList.Add(new KeyValuePair<string,int>(Resources.Common.NotRequired,0));
                RestartRequiredList.Add(new KeyValuePair<string,int>(Resources.Common.Required,1));
                RestartRequiredList.Add(new KeyValuePair<string,int>(Resources.Common.MayRequire,2));
                patchFilter.RestartRequiredList = RestartRequiredList;
                //Eula
                List<KeyValuePair<string,int>> EulaList = new List<KeyValuePair<string,int>>();
                EulaList.Add(new KeyValuePair<string,int>(Resources.Common.NotAccepted,0));
                EulaList.Add(new KeyValuePair<string,int>(Resources.Common.Accepted,1));
                patchFilter.EulaList = EulaList;
                // Patch categories are the only choices loaded from the database, and they are
                // read again on every page load.
                patchFilter.PatchCategoryList = ClientsDbHelper.GetCategoryList();
                ViewBag.TimeOutUrl = TimeOutUrl;
                return View(patchFilter);
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        //Group Info - Auto Confirm On Installation and Restart Timeout
        public JsonResult PatchInstallGroupInfo(int GroupId) {
            try {
                // Json without a JsonRequestBehavior argument uses DenyGet, so ASP.NET MVC rejects
                // this success result on a GET request. Only the error branch below allows GET.
                return Json(ClientsDbHelper.GetGroupInfo(GroupId));
            } catch(Exception ex) {
                Log.Error(ex);
                // The helper sets the failure status on Response, and the body is then just the
                // number 500 as JSON.
                MyFormat.SetErrorResponseStatus(ex,Response);
                return Json((int)HttpStatusCode.InternalServerError,JsonRequestBehavior.AllowGet);
            }
        }
        [HttpPost]
        public ActionResult PatchInstallTable(PatchFilter patchFilter) {
            try {
                int totalCount = 0;
                // The count query runs only when GetCount is true; otherwise the view receives 0
                // as TotalRecordCount.
                if(patchFilter.GetCount) {
                    totalCount = ClientsDbHelper.GetPatchInstallCount(patchFilter);
                }
                ViewBag.GroupId = patchFilter.GroupId;
                // StartIndex is computed by MyFormat from PageNumber and the 300-row page size.
                // MaxRecords is then fixed to 300, replacing any value sent by the client.
                patchFilter.StartIndex = MyFormat.GetStartIndex(patchFilter.PageNumber,RecordsPerPage);
                patchFilter.MaxRecords = RecordsPerPage;
                ViewBag.TotalRecordCount = totalCount;
                ViewBag.RestartRequired = patchFilter.RestartRequiredId;
                ViewBag.ComputerName = patchFilter.ComputerName;
                return View(ClientsDbHelper.GetPatchInstallTable(patchFilter));
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }

        /// <summary>
        /// Writes the patch list as a tab-separated, quoted text file straight into Response
        /// instead of returning a view. It has no try/catch, so database or null errors propagate
        /// out of the action. The row count comes from patchFilter.TotalCount as sent by the caller
        /// and is not recounted. That value alone decides how many batches are fetched.
        /// </summary>
        public void PatchInstallTableExportCSV(PatchFilter patchFilter) {
            int totalCount = 0;
            string groupName = "";
            string computerName = "";
            string productName = "";
            totalCount = patchFilter.TotalCount;
            // One StringWriter serves both the header block and every data row; its buffer is
            // emptied before each row.
            StringWriter sw = new StringWriter();
            string filename = "attachment; filename=patchinstall.csv";
            // Clearing buffered output, headers and content first leaves the file text as the only
            // body.
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition",filename);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma","public");

            //Write BOM to csv file before writing text data in it
            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"",Resources.Common.PatchInstall));
            productName = Resources.Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(patchFilter.ProductType);
            // Each metadata line is a label and a value, each in double quotes, separated by a
            // tab.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.ProductName,productName));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Generatedon,MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now,false)));
            // LoggedInUser must not be null, since Replace is called on it; embedded quotes are
            // doubled so they do not close the field early.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Generatedby,patchFilter.LoggedInUser.Replace("\"","\"\"")));
            // GroupId 0 is shown as the localized All label, and so is an empty or null
            // ComputerName.
            if(patchFilter.GroupId == 0) {
                groupName = Resources.Common.All;
            } else {
                groupName = patchFilter.GroupName;
            }
            if(patchFilter.ComputerName == "" || patchFilter.ComputerName == null) {
                computerName = Resources.Common.All;
            } else {
                computerName = patchFilter.ComputerName;
            }
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Severity,patchFilter.Severity));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Category,patchFilter.Category));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.RestartRequired,patchFilter.RestartRequired));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.EulaStatus,patchFilter.EulaStatus));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.EndpointName,computerName.Replace("\"","\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Application,patchFilter.Application));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.SearchPatch,patchFilter.SearchPatchByKbIdBulletinId));
            // The ?? "" keeps a null GroupName with a non-zero GroupId from throwing at Replace.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Group,(groupName ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.RecordsFound,totalCount));
            // A line of two empty quoted fields separates the filter block from the table.
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"","",""));
            sw.WriteLine("\""
                         + Resources.Common.PatchTitle + "\"\t\""
                         + Resources.Common.Application + "\"\t\""
                         + Resources.Common.Category + "\"\t\""
                         + Resources.Common.Severity + "\"\t\""
                         + Resources.Common.MaxDownloadSize + "\"\t\""
                         + Resources.Common.EulaStatus + "\"\t\""
                         + Resources.Common.NoOfEndpointsAffected + "\"");
            // The header is sent and flushed before any row query runs, so the download starts
            // even when the queries are slow.
            Response.Write(sw.ToString());
            Response.Flush();
            patchFilter.StartIndex = 0;
            // The batch count is the ceiling of total / 100000. For example, 250000 records give
            // 2.5, rounded up to 3 calls at StartIndex 0, 100000 and 200000. A total of 0 skips
            // the loop, leaving a file with only the header.
            for(var i = 0; i < Math.Ceiling(Convert.ToDouble(totalCount) / CSVRecordsPerBatch); i++) {
                patchFilter.MaxRecords = CSVRecordsPerBatch;
                List<Patch> patchInstallTable = ClientsDbHelper.GetPatchInstallTable(patchFilter);
                foreach(Patch item in patchInstallTable) {
                    string eulaRequiredText = "";
                    // The EULA column is filled only for patches that require acceptance; other
                    // rows leave it empty.
                    if(item.EulaAcceptRequired) {
                        eulaRequiredText = item.EulaStatus;
                    }
                    // Emptying the writer's StringBuilder makes ToString return just this row;
                    // without it each Write would resend every earlier row.
                    StringBuilder sb = sw.GetStringBuilder();
                    sb.Remove(0,sb.Length);
                    // There are seven fields in the header's column order. PatchTitle, Application
                    // and PatchCategory must be non-null because Replace is called on them.
                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\""
                                               ,item.PatchTitle.Replace("\"","\"\"")
                                               ,item.Application.Replace("\"","\"\"")
                                               ,item.PatchCategory.Replace("\"","\"\"")
                                               ,item.Severity
                                               ,MyFormat.FormatBytes(item.MaxDownloadSize)
                                               ,eulaRequiredText
                                               ,item.NoOfEndpointsAffected));
                    // Flushing after each row streams the file to the client instead of holding
                    // all batches in memory.
                    Response.Write(sw.ToString());
                    Response.Flush();
                }
                // Advances by the batch size so the next call continues where this batch ended.
                patchFilter.StartIndex = patchFilter.StartIndex + patchFilter.MaxRecords;
            }
            // Ends the response so nothing more is appended after the last row. In ASP.NET,
            // Response.End does this by raising ThreadAbortException.
            Response.End();
        }

        [HttpPost]
        public ActionResult FindPatchApplications(string applicationName) {
            try {
                // The search text goes through MyFormat's MySQL character replacement before it
                // reaches the query.
                return View(ClientsDbHelper.GetPatchApplications(MyFormat.replaceSpecialCharactorsForMySql(applicationName)));
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        //Find Patch Bulletin & Kb Ids
        [HttpPost]
        public ActionResult FindKbIdBulletinId(string strSearch) {
            try {
                // Matches KB and bulletin ids with the same MySQL character replacement applied to
                // the search text.
                return View(ClientsDbHelper.GetKbIdBulletinIds(MyFormat.replaceSpecialCharactorsForMySql(strSearch)));
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        public ActionResult SystemRestartSetting() {
            try {
                // The current auto-restart setting is read from the database and passed to the
                // view.
                ViewBag.AutoRestart = ClientsDbHelper.GetSystemRestartSettings();
                ViewBag.TimeOutUrl = TimeOutUrl;
                return View();
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        [HttpPost]
        public int PatchAutoRestartSystem(int autoRestartSystem) {
            try {
                return ClientsDbHelper.SetAutoRestartSystem(autoRestartSystem);
            } catch(Exception ex) {
                Log.Error(ex);
              // The helper's return value is not used here; the action returns 0, which cannot be
              // told apart from a 0 returned by the database helper.
              MyFormat.SetAndReturnErrorResponseStatus(ex);
                return 0;
            }
        }
        /* PatchInstallDetails */
        public ActionResult PatchDetails(int patchId) {
            try {
                ViewBag.patchId = patchId;
                ViewBag.TimeOutUrl = TimeOutUrl;
                return View(ClientsDbHelper.GetPatchDetails(patchId));
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        /* PatchInstall */
        public void StartDownload() {
            try {
                Log.Info("Clients -> StartDownload: START");
                // Gets one entry per patch server, each holding the update identities still to
                // download; servers in status 3 or 4 are left out.
                Dictionary<string,NotDownloadedPatchInfo> notDownloadedPatchDic = GetNotDownloadedPatchDic();
                Log.Debug("Clients -> StartDownload: notDownloadedPatchDic.Count="+notDownloadedPatchDic.Count);
                foreach(KeyValuePair<string,NotDownloadedPatchInfo> item in notDownloadedPatchDic) {
                    DownloadUpdateInfo pmDownloadPatchInfo = new DownloadUpdateInfo();
                    // The array is sized to the server's identity count, and each identity is
                    // copied into a new UpdateIdentity below.
                    pmDownloadPatchInfo.UpdateIdsToDownload = new UpdateIdentity[item.Value.UpdateIdentityList.Count];
                    pmDownloadPatchInfo.DownloadType = DownloadUpdateType.ON_DEMAND;
                    for(int i = 0; i < item.Value.UpdateIdentityList.Count; i++) {
                        pmDownloadPatchInfo.UpdateIdsToDownload[i] = new UpdateIdentity();
                        pmDownloadPatchInfo.UpdateIdsToDownload[i].revisionNumber = item.Value.UpdateIdentityList[i].revisionNumber;
                        pmDownloadPatchInfo.UpdateIdsToDownload[i].updateID = item.Value.UpdateIdentityList[i].updateID;
                    }
                    var pmJsonDownloadPatchInfo = JsonConvert.SerializeObject(pmDownloadPatchInfo);
                    // The JSON is posted to the patch server named by PMSeverId, and the answer is
                    // parsed as a WebApiResult.
                    var pmResultjson = MyFormat.PostJsonToPmsWebService(item.Value.PMSeverId,"/pmsvc/PMInterface.svc/DownloadPatches",pmJsonDownloadPatchInfo);
                    var pmWebApiResult = JsonConvert.DeserializeObject<WebApiResult>(pmResultjson);
                    // The status stays 0 for any non-zero result, so only a successful call
                    // records the started value.
                    int pmDownloadStatus = 0;
                    if(pmWebApiResult.Status == 0) {//ERROR_SUCCESS = 0
                        pmDownloadStatus = 2;//DOWNLOAD_STARTED = 2
                    }
                    // The status is written once for all update identities of this server. An
                    // exception on any server ends the loop, so later servers get no request.
                    ApiDbHelper.SetPatchDownloadStatus(item.Value.PMSeverId,pmDownloadStatus,item.Value.UpdateIdentityList);
                    Log.Info("Clients -> StartDownload: END");
                }
            } catch(Exception ex) {
                Log.Error(ex);
                MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        public void PreInstall(List<int> allSelectedPatchIds) {
            try {
                Log.Info("Clients -> PreInstall: START");
                // Stores the selected patch ids. Nothing is returned to the caller, and a failure
                // is only logged and reported through the status helper.
                ClientsDbHelper.SetInstallPatchIds(allSelectedPatchIds);
                Log.Info("Clients -> PreInstall: END");
            } catch(Exception ex) {
                Log.Error(ex);
                MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        public void StartInstall(List<int> allSelectedPatchIds) {
            try {
                Log.Info("Clients -> StartInstall: START");
                // A null list throws here and is caught below, like any other failure in this
                // action.
                if(allSelectedPatchIds.Count > 0) {
                    List<KeyValuePair<string,int>> clients = new List<KeyValuePair<string,int>>();
                    // The current local time formatted as yyyyMMddHHmmss is parsed into a 14-digit
                    // number. It goes into the URL as the random value, so URLs differ from one
                    // second to the next.
                    var random = Int64.Parse(DateTime.Now.ToString("yyyyMMddHHmmss"));
                    // Each pair holds a client GUID as Key and its scan type as Value.
                    clients = ClientsDbHelper.GetClientGuidFromPatchIds(allSelectedPatchIds);
                    if(clients.Count > 0) {
                        var cgiUrl = MyFormat.getUrl("cgiurl") + "/cgi/clntmngr.cgi?req=installpatch&random=" + random;
                        Log.Info("Clients -> StartInstall: cgiUrl="+cgiUrl);
                        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(cgiUrl);
                        request.Method = "POST";
                        // The body is one form field holding XML. For a single pair (g, 1) it
                        // reads xml=<patchinstall><GUIDs><ClientGUID scantype
                        // ='1'>g</ClientGUID></GUIDs></patchinstall>.
                        var formData = "xml=<patchinstall><GUIDs>";
                        foreach(var client in clients) {
                            formData += "<ClientGUID scantype ='" + client.Value + "'>" + client.Key + "</ClientGUID>";
                        }
                        formData += "</GUIDs></patchinstall>";
                        var data = System.Text.Encoding.UTF8.GetBytes(formData);
                        request.ContentType = "application/x-www-form-urlencoded";
                        // ContentLength is set from the UTF-8 byte count, which HttpWebRequest
                        // requires to match the bytes written to the request stream.
                        request.ContentLength = data.Length;
                        using(Stream newStream = request.GetRequestStream()) {
                            newStream.Write(data,0,data.Length);
                        }
                        Log.Debug("Clients -> StartInstall: Calling CGI");
                        // The using blocks close the response, its stream and the reader, also when the read fails.
                        using(var response = request.GetResponse())
                        using(var reader = new StreamReader(response.GetResponseStream())) {
                            // The CGI answer is URL-decoded only for the debug log; its content
                            // does not change what the action does.
                            string cgiResponse = HttpUtility.UrlDecode(reader.ReadToEnd());
                            Log.Debug("Clients -> StartInstall: CGI Response="+cgiResponse);
                        }
                        Log.Info("Clients -> StartInstall: END");
                    } else {
                        Log.Info("Clients -> StartInstall: No clients found");
                    }
                } else {
                    Log.Info("Clients -> StartInstall: Blank Patchid list found");
                }
            } catch(Exception ex) {
                Log.Error(ex);
                MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        public ActionResult PatchEULAList(int sendDownloadRequest) {
            try {
                // The view only receives the flag; the EULA table itself is loaded by
                // PatchEULAListTable.
                ViewBag.SendDownloadRequest = sendDownloadRequest;
                ViewBag.TimeOutUrl = TimeOutUrl;
                return View();
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        [HttpPost]
        public ActionResult PatchEULAListTable(string eulaNotAcceptedPatchIds) {
            try {
                // The ids arrive as one $-separated string, and empty pieces are dropped. For
                // example, "12$34$" gives [12, 34]. A non-numeric piece makes int.Parse throw,
                // which leads to the error response.
                int[] patchIds = Array.ConvertAll(eulaNotAcceptedPatchIds.Split(new[] { '$' },StringSplitOptions.RemoveEmptyEntries),int.Parse);
                return View(ClientsDbHelper.GetPatchEULAListTable(patchIds));
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        /* PatchInstallEULA */
        [HttpGet]
        public ActionResult PatchEULA(int patchId) {
            try {
                Patch patch = ClientsDbHelper.GetPatchEulaAgreement(patchId);
                // PatchId is set from the request, so the save below and the view both use the
                // requested id.
                patch.PatchId = patchId;
                ViewBag.TimeOutUrl = TimeOutUrl;
                // When the stored EULA has not been downloaded, the text is fetched through
                // MyFormat using the patch's EulaUrl and its patch server info.
                if(!patch.EulaDownloaded) {
                    //Get EULA Agreement from the patch server if the EULA agreement is not existing in the database
                    PMServerInfo pmServerInfo = ClientsDbHelper.GetPMServerInfo(patchId);
                    // An empty PMServer means no server to ask, so the agreement text stays empty.
                    if(pmServerInfo.PMServer != "") {
                        patch.EulaAgreement = MyFormat.GetEulaAgreement(patch.EulaUrl,pmServerInfo);
                    } else {
                        patch.EulaAgreement = "";
                    }
                    // Only non-empty text is saved, so a failed or empty fetch leaves the database
                    // unchanged.
                    if(patch.EulaAgreement != "") {
                        ClientsDbHelper.SetPatchEulaAgreement(patch.PatchId,patch.EulaAgreement);
                    }
                }
                return View(patch);
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        /* Accept Deny EULA */
        [HttpPost]
        public int AcceptDenyEula(int patchId,int eulaStatus) {
            try {
                // This overload takes the accept or deny status as an int, unlike the text
                // overload used in PatchEULA.
                return ClientsDbHelper.SetPatchEulaAgreement(patchId,eulaStatus);
            } catch(Exception ex) {
                Log.Error(ex);
               MyFormat.SetAndReturnErrorResponseStatus(ex);
                return 0;
            }
        }
        /* PatchInstall - Affected Endpoints */
        public ActionResult PatchInstallAffectedEndpoints(int patchId,int groupId,int recordCount,
                                                          string patchTitle,int restartRequired,bool showSubGroupPatches,string computerName) {
            // The parameters are only copied into ViewBag for the view, with no database access;
            // the table rows come from PatchInstallAffectedEndpointsTable.
            ViewBag.PatchId = patchId;
            ViewBag.GroupId = groupId;
            ViewBag.RecordCount = recordCount;
            ViewBag.PatchTitle = patchTitle;
            ViewBag.RestartRequired = restartRequired;
            ViewBag.ShowSubGroupPatches = showSubGroupPatches;
            ViewBag.ComputerName = computerName;
            ViewBag.TimeOutUrl = TimeOutUrl;
            return View();
        }
        [HttpPost]
        public ActionResult PatchInstallAffectedEndpointsTable(PatchFilter patchFilter) {
            try {
                // The whole PatchFilter is passed to the helper; paging values are not set here,
                // unlike PatchInstallTable.
                return View(ClientsDbHelper.GetPatchInstallAffectedEndpointsTable(patchFilter));
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        /// <summary>
        /// Follows the same streaming steps as PatchInstallTableExportCSV. It differs in the file
        /// name, an added PatchTitle metadata line, and eight columns per endpoint. It also relies
        /// on the caller's TotalCount and has no try/catch.
        /// </summary>
        public void PatchInstallAffectedEndpointsTableExportCSV(PatchFilter patchFilter) {
            int totalCount = 0;
            string groupName = "";
            string computerName = "";
            string productName = "";
            totalCount = patchFilter.TotalCount;
            StringWriter sw = new StringWriter();
            string filename = "attachment; filename=AffectedEndpoints.csv";
            Response.Clear();
            Response.ClearHeaders();
            Response.ClearContent();
            Response.AddHeader("content-disposition",filename);
            Response.ContentType = "text/csv";
            Response.ContentEncoding = System.Text.Encoding.Unicode;
            Response.AddHeader("Pragma","public");

            //Write BOM to csv file before writing text data in it
            sw.WriteLine("\uFEFF" + string.Format("\"{0}\"",Resources.Common.AffectedEndpoints));
            productName = Resources.Common.EndpointSecurity;
            productName += " - " + MyFormat.GetProductType(patchFilter.ProductType);
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.ProductName,productName));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Generatedon,MyFormat.ConvertSystemDateToLocalizedDate(DateTime.Now,false)));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Generatedby,patchFilter.LoggedInUser.Replace("\"","\"\"")));
            if(patchFilter.GroupId == 0) {
                groupName = Resources.Common.All;
            } else {
                groupName = patchFilter.GroupName;
            }
            if(patchFilter.ComputerName == "" || patchFilter.ComputerName == null) {
                computerName = Resources.Common.All;
            } else {
                computerName = patchFilter.ComputerName;
            }
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.PatchTitle,patchFilter.PatchTitle));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Severity,patchFilter.Severity));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Category,patchFilter.Category));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.RestartRequired,patchFilter.RestartRequired));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.EulaStatus,patchFilter.EulaStatus));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.EndpointName,computerName.Replace("\"","\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Application,patchFilter.Application));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.SearchPatch,patchFilter.SearchPatchByKbIdBulletinId));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.Group,(groupName ?? "").Replace("\"", "\"\"")));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"",Resources.Common.RecordsFound,totalCount));
            sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"","",""));
            sw.WriteLine("\""
                         + Resources.Common.EndpointName + "\"\t\""
                         + Resources.Common.Domain + "\"\t\""
                         + Resources.Common.Group + "\"\t\""
                         + Resources.Common.IPAddress + "\"\t\""
                         + Resources.Common.PatchServer + "\"\t\""
                         + Resources.Common.RestartRequired + "\"\t\""
                         + Resources.Common.PatchDownloadedonPatchServer + "\"\t\""
                         + Resources.Common.Status + "\"");
            Response.Write(sw.ToString());
            Response.Flush();
            patchFilter.StartIndex = 0;
            for(var i = 0; i < Math.Ceiling(Convert.ToDouble(totalCount) / CSVRecordsPerBatch); i++) {
                patchFilter.MaxRecords = CSVRecordsPerBatch;
                List<Patch> patchInstallAffectedEndpoints = ClientsDbHelper.GetPatchInstallAffectedEndpointsTable(patchFilter);
                foreach(Patch item in patchInstallAffectedEndpoints) {
                    // A zero error code shows just the install status. Otherwise the description
                    // is appended in parentheses, giving for example Status(Desc).
                    string installStatus = "";
                    if(item.StatusErrorCode == 0) {
                        installStatus = item.InstallStatus;
                    } else {
                        installStatus = item.InstallStatus +"("+item.StatusErrorDesc + ")";
                    }
                    StringBuilder sb = sw.GetStringBuilder();
                    sb.Remove(0,sb.Length);
                    // Client, Client.Group and PMServerInfo must be non-null for each row.
                    // Computer, domain and group names must be non-null too, since Replace is
                    // called on them.
                    sw.WriteLine(string.Format("\"{0}\"\t\"{1}\"\t\"{2}\"\t\"{3}\"\t\"{4}\"\t\"{5}\"\t\"{6}\"\t\"{7}\""
                                               ,item.Client.ComputerName.Replace("\"","\"\"")
                                               ,item.Client.DomainName.Replace("\"","\"\"")
                                               ,item.Client.Group.Name.Replace("\"","\"\"")
                                               ,item.Client.IPAddress
                                               ,item.PMServerInfo.PMServerName
                                               ,item.RestartRequired
                                               ,item.PatchDownloadStatus
                                               ,installStatus));
                    Response.Write(sw.ToString());
                    Response.Flush();
                }
                patchFilter.StartIndex = patchFilter.StartIndex + patchFilter.MaxRecords;
            }
            Response.End();
        }
        /* Install to NEW ClientId - Find Endpoints under group - Poppup window */
        [HttpPost]
        public ActionResult FindAffectedClients(string computerNameIp,int patchId,string computerName) {
            try {
                // Both search strings go through the MySQL character replacement, and
                // RecordsPerPage caps how many clients come back.
                return View(ClientsDbHelper.GetAffectedClients(MyFormat.replaceSpecialCharactorsForMySql(computerNameIp),patchId,RecordsPerPage,MyFormat.replaceSpecialCharactorsForMySql(computerName)));
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        [HttpPost]
        public int PatchInstallAddRemoveAffectedEndpoints(List<int> allUnSelectedClientIds,List<int> allSelectedClientIds,int patchId) {
            try {
                // Endpoints to drop and endpoints to add for the patch go to the helper in one
                // call; 0 means failure, as in the other int actions.
                return ClientsDbHelper.SetRemoveAffectedEndpoints(allUnSelectedClientIds,allSelectedClientIds,patchId);
            } catch(Exception ex) {
                Log.Error(ex);
                MyFormat.SetAndReturnErrorResponseStatus(ex);
                return 0;
            }
        }

        /* PatchInstall - End */
        [HttpPost]
        public ActionResult FindClients(string computerNameIp,bool searchInIp) {
            try {
                // The same searchInIp flag goes to the view and to the query, so results and
                // display stay consistent.
                ViewBag.SearchInIp = searchInIp;
                return View(ClientsDbHelper.GetClients(MyFormat.replaceSpecialCharactorsForMySql(computerNameIp),searchInIp));
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        /* PatchInstallExclusionList */
        public ActionResult PatchInstallExclusionList() {
            try {
                // Key holds the ExcludeBelowEndpoints setting and Value holds the server-OS
                // setting.
                KeyValuePair<bool,bool> exclusionSettings = ClientsDbHelper.GetPatchInstallExclusionSettings();
                // bool.ToString().ToLower() yields the text "true" or "false".
                ViewBag.ExcludeBelowEndpoints = exclusionSettings.Key.ToString().ToLower();
                ViewBag.ExcludeEndpointsServerOs = exclusionSettings.Value.ToString().ToLower();
                ViewBag.TimeOutUrl = TimeOutUrl;
                return View();
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        [HttpPost]
        public ActionResult PatchInstallExclusionListTable() {
            try {
                return View(ClientsDbHelper.GetPatchInstallExclusionListTable());
            } catch(Exception ex) {
                Log.Error(ex);
                return MyFormat.SetAndReturnErrorResponseStatus(ex);
            }
        }
        [HttpPost]
        public int AddEndpointInExclusionList(int ClientId,bool excludeClient) {
            try {
                // Adds or removes one endpoint by ClientId according to excludeClient, returning
                // the helper's int or 0 on failure.
                return ClientsDbHelper.AddEndpointInExclusionList(ClientId,excludeClient);
            } catch(Exception ex) {
                Log.Error(ex);
                MyFormat.SetAndReturnErrorResponseStatus(ex);
                return 0;
            }
        }
        [HttpPost]
        public int RemoveEndpointFromExclusionList(List<int> allSelectedClientIds) {
            try {
                // Takes client ids, while AddMultipleEndpointFromExclusionList below takes client
                // GUIDs.
                return ClientsDbHelper.RemoveEndpointFromExclusionList(allSelectedClientIds);
            } catch(Exception ex) {
                Log.Error(ex);
                MyFormat.SetAndReturnErrorResponseStatus(ex);
                return 0;
            }
        }
        [HttpPost]
        public int AddMultipleEndpointFromExclusionList(List<string> allSelectedclientGuids,bool excludeClient) {
            try {
                return ClientsDbHelper.AddMultipleEndpointFromExclusionList(allSelectedclientGuids,excludeClient);
            } catch(Exception ex) {
                Log.Error(ex);
                MyFormat.SetAndReturnErrorResponseStatus(ex);
                return 0;
            }
        }
        [HttpPost]
        public int ApplyExclusionSettings(bool ExcludeBelowEndpoints,bool ExcludeEndpointsServerOs) {
            try {
                // Saves both exclusion flags in one call; 0 means failure.
                return ClientsDbHelper.ApplyExclusionSettings(ExcludeBelowEndpoints,ExcludeEndpointsServerOs);
            } catch(Exception ex) {
                Log.Error(ex);
                MyFormat.SetAndReturnErrorResponseStatus(ex);
                return 0;
            }
        }
        // Convert result to Dictionary<string, NotDownloadedPatchInfo>. string - patch server, UpdateIdentity - PatchId and PatchRevision
        public Dictionary<string,NotDownloadedPatchInfo> GetNotDownloadedPatchDic() {
            // Each returned row pairs one not-downloaded patch with its patch server and that
            // server's info.
            var patchDetails = ClientsDbHelper.GetNotDownloadedPatches();
            Dictionary<string,NotDownloadedPatchInfo> pms = new Dictionary<string,NotDownloadedPatchInfo>();
            // Holds ids of servers already found in status 3 or 4. Later rows for such a server
            // are skipped, so setDownloadStatus runs only once per server.
            List<string> onErrorPMs = new List<string>();
            foreach(var item in patchDetails) {
                if(!onErrorPMs.Contains(item.PatchServerId)) {
                    // The server's status code is copied as the download status, and none of that
                    // server's patches are added to the result.
                    if(item.PMServerInfo.Status == 3) {
                        ClientsDbHelper.setDownloadStatus(item.PatchServerId,3);
                        onErrorPMs.Add(item.PatchServerId);
                    } else if (item.PMServerInfo.Status == 4) {
                        ClientsDbHelper.setDownloadStatus(item.PatchServerId,4);
                        onErrorPMs.Add(item.PatchServerId);
                    } else {
                        // Entries are keyed by PatchServer, while the info object keeps
                        // PatchServerId. For example, rows (A, p1), (A, p2) and (B, p3) give A
                        // with [p1, p2] and B with [p3].
                        if(!pms.ContainsKey(item.PatchServer)) {
                            var notDownloadedPatchInfo = new NotDownloadedPatchInfo(item.PatchServerId);
                            pms.Add(item.PatchServer,notDownloadedPatchInfo);
                        }
                        // The list is created on first use here, not assumed from the
                        // NotDownloadedPatchInfo constructor.
                        if(pms[item.PatchServer].UpdateIdentityList == null) {
                            pms[item.PatchServer].UpdateIdentityList = new List<UpdateIdentity>();
                        }
                        UpdateIdentity pmUpdateId = new UpdateIdentity();
                        // new Guid(string) throws on a malformed PatchGUId. The exception leaves
                        // this method and is caught in StartDownload before any request is sent.
                        pmUpdateId.updateID = new System.Guid(item.PatchGUId);
                        pmUpdateId.revisionNumber = item.PatchRevision;
                        pms[item.PatchServer].UpdateIdentityList.Add(pmUpdateId);
                    }
                }
            }
            return pms;
        }


        /// <summary>
        /// Set by the field initializer when each controller instance is created, and passed to the
        /// views as ViewBag.TimeOutUrl.
        /// </summary>
        private string TimeOutUrl = MyFormat.getUrl("timeouturl");
    }
}
