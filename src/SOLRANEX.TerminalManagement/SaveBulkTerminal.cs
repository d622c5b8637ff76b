/*
 * Turns the validated rows of a bulk terminal upload into deployed terminals, one deploy call per
 * row, and tracks progress on the master record, the detail rows and the related bulk action.
 * ValidateRequest loads and checks the master and its rows, and Execute relies on what it loaded.
 * Execute marks the master Processing, registers it in the shared cache, queues the validated rows
 * and waits while a background task drains them. For each row, ComposeRequest builds the deploy
 * request and SaveTerminal runs it and records the result. The row that empties the queue writes
 * the final statuses and clears the cache entry.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using Framework.Manager;
using Newtonsoft.Json;
using SOLRANEX.DBHelper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRANEX.TerminalManagement
{
    public class SaveBulkTerminal : SaveBulkTerminal<SaveBulkTerminalReq, SaveBulkTerminalRes>
    {

    }


    /// <summary>
    /// save bulk terminal
    /// </summary>
    /// <typeparam name="T">SaveBulkTerminalReq</typeparam>
    /// <typeparam name="R">SaveBulkTerminalRes</typeparam>
    public class SaveBulkTerminal<T, R> : TransformOperationBase<T, R> where T : SaveBulkTerminalReq, new()
                                                               where R : SaveBulkTerminalRes, new()
    {
        /// <summary>
        /// Static, so one mutex is shared by every instance of the same closed generic type. It
        /// serializes the dequeue step across tasks.
        /// </summary>
        private static Mutex mut = new Mutex();
        private static readonly object objmVisaSave = new object();
        private static object _lock = new object();
        /// <summary>
        /// Incremented in SaveTerminal for each successful deploy. It is compared with the master's
        /// TerminalCount to choose Saved or SavedWithErrors.
        /// </summary>
        private int CountSaved = 0;
        /// <summary>
        /// Collects timestamped trace lines through validation and execution. They are written out
        /// in one LogMessage call at the end of Execute.
        /// </summary>
        StringBuilder serviceLogs = new StringBuilder();

        /// <summary>
        /// Loaded by ValidateRequest and then read and updated by Execute and ComposeRequest, so
        /// validation must have run on the same instance first.
        /// </summary>
        private BulkTerminalMaster BulkTerminalMaster { get; set; }
        /// <summary>
        /// ValidateRequest fills this with every row under the master, and Execute then narrows it
        /// to the validated rows only.
        /// </summary>
        private List<BulkTerminalDetails> BulkTerminalDetailsList { get; set; }

        protected override void ValidateRequest(T requestParameter)
        {

            serviceLogs.AppendLine($"--- Start ValidateRequest BulkTerminalMasterId:{requestParameter.BulkTerminalMasterId} - Date {DateTime.Now}");
            // A zero or negative master id is rejected before any database call.
            if (requestParameter.BulkTerminalMasterId <= 0)
            {
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }

            BulkTerminalMaster = BulkTerminalMasterDBHelper.GetBulkTerminalMaster(requestParameter.BulkTerminalMasterId);
            if (BulkTerminalMaster == null)
            {
                throw new SOLRANEXSystemException("Bulk Terminal Master File not Found");
            }

            // Only masters in InvalidPartialySaved or Valid status may be saved. A master whose
            // Status is null is let through, and any other value throws with the status name in
            // the message.
            if (BulkTerminalMaster != null && BulkTerminalMaster.Status != (int)BulkTerminalMasterStatus.InvalidPartialySaved && BulkTerminalMaster.Status != (int)BulkTerminalMasterStatus.Valid)
            {
                if (BulkTerminalMaster.Status != null)
                {
                    throw new SOLRANEXSystemException("This file is not enabled to save, Current status " + ((BulkTerminalMasterStatus)BulkTerminalMaster.Status));
                }
            }

            if (BulkTerminalMaster != null)
            {
                BulkTerminalDetailsList = BulkTerminalDetailsDBHelper.GetBulkTerminalDetails(0, BulkTerminalMaster.Id);
            }
            // At least one row must be Validated, otherwise there is nothing to deploy and the
            // request fails.
            if (BulkTerminalDetailsList == null || !BulkTerminalDetailsList.Any(x => x.RecordStatus == (int)BulkTerminalDetailsRecordStatus.Validated))
            {
                throw new SOLRANEXSystemException("This file has no validated terminals to save");
            }
            serviceLogs.AppendLine($"--- End ValidateRequest BulkTerminalMasterId:{requestParameter.BulkTerminalMasterId} - Date {DateTime.Now}");
        }

        protected override void Execute(T requestParameter, R responseParameter)
        {
            serviceLogs.AppendLine($"--- Start Execute BulkTerminalMasterId:{requestParameter.BulkTerminalMasterId} - Date {DateTime.Now}");

            var ThreadCount = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.ThreadCountBulkTerminalSave);
            int ThreadCountVal = 0;
            // The configured thread count must parse as an integer of at least 1. A missing or
            // non-numeric value, or 0, throws before anything is changed.
            if (!int.TryParse(ThreadCount, out ThreadCountVal) || ThreadCountVal < 1)
            {
                throw new SOLRANEXBusinessException("ThreadCountBulkTerminalSave configuration is not valid.");
            }

            // The master is persisted as Processing before work starts, and the per-row loop
            // checks for this status in the cache.
            BulkTerminalMaster.Status = (int)BulkTerminalMasterStatus.Processing;
            BulkTerminalMaster.UpdateDate = DateTime.Now;
            BulkTerminalMasterDBHelper.SaveBulkTerminalMaster(BulkTerminalMaster);
            // Success is set before any row is processed, so the response reports success even if
            // individual rows later fail.
            responseParameter.Success = SuccessEnum.Successful;

            // The bulk action record is fetched once here and updated at the end with the overall
            // outcome.
            var bulkActions = BulkActionsDBHelper.GetBulkActions(null, null, requestParameter.BulkTerminalMasterId, null);

            // Puts the current master object into the shared cache, replacing any earlier entry
            // with the same Id so one entry per master remains.
            if (!CacheManager.Instance.BulkTerminalMasterList.Any(x => x.Id == BulkTerminalMaster.Id))
            {
                CacheManager.Instance.BulkTerminalMasterList.Add(BulkTerminalMaster);
            }
            else
            {
                var oldItem = CacheManager.Instance.BulkTerminalMasterList.FirstOrDefault(x => x.Id == BulkTerminalMaster.Id);
                CacheManager.Instance.BulkTerminalMasterList.Remove(oldItem);
                CacheManager.Instance.BulkTerminalMasterList.Add(BulkTerminalMaster);
            }

            serviceLogs.AppendLine($"--- Start Task SaveBulkTerminal BulkTerminalMasterId:{requestParameter.BulkTerminalMasterId} - Date {DateTime.Now}");


            if (BulkTerminalDetailsList != null)
            {
                // Only Validated rows are queued, in the reverse of the order the helper returned
                // them.
                BulkTerminalDetailsList = BulkTerminalDetailsList.Where(x => x.RecordStatus == (int)BulkTerminalDetailsRecordStatus.Validated).Reverse().ToList();
            }


            // Any configured value above 1 is capped to 1, so the loop below starts a single task;
            // a setting of 4 still yields one worker.
            ThreadCountVal = ThreadCountVal > 1 ? 1 : ThreadCountVal;
            ConcurrentQueue<BulkTerminalDetails> q = new ConcurrentQueue<BulkTerminalDetails>(BulkTerminalDetailsList);
            var tlist = new List<Task>();
            for (int t = 0; t < ThreadCountVal; t++)
            {

                // Pauses 10 ms before starting each task.
                Thread.Sleep(10);
                tlist.Add(Task.Run(() =>
                {
                    // Each task takes rows until the queue is empty. A failed dequeue just loops
                    // back to test IsEmpty again.
                    while (!q.IsEmpty)
                    {
                        BulkTerminalDetails item;
                        mut.WaitOne();
                        var success = q.TryDequeue(out item);
                        mut.ReleaseMutex();
                        if (success)
                        {
                            try
                            {
                                var cachedBulkTerminalMaster = CacheManager.Instance.BulkTerminalMasterList.FirstOrDefault(x => x.Id == BulkTerminalMaster.Id);
                                // If the master's cache entry is gone or is no longer Processing,
                                // the task stops taking rows. This lets another caller that
                                // changes or removes that entry halt the run, and rows still
                                // queued are left untouched.
                                if (cachedBulkTerminalMaster == null || cachedBulkTerminalMaster.Status != (int)BulkTerminalMasterStatus.Processing)
                                {
                                    break;
                                }


                                // The row is saved as Processing before the deploy call, so its
                                // state is visible while the terminal is being created.
                                item.UpdateDate = DateTime.Now;
                                item.RecordStatus = (int)BulkTerminalDetailsRecordStatus.Processing;
                                BulkTerminalDetailsDBHelper.SaveBulkTerminalDetails(item);

                                DeployTerminal saveTerminal = new DeployTerminal() { IsBackgroundTask = true, AllowAnonymous = true };

                                DeployTerminalReq req = new DeployTerminalReq
                                {
                                    SessionId = requestParameter.SessionId,
                                    AuditLogSessionId = requestParameter.AuditLogSessionId
                                };


                                // TerminalObj holds the row's uploaded data as JSON. A
                                // deserialization failure here falls to the outer catch, not the
                                // per-row one.
                                var terminalObj = JsonConvert.DeserializeObject<BulkTerminal>(item.TerminalObj);
                                try
                                {
                                    // Errors from building or saving the request only mark this
                                    // row SavedFailed, with a logged ticket id and the message,
                                    // and the run moves on to the next row.
                                    ComposeRequest(req, terminalObj, requestParameter, item.BulkTerminalMasterId);
                                    SaveTerminal(saveTerminal, req, item);
                                }
                                catch (Exception e)
                                {
                                    item.InsertionMessage = "Error Ticket Id: " + LogManager.LogException(e) + " Errors: " + e.Message;
                                    item.RecordStatus = (int)BulkTerminalDetailsRecordStatus.SavedFailed;
                                    item.UpdateDate = DateTime.Now;
                                    BulkTerminalDetailsDBHelper.SaveBulkTerminalDetails(item);
                                }

                                // Runs after the row that empties the queue. It reloads all rows
                                // to decide the final master status and the bulk action status.
                                if (q.Count == 0 && cachedBulkTerminalMaster.Status != (int)BulkTerminalMasterStatus.Cancelled)
                                {
                                    int statusId;
                                    var listBulkTerminalDetails = BulkTerminalDetailsDBHelper.GetBulkTerminalDetails(0, BulkTerminalMaster.Id);
                                    if (listBulkTerminalDetails.Any() && listBulkTerminalDetails.Count(x => x.RecordStatus == (int)BulkTerminalDetailsRecordStatus.SavedFailed) == BulkTerminalMaster.TerminalCount)
                                    {
                                        BulkTerminalMaster.Status = (int)BulkTerminalMasterStatus.Completed;
                                        statusId = (int)BulkActionsStatusEnum.TerminalsUploaded;
                                    }
                                    else
                                    {
                                        // The master is Saved only when CountSaved equals
                                        // TerminalCount: 10 terminals with 10 deployed gives
                                        // Saved, and 8 deployed gives SavedWithErrors. The bulk
                                        // action status id follows the same comparison.
                                        BulkTerminalMaster.Status = CountSaved == BulkTerminalMaster.TerminalCount ? (int)BulkTerminalMasterStatus.Saved : (int)BulkTerminalMasterStatus.SavedWithErrors;
                                        statusId = CountSaved == BulkTerminalMaster.TerminalCount ? 4 : 5;

                                    }

                                    BulkTerminalMaster.UpdateDate = DateTime.Now;

                                    BulkTerminalMasterDBHelper.SaveBulkTerminalMaster(BulkTerminalMaster);
                                    // The finished master is dropped from the cache after its
                                    // final status is saved.
                                    if (CacheManager.Instance.BulkTerminalMasterList.Any(x => x.Id == BulkTerminalMaster.Id))
                                    {
                                        var removedItem = CacheManager.Instance.BulkTerminalMasterList.FirstOrDefault(x => x.Id == BulkTerminalMaster.Id);
                                        CacheManager.Instance.BulkTerminalMasterList.Remove(removedItem);
                                    }


                                    bulkActions.StatusId = statusId;
                                    bulkActions.UpdatedDate = DateTime.Now;
                                    BulkActionsDBHelper.SaveBulkActions(bulkActions);
                                }

                            }
                            catch (Exception e)
                            {
                                // Any other error while handling a row marks the whole master
                                // SavedFailed, removes its cache entry and sets the bulk action to
                                // TerminalsUploadFailed. The loop does not break, but with the
                                // cache entry gone, the next dequeued row stops the task at the
                                // check above.
                                BulkTerminalMaster.Status = (int)BulkTerminalMasterStatus.SavedFailed;
                                BulkTerminalMaster.UpdateDate = DateTime.Now;
                                BulkTerminalMasterDBHelper.SaveBulkTerminalMaster(BulkTerminalMaster);
                                if (CacheManager.Instance.BulkTerminalMasterList.Any(x => x.Id == BulkTerminalMaster.Id))
                                {
                                    var removedItem = CacheManager.Instance.BulkTerminalMasterList.FirstOrDefault(x => x.Id == BulkTerminalMaster.Id);
                                    CacheManager.Instance.BulkTerminalMasterList.Remove(removedItem);
                                }

                                bulkActions.StatusId = (int)BulkActionsStatusEnum.TerminalsUploadFailed;
                                bulkActions.UpdatedDate = DateTime.Now;
                                BulkActionsDBHelper.SaveBulkActions(bulkActions);
                                LogManager.LogException(e);
                            }
                        }
                    }
                }));
            }


            serviceLogs.AppendLine($"--- End Task SaveBulkTerminal BulkTerminalMasterId:{requestParameter.BulkTerminalMasterId} - Date {DateTime.Now}");
            // Execute blocks until every task finishes, so the response returns only after all
            // rows are handled or the run has stopped.
            Task.WaitAll(tlist.ToArray());
            serviceLogs.AppendLine($"--- End Execute BulkTerminalMasterId:{requestParameter.BulkTerminalMasterId} - Date {DateTime.Now}");
            LogManager.LogMessage(serviceLogs, "SaveBulkTerminal");
        }

        /// <summary>
        /// Runs the DeployTerminal operation for one row and writes the outcome back onto that row;
        /// exceptions are recorded on the row, not rethrown.
        /// </summary>
        private void SaveTerminal(DeployTerminal saveTerminal, DeployTerminalReq req, BulkTerminalDetails item)
        {
            try
            {
                var response = saveTerminal.ExecuteOperation(req);
                // A null response and an unsuccessful one both mark the row SavedFailed, but with
                // different messages.
                if (response != null && response.Success == SuccessEnum.Successful)
                {
                    item.InsertionMessage = "Saved Successfully.";
                    item.RecordStatus = ((int)BulkTerminalDetailsRecordStatus.SavedSuccessfully);
                    // The new terminal's TerminalId is read back through the NodeId returned by
                    // the deploy. If that lookup finds nothing, the row keeps its previous
                    // TerminalID.
                    var terminal = TerminalDBHelper.GetTerminal(response.NodeId);
                    if (terminal != null)
                        item.TerminalID = terminal.TerminalId;
                    CountSaved++;
                }
                else
                {
                    if (response != null)
                    {
                        // The message combines the response's error ticket with its error texts
                        // joined by ".".
                        item.InsertionMessage = "Error Ticket Id: " + response.ErrorTicket + " Errors: " + string.Join(".", response.Errors.ToArray());
                    }
                    else
                    {
                        item.InsertionMessage = "Can't connect to save Terminal service.";
                    }
                    item.RecordStatus = (int)BulkTerminalDetailsRecordStatus.SavedFailed;
                }
                item.UpdateDate = DateTime.Now;
                BulkTerminalDetailsDBHelper.SaveBulkTerminalDetails(item);
            }
            catch (Exception e)
            {
                // The ticket id returned by LogException is stored on the row, so the logged error
                // can be found from it.
                item.InsertionMessage = "Error Ticket Id: " + LogManager.LogException(e) + " Errors: " + e.Message;
                item.RecordStatus = (int)BulkTerminalDetailsRecordStatus.SavedFailed;
                BulkTerminalDetailsDBHelper.SaveBulkTerminalDetails(item);
            }
        }

        /// <summary>
        /// Fills a DeployTerminalReq from one uploaded row, using the master's user and bank. It
        /// throws when a required lookup fails, and Execute records that failure against the row.
        /// </summary>
        private void ComposeRequest(DeployTerminalReq req, BulkTerminal item, T requestParamter, long bulkTerminalMasterId)
        {
            decimal merchantId = 0;
            // An unparseable merchant id stays 0 and is still passed to the lookup.
            decimal.TryParse(item.UPGMerchantID, out merchantId);
            var merchant = MerchantDBHelper.GetMerchantByMerchantId(merchantId, false);

            req.Terminal = new Terminal();
            // Both the acting user and the owning user come from the master, not from the incoming
            // request.
            req.CurrentUserId = req.UserId = BulkTerminalMaster.UserId;
            req.PrimaryMerchantRefId = merchant.MerchantRefId;

            if (!string.IsNullOrWhiteSpace(item.UserEmail))
            {
                req.Email = item.UserEmail;
            }

            if (!string.IsNullOrWhiteSpace(item.UserFullName))
            {
                req.FullName = item.UserFullName;
            }

            if (!string.IsNullOrWhiteSpace(item.UserMobileNumber))
            {
                // A fixed prefix is prepended to the mobile number exactly as given in the file.
                req.Phone = "+20" + item.UserMobileNumber;
            }
            // Maps the file's code to the request value: "1" gives 3, "2" gives 2, "3" gives 4,
            // and anything else, including empty, gives 1.
            req.NotificationMethod = item.NotificationMethod == "1" ? 3 : (item.NotificationMethod == "2" ? 2 : (item.NotificationMethod == "3" ? 4 : 1));

            // Set only when a user name type is given and the terminal type is not "1". A value of
            // "1" means register by mobile; any other value means not.
            if (!string.IsNullOrWhiteSpace(item.UserNameType) && item.TerminalType != "1")
            {
                req.RegisterUserByMobile = item.UserNameType == "1";
            }

            bool isTahweel = false;
            bool isMVisa = false;
            bool IsCard = false;
            decimal DigitalTerminalQR = 0;
            // Flag text that does not parse leaves the flag false, and an unparseable QR terminal
            // id leaves 0.
            bool.TryParse(item.MeezaDigital, out isTahweel);
            bool.TryParse(item.mVisa, out isMVisa);
            bool.TryParse(item.CardEnabled, out IsCard);
            decimal.TryParse(item.DigitalTerminalQR, out DigitalTerminalQR);


            req.Terminal.IsTahweel = isTahweel;
            req.Terminal.IsCard = IsCard;
            req.Terminal.BulkTerminalMasterId = bulkTerminalMasterId;
            req.Terminal.IsMVisa = isMVisa;
            req.Terminal.AcquirerTerminalId = req.AcquirerTerminalId = item.TerminalAcquiringID;
            req.Terminal.BankId = BulkTerminalMaster.BankId;
            req.Terminal.DeployDate = DateTime.Now;

            // The digital QR terminal is linked only for mVisa or Tahweel terminals. If no
            // terminal has that id, DigQRNodeId is left unset without error.
            if (req.Terminal.IsMVisa || req.Terminal.IsTahweel)
            {
                var digitalQRTerminal = TerminalDBHelper.GetTerminalByTerminalId(DigitalTerminalQR);
                if (digitalQRTerminal != null)
                {
                    req.Terminal.DigQRNodeId = digitalQRTerminal.NodeId;
                }
            }

            req.Terminal.Name = item.TerminalName;
            req.Terminal.Status = 0;
            req.Terminal.mVisaAccountId = 0;
            // Type "1" is VPOS, "2" is WEB, "3" is mPOS and any other value is smartPOS.
            req.Terminal.TerminalTypeId = item.TerminalType == "1" ? (int)TerminalTypes.VPOS : (item.TerminalType == "2" ? (int)TerminalTypes.WEB : (item.TerminalType == "3" ? (int)InventoryTerminalTypes.mPOS : (int)InventoryTerminalTypes.smartPOS));
            if (!string.IsNullOrWhiteSpace(item.BranchCode))
            {
                // The branch is looked up by code or name under the merchant, and its Id is sent
                // as a one-element string array.
                var merchantBranch = MerchantBranchDBHelper.GetMerchantBranchByCodeOrName(merchant.MerchantRefId, item.BranchCode, null);
                req.MerchantsBranch = new string[] { merchantBranch.Id.ToString() };
            }

            // A fresh TerminalId is requested for the master's bank for every row, and a failed
            // generation aborts this row.
            var newTerminalId = new NewTerminalId() { AllowAnonymous = true };
            var maxValueRes = newTerminalId.ExecuteOperation(new NewTerminalIdReq() { CurrentUserBankId = BulkTerminalMaster.BankId });
            if (maxValueRes.Success == SuccessEnum.Successful)
            {
                req.Terminal.TerminalId = maxValueRes.Maxvalue;
            }
            else
            {
                throw new SOLRANEXBusinessException("Can't Generate New TerminalId");
            }

            // Only type "1" terminals carry the WT_Domain from the file.
            if (item.TerminalType == "1")
            {
                req.Terminal.WT_Domain = item.WT_Domain;
            }

            // Types "3" and "4" need three lookups: an inventory device by serial number, a
            // template by name, and an application version of the bank matching AppVersionNo. Each
            // missing lookup throws and fails the row.
            if (item.TerminalType == "3" || item.TerminalType == "4")
            {
                var inventoryTerminal = InventoryTerminalDBHelper.GetInventoryTerminalBySerialNumber(item.TerminalSerial);
                if (inventoryTerminal != null)
                {
                    req.InventoryId = inventoryTerminal.Id;
                }
                else
                {
                    throw new SOLRANEXBusinessException("Couldn't find terminal template.");
                }

                var template = TerminalTemplateDBHelper.CheckTerminalTemplateName(0, item.TemplateName);
                if (template != null)
                {
                    req.Terminal.TerminalTemplateId = template.Id;
                }
                else
                {
                    throw new SOLRANEXBusinessException("Couldn't find terminal template.");
                }

                var applicationVersions = ApplicationVersionsDBHelper.GetAllApplicationVersionsByBank(BulkTerminalMaster.BankId);
                if (applicationVersions != null)
                {
                    var applicationVersion = applicationVersions.FirstOrDefault(x => x.VersionNo == item.AppVersionNo);
                    if (applicationVersion != null)
                    {
                        req.Terminal.ApplicationVersionId = applicationVersion.Id;
                    }
                    else
                    {
                        throw new SOLRANEXBusinessException("Couldn't find AppVersion.");
                    }
                }
                else
                {
                    throw new SOLRANEXBusinessException("Couldn't find AppVersion.");
                }
            }


        }

    }
}
