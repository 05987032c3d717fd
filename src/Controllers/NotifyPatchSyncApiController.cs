/*
 * Starts a patch synchronization with a PM server on a background thread and tells the caller by
 * integer code whether it started. Post rejects blank or removed servers, then uses a system-wide
 * named event, named by the server id, as a lock: if the event exists a sync is running (8002);
 * otherwise Post creates it, launches FnSynchPatchData and returns 0. The thread syncs filter
 * settings from a stored anchor, then fetches metadata in batches for changed patch ids that are
 * missing locally. It sets the stored status to 1 while running, 2 when done and 0 on failure, and
 * it closes the event on each exit.
 */
using epswebapp.DBHelpers;
using epswebapp.Filters;
using epswebapp.Models;
using epswebapp.Resources;
using epswebapp.Util;
using epswebapp.ViewModels.Api;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Http;

namespace epswebapp.Controllers
{
    [EPSTextLog]
    public class NotifyPatchSyncApiController : ApiController
    {
        /// <summary>
        /// Handle to the named event for the server being synced. Post opens or creates it, and the
        /// thread started by the same request reads this field to close it when the sync ends,
        /// which gives up this request's hold on the name.
        /// </summary>
        EventWaitHandle eventWaitHandle;

        public int Get()
        {
            return 0;
        }

        /// <summary>
        /// Returns 0 when a sync thread has been started, 1 for a blank id, 8001 for a removed
        /// server and 8002 when a sync for that id is already running. An exception while creating
        /// the event or the thread is logged and rethrown.
        /// </summary>
        public int Post([FromBody] string pmServerId)
        {
            Log.Debug("NotifyPatchSyncApi: pmServerId=" + pmServerId);

            if (pmServerId == null || pmServerId == string.Empty)
            {
                Log.Error("NotifyPatchSyncApi: pmServerId is BLANK.");
                return 1;
            }

            if (ApiDbHelper.IsPMServerRemoved(pmServerId))
            {
                Log.Error("NotifyPatchSyncApi: This PMS is REMOVED.");
                return 8001;
            }

            // Set only when opening fails with the expected exception; any other exception from
            // OpenExisting propagates out of Post.
            bool namedEventMissing = false;
            try
            {
                Log.Info("NotifyPatchSyncApi: Check Named-Event exists with name: " + pmServerId);

                //Check Named-Event exists with name 'pmServerId', if YES then return error as 'Previous Sync is in progress'
                eventWaitHandle = EventWaitHandle.OpenExisting(pmServerId);
                // Only the running sync keeps the event open, so that it ends with that sync.
                eventWaitHandle.Close();

                Log.Info("NotifyPatchSyncApi: Check Named-Event exists, returning with Error 'Previous Sync is in progress'.");
                return 8002;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // 'WaitHandleCannotBeOpenedException' exception is expected if the event is not created
                namedEventMissing = true;
            }

            if (namedEventMissing)
            {
                try
                {
                    Log.Info("NotifyPatchSyncApi: Could not open Named-Event, creating it.");

                    //If the Named-Event does not exist, then set state as signal and allowManualReset as true;
                    //if another request created it in the meantime, its sync is in progress
                    eventWaitHandle = new EventWaitHandle(true, EventResetMode.ManualReset, pmServerId, out bool createdNew);
                    if (!createdNew)
                    {
                        eventWaitHandle.Close();
                        return 8002;
                    }

                    Log.Info("NotifyPatchSyncApi: Calling FnSynchPatchData in separate thread");

                    // The thread is started and not joined, so Post returns 0 while the sync is
                    // still running; the created handle stays open in the field until
                    // FnSynchPatchData closes it.
                    Thread thread = new Thread(() => FnSynchPatchData(pmServerId));
                    thread.Start();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // Closes the new event if starting the thread failed, so the name is not left
                    // held with no sync to release it.
                    eventWaitHandle?.Close();
                    throw;
                }
            }
            Log.Info("NotifyPatchSyncApi: Synchronization thread started successfully.");
            return 0;
        }

        /// <summary>
        /// Runs on the thread started by Post and depends on the handle that Post stored in the
        /// field. Each return path and the catch close that handle, so a later Post can create the
        /// event again.
        /// </summary>
        public void FnSynchPatchData(string pmServerId)
        {
            try
            {
                Log.Info("NotifyPatchSyncApi: Start - Inside FnSynchPatchData");

                //Update the ClientInstallation->PatchSynchStatus = 1 (in progress)
                ApiDbHelper.SetPatchSynchStatus(pmServerId, 1);

                string responseFromServer = "";
                #region Syncronizing Pattch Filters

                string patchFiltersSyncAnchor = ApiDbHelper.GetPatchFiltersSyncAnchor(pmServerId);
                // An empty stored anchor is sent as "0", so the request ends in ?anchor=0 instead
                // of an empty value.
                patchFiltersSyncAnchor = patchFiltersSyncAnchor == "" ? "0" : patchFiltersSyncAnchor;

                responseFromServer = MyFormat.GetJsonStrFromPmsWebService(pmServerId, "pmsvc/PMInterface.svc/GetPatchSyncSettings?anchor=" + patchFiltersSyncAnchor);

                // An empty response ends the sync: status goes back to 0 and the event is closed,
                // leaving both anchors unchanged so the next sync asks again from the same point.
                if (responseFromServer == "")
                {
                    Log.Error("NotifyPatchSyncApi -> (API: GetPatchSyncSettings): responseFromServer is blank");
                    //The sync is no longer in progress
                    ApiDbHelper.SetPatchSynchStatus(pmServerId, 0);
                    eventWaitHandle.Close();
                    return;
                }

                // Malformed JSON makes DeserializeObject throw, which lands in the catch at the
                // end and is handled like any other failure.
                PatchFilters patchFilters = JsonConvert.DeserializeObject<PatchFilters>(responseFromServer);

                if (patchFilters == null)
                {
                    Log.Error("NotifyPatchSyncApi -> (API: GetPatchSyncSettings): responseFromServer is null");
                    ApiDbHelper.SetPatchSynchStatus(pmServerId, 0);
                    eventWaitHandle.Close();
                    return;
                }
                else
                {
                    if (patchFilters.Categories == null)
                    {
                        Log.Info("NotifyPatchSyncApi -> (API: GetPatchSyncSettings): Categories list is null");
                    }

                    if (patchFilters.Products == null)
                    {
                        Log.Info("NotifyPatchSyncApi -> (API: GetPatchSyncSettings): Products list is null");
                    }

                    if (patchFilters.Languages == null)
                    {
                        Log.Info("NotifyPatchSyncApi -> (API: GetPatchSyncSettings): Languages list is null");
                    }

                    if (patchFilters.Anchor == null || patchFilters.Anchor == "")
                    {
                        Log.Info("NotifyPatchSyncApi -> (API: GetPatchSyncSettings): patchFilters.Anchor is null/empty.");
                    }

                    // Each list is written only when it has entries; a null list was just logged
                    // above, and an empty one changes nothing. Languages are synced without the
                    // server id.
                    if (patchFilters.Categories != null && patchFilters.Categories.Count > 0)
                    {
                        ApiDbHelper.SyncPatchCategoryFilters(patchFilters.Categories, pmServerId);

                        Log.Info("NotifyPatchSyncApi -> (API: GetPatchSyncSettings): Categories sync sucess.");
                    }

                    if (patchFilters.Products != null && patchFilters.Products.Count > 0)
                    {
                        ApiDbHelper.SyncPatchProductFilters(patchFilters.Products, pmServerId);

                        Log.Info("NotifyPatchSyncApi -> (API: GetPatchSyncSettings): Products sync sucess.");
                    }

                    if (patchFilters.Languages != null && patchFilters.Languages.Count > 0)
                    {
                        ApiDbHelper.SyncPatchLanguageFilters(patchFilters.Languages);

                        Log.Info("NotifyPatchSyncApi -> (API: GetPatchSyncSettings): Languages sync sucess.");
                    }

                    // The filter anchor is stored after the lists, so if one of the list syncs
                    // throws, the old anchor is kept and the same changes are requested next time.
                    if (patchFilters.Anchor != null && patchFilters.Anchor != "")
                    {
                        ApiDbHelper.UpdatePatchFiltersSyncAnchor(pmServerId, patchFilters.Anchor);

                        Log.Info("NotifyPatchSyncApi -> (API: GetPatchSyncSettings): patchFilters.Anchor update sucess.");
                    }

                    Log.Info("NotifyPatchSyncApi -> Patch Filters Sync Success!!!");
                }

                #endregion

                #region Syncronizing Pattches Metadata

                // Patch metadata keeps its own anchor, separate from the filter anchor read above.
                string metadataSyncAnchor = ApiDbHelper.GetPatchMetatdataSyncAnchor(pmServerId);

                // Serializing the anchor as a JSON string quotes and escapes it, so an anchor abc
                // gives {"Anchor":"abc"} and a null anchor gives {"Anchor":null}.
                string requestJson = JsonConvert.SerializeObject(metadataSyncAnchor);
                requestJson = "{\"Anchor\":" + requestJson + "}";

                responseFromServer = MyFormat.PostJsonToPmsWebService(pmServerId, "pmsvc/PMInterface.svc/GetPatchIdList", requestJson);

                if (responseFromServer == "")
                {
                    Log.Error("NotifyPatchSyncApi -> (API: GetPatchIdList): 'responseFromServer' is blank");
                    ApiDbHelper.SetPatchSynchStatus(pmServerId, 0);
                    eventWaitHandle.Close();
                    return;
                }

                UpdatedPatchInfo updatedPatchInfo = JsonConvert.DeserializeObject<UpdatedPatchInfo>(responseFromServer);

                // A missing id list is only logged; the code then falls through to the end, where
                // status 2 is set and the event is closed.
                if (updatedPatchInfo == null || updatedPatchInfo.UpdateIds == null)
                {
                    Log.Info("NotifyPatchSyncApi -> (API: GetPatchIdList): responseFromServer is null");
                }
                else if (updatedPatchInfo.UpdateIds.Count == 0)
                {
                    //Update the ClientInstallation->PatchSynchStatus = 2
                    ApiDbHelper.SetPatchSynchStatus(pmServerId, 2);
                    Log.Info("NotifyPatchSyncApi -> (API: GetPatchIdList): No new Patches from PMS");
                }
                else
                {
                    Log.Info("NotifyPatchSyncApi -> New Patch Count: " + updatedPatchInfo.UpdateIds.Count);

                    // The new anchor is held back and written below only after every batch has
                    // been merged.
                    string newAnchor = updatedPatchInfo.NewAnchor;
                    List<UpdateId> metadataMissingUpdateIDs = new List<UpdateId>();

                    // One database check per id, and only ids with no stored metadata are
                    // requested. If all are already present, the batch block is skipped and
                    // neither the metadata anchor nor the event log entry is written.
                    foreach (UpdateId updateId in updatedPatchInfo.UpdateIds)
                    {
                        // Check the patch-id does not exist in the database
                        if (!ApiDbHelper.IsPatchMetadataExists(updateId))
                        {
                            metadataMissingUpdateIDs.Add(updateId);
                        }
                    }

                    Log.Info("NotifyPatchSyncApi -> metadataMissingUpdateIDs = " + metadataMissingUpdateIDs.Count);

                    if (metadataMissingUpdateIDs.Count > 0)
                    {
                        #region Requesting PMS in batches given MaxUpdatesPerRequest

                        Log.Info("NotifyPatchSyncApi -> metadataMissingUpdateIDs Count: " + metadataMissingUpdateIDs.Count);

                        List<UpdateId> updateIdBatch = new List<UpdateId>();
                        // i is the index of the first id in the current batch; end is recomputed
                        // at the start of each pass.
                        int i = 0, end = 0;

                        // A server that sets no batch size gets every id in one batch
                        if (updatedPatchInfo.MaxUpdatesPerRequest <= 0)
                        {
                            updatedPatchInfo.MaxUpdatesPerRequest = metadataMissingUpdateIDs.Count;
                        }

                        if (updatedPatchInfo.MaxUpdatesPerRequest >= metadataMissingUpdateIDs.Count)
                        {
                            end = metadataMissingUpdateIDs.Count;
                        }
                        else
                        {
                            end = updatedPatchInfo.MaxUpdatesPerRequest;
                        }

                        int batchNumber = 1;
                        // For example, 7 missing ids with MaxUpdatesPerRequest 3 give batches of
                        // indexes 0-2, 3-5 and 6, which makes three requests. With a batch size of
                        // 0 it becomes 7, and one request covers all of them.
                        while (i < metadataMissingUpdateIDs.Count)
                        {
                            Log.Info("NotifyPatchSyncApi -> Calling Metadata Batch No: " + batchNumber);

                            // Set the 'end' index for this batch
                            end = i + updatedPatchInfo.MaxUpdatesPerRequest;

                            // Set 'end' to last item, if 'end' is greater than the list count
                            end = end > metadataMissingUpdateIDs.Count ? metadataMissingUpdateIDs.Count : end;

                            // The list is reused across passes; it is serialized before the next
                            // pass clears it, so each request carries only its own batch.
                            updateIdBatch.Clear();

                            // Add items into separate batches, each batch containing number of items
                            // specified by updatedPatchInfo.MaxUpdatesPerRequest
                            for (int j = i; j < end; j++)
                            {
                                updateIdBatch.Add(metadataMissingUpdateIDs[j]);
                            }

                            requestJson = JsonConvert.SerializeObject(updateIdBatch);
                            requestJson = "{\"UpdateIDs\":" + requestJson + "}";

                            // Requesting PMS and parsing response
                            responseFromServer = MyFormat.PostJsonToPmsWebService(pmServerId, "pmsvc/PMInterface.svc/GetPatchMetadata", requestJson);

                            // A batch the server does not answer ends the sync; the anchor is kept, so the next sync asks again
                            if (responseFromServer == "")
                            {
                                Log.Error("NotifyPatchSyncApi -> (API: GetPatchMetadata): responseFromServer is blank");
                                ApiDbHelper.SetPatchSynchStatus(pmServerId, 0);
                                eventWaitHandle.Close();
                                return;
                            }

                            Log.Info("NotifyPatchSyncApi -> (API: GetPatchMetadata): responseFromServer=" + responseFromServer);

                            // The response is expected to be a JSON array of metadata objects;
                            // malformed JSON throws into the catch.
                            List<PatchMetadata> lstPatchMetadata = JsonConvert.DeserializeObject<List<PatchMetadata>>(responseFromServer);
                            // A null or empty list ends the sync the same way a blank response
                            // does; batches merged before it stay merged, while the anchor is left
                            // unchanged.
                            if (lstPatchMetadata == null || lstPatchMetadata.Count == 0)
                            {
                                Log.Error("NotifyPatchSyncApi -> (API: GetPatchMetadata): no metadata in responseFromServer");
                                ApiDbHelper.SetPatchSynchStatus(pmServerId, 0);
                                eventWaitHandle.Close();
                                return;
                            }

                            // Iterate through PMS response json and merge in database for each batch
                            foreach (PatchMetadata metadata in lstPatchMetadata)
                            {
                                // Records are merged one call at a time, so an exception part way
                                // through stops the loop and goes to the catch after the earlier
                                // calls have already run.
                                ApiDbHelper.SyncPatchMetadata(metadata);
                            }

                            Log.Info("NotifyPatchSyncApi -> Metadata Batch No: " + batchNumber + ", merging successful.");

                            // Advancing by the batch size can pass Count on the last batch, e.g. i
                            // goes from 6 to 9 for 7 ids, which ends the loop.
                            i = i + updatedPatchInfo.MaxUpdatesPerRequest;
                            batchNumber++;
                        }

                        #endregion

                        // Reached only when every batch returned metadata, so the next sync starts
                        // after these ids.
                        ApiDbHelper.UpdatePatchSyncAnchor(pmServerId, newAnchor);

                        ApiDbHelper.AddToEventLog(new EventLog() { IncDateTime = DateTime.Now, CategoryId = 1, Message = Common.EPSPatchSyncCompleted });

                        Log.Info("NotifyPatchSyncApi -> Patch Metadata Sync Success!!!");
                    }
                }
                #endregion

                Log.Info("NotifyPatchSyncApi -> Set Patch Sync Status = 2 (Complete), PMSId: " + pmServerId);

                //Update the ClientInstallation->PatchSynchStatus = 2
                ApiDbHelper.SetPatchSynchStatus(pmServerId, 2);

                // Closing here gives up this request's hold on the named event, so a later Post
                // for this server can create it and start a new sync.
                eventWaitHandle.Close();
            }
            catch (Exception ex)
            {
                // Resetting the status has its own try, so a database failure here still lets the
                // handle below be closed.
                try
                {
                    ApiDbHelper.SetPatchSynchStatus(pmServerId, 0);
                }
                catch (Exception exception)
                {
                    Log.Error(exception);
                }
                eventWaitHandle.Close();
                // The exception is logged, not rethrown, because an unhandled exception on a
                // thread of its own would end the process.
                Log.Error(ex);
            }
        }
    }
}
