/*
 * Validates bulk terminal uploads in two stages, selected by IsFromPortal on the request. A portal
 * request only checks its fields, stores a BulkTerminalMaster row with status Uploaded, and queues
 * a BulkActions row marked ReadyToValidate. A request without IsFromPortal carries the id of a
 * saved master. ValidateRequest reads that master's CSV file into TerminalsList, and Execute then
 * checks every row against bank, merchant, inventory and template data, saving each row with its
 * messages. It finishes by writing an overall status to both the master and the bulk action. The
 * two stages share bankId, bankConfiguration, isFileValid and serviceLogs, which ValidateRequest
 * fills before Execute reads them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using Framework.Manager;
using Newtonsoft.Json;
using SOLRANEX.DBHelper;
using SOLRANEX.Utilities;

namespace SOLRANEX.TerminalManagement
{
    /// <summary>
    /// Non-generic form that binds the operation to the plain request and response types.
    /// </summary>
    public class ValidateBulkTerminal : ValidateBulkTerminal<ValidateBulkTerminalReq, ValidateBulkTerminalRes> { }

    /// <summary>
    /// Generic form of the operation, so a derived request or response type can reuse the same
    /// validation flow.
    /// </summary>
    public class ValidateBulkTerminal<T, R> : TransformOperationBase<T, R>
        where T : ValidateBulkTerminalReq, new()
        where R : ValidateBulkTerminalRes, new()
    {
        /// <summary>
        /// One entry per CSV data row, each holding the row serialized as a BulkTerminal JSON
        /// string. Only the non-portal path of ValidateRequest fills this list, and only the
        /// non-portal path of Execute reads it.
        /// </summary>
        private List<BulkTerminalDetails> TerminalsList { get; set; }

        /// <summary>
        /// Set from the request at the end of ValidateRequest. Every merchant, inventory, template
        /// and version lookup during row checks is scoped to this bank.
        /// </summary>
        long bankId = 0;
        /// <summary>
        /// Reloaded from the database by the worker before it writes the error status or the final
        /// status.
        /// </summary>
        BulkTerminalMaster bulkTerminalMaster { get; set; }
        /// <summary>
        /// Starts true and becomes false as soon as any row produces a validation message. It is
        /// passed by ref into ValidateTerminalData, so it reflects every row checked so far.
        /// </summary>
        bool isFileValid = true;
        /// <summary>
        /// Collects timing lines from both stages. It is written to the log once, at the end of
        /// Execute.
        /// </summary>
        StringBuilder serviceLogs = new StringBuilder();
        /// <summary>
        /// Static, so all instances of this operation share this one mutex for queue access.
        /// </summary>
        private static Mutex mut = new Mutex();
        private static object _lock = new object();

        /// <summary>
        /// Loaded in ValidateRequest from the cached configuration of bankId. ValidateTerminalData
        /// reads its channel flags to decide which channels this bank allows.
        /// </summary>
        BankConfiguration bankConfiguration;
        /// <summary>
        /// The portal path only checks that the request is complete. The other path loads the saved
        /// master, takes its BankId onto the request, and parses its CSV into TerminalsList.
        /// </summary>
        protected override void ValidateRequest(T requestParameter)
        {
            serviceLogs.AppendLine($"--- Start Deserialize and Add Terminals to List BulkTerminal Count:{requestParameter.TerminalCount} - Date {DateTime.Now}");
            // Portal uploads need a file name, a file path, the terminals payload and a positive
            // bank id. Any blank or non-positive value rejects the request.
            if (requestParameter.IsFromPortal)
            {
                if (string.IsNullOrWhiteSpace(requestParameter.FileName) || string.IsNullOrWhiteSpace(requestParameter.FilePath) ||
                string.IsNullOrWhiteSpace(requestParameter.Terminals) || requestParameter.BankId <= 0)
                {
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
                }
            }
            else
            {
                try
                {
                    // BulkTerminalMasterId.Value throws when no id was sent. That exception, and
                    // any failure while reading the file, ends up in the catch below.
                    var bulkTerminalMaster = BulkTerminalMasterDBHelper.GetBulkTerminalMaster(requestParameter.BulkTerminalMasterId.Value);
                    requestParameter.BankId = bulkTerminalMaster.BankId;

                    List<string> errors;
                    bool atLeastOneRowExists;
                    bool atLeastOneNotEmptyRowExists;
                    bool isValid;
                    // The error and row-presence flags returned here are not checked. Problems
                    // with the file show up only through exceptions or empty rows.
                    var bulk = CSVHandler.DataTableFromCSV(bulkTerminalMaster.FilePath, out errors, out isValid, out atLeastOneRowExists, out atLeastOneNotEmptyRowExists);

                    // Turns each DataRow into a dictionary keyed by column name, so the fields
                    // below can be looked up by header text.
                    var Data = bulk.AsEnumerable().Select(
                        r => r.Table.Columns.Cast<DataColumn>().Select(
                            c => new KeyValuePair<string, object>(c.ColumnName, r[c.Ordinal])
                        ).ToDictionary(z => z.Key, z => z.Value)
                    ).ToList();
                    TerminalsList = new List<BulkTerminalDetails>();
                    var count = 0;
                    foreach (var item in Data)
                    {
                        // Each header must exist exactly as written. A missing column makes the
                        // indexer throw KeyNotFoundException, and that rejects the whole file. A
                        // DBNull cell gives an empty string through ToString.
                        var terminal = new BulkTerminal
                        {
                            CardEnabled = item["CardEnabled"].ToString(),
                            mVisa = item["mVisa"].ToString(),
                            MeezaDigital = item["MeezaDigital"].ToString(),
                            BranchCode = item["BranchCode"].ToString(),
                            DigitalTerminalQR = item["DigitalTerminalQR"].ToString(),
                            MerchantAcquiringID = item["MerchantAcquiringID"].ToString(),
                            NotificationMethod = item["NotificationMethod"].ToString(),
                            TerminalAcquiringID = item["TerminalAcquiringID"].ToString(),
                            TerminalName = item["TerminalName"].ToString(),
                            TerminalType = item["TerminalType"].ToString(),
                            UPGMerchantID = item["UPGMerchantID"].ToString(),
                            UserEmail = item["UserEmail"].ToString(),
                            UserFullName = item["UserFullName"].ToString(),
                            UserMobileNumber = item["UserMobileNumber"].ToString(),
                            UserNameType = item["UserNameType"].ToString(),
                            TerminalSerial = item["TerminalSerial"].ToString(),
                            TemplateName = item["TemplateName"].ToString(),
                            AppVersionNo = item["AppVersionNo"].ToString(),
                            WT_Domain = item["WT_Domain"].ToString()
                        };
                        // RowNum is 1-based and follows file order, so the third data row gets
                        // RowNum 3.
                        var bulkTerminalDetails = new BulkTerminalDetails
                        {
                            TerminalObj = JsonConvert.SerializeObject(terminal),
                            CreateDate = DateTime.Now,
                            RowNum = count + 1
                        };
                        TerminalsList.Add(bulkTerminalDetails);
                        count++;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in this branch becomes InvalidRequest, whether a missing column,
                    // an unreadable file or a missing master id. The original exception is
                    // dropped.
                    throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
                }
            }
            serviceLogs.AppendLine($"--- End Deserialize and Add Terminals to List BulkTerminal Count:{requestParameter.TerminalCount} - Date {DateTime.Now}");

            // Runs on both paths, so bankConfiguration is always loaded before Execute uses it.
            bankId = requestParameter.BankId;
            bankConfiguration = CacheManager.Instance.GetBankConfiguration(bankId);
        }

        /// <summary>
        /// On the portal path this records the upload and returns its id as TicketId. On the other
        /// path it validates every queued row, saves each one, and then sets the final status.
        /// </summary>
        protected override void Execute(T requestParameter, R responseParameter)
        {
            serviceLogs.AppendLine($"--- Start Execute BulkTerminal Count:{requestParameter.TerminalCount} - Date {DateTime.Now}");
            serviceLogs.AppendLine($"--- Start SaveBulkTerminalMaster DB Count:{requestParameter.TerminalCount} - Date {DateTime.Now}");

            if (requestParameter.IsFromPortal)
            {
                // Status Uploaded marks the file as stored but not yet checked. A missing
                // CurrentUserId is stored as 0.
                BulkTerminalMaster BulkTerminalMaster = new BulkTerminalMaster
                {
                    Status = (int)BulkTerminalMasterStatus.Uploaded,
                    FileName = requestParameter.FileName,
                    FilePath = requestParameter.FilePath,
                    UserId = requestParameter.CurrentUserId ?? 0,
                    CreateDate = DateTime.Now,
                    BankId = requestParameter.BankId,
                    TerminalCount = requestParameter.TerminalCount,

                };
                long BulkTerminalMasterId = BulkTerminalMasterDBHelper.SaveBulkTerminalMaster(BulkTerminalMaster);
                serviceLogs.AppendLine($"--- End SaveBulkTerminalMaster DB Count:{requestParameter.TerminalCount} - BulkTerminalMasterId {BulkTerminalMasterId}- Date {DateTime.Now}");
                // The save must return a positive id. Any other value marks the response Failed
                // and throws, so no bulk action is queued.
                if (BulkTerminalMasterId > 0)
                {
                    responseParameter.TicketId = BulkTerminalMasterId;
                    responseParameter.Success = SuccessEnum.Success;
                    // Queues the validation step for this master as ReadyToValidate with OnSpot
                    // false. A request without IsFromPortal that carries this master's id is then
                    // handled by the branch below.
                    BulkActionsDBHelper.SaveBulkActions(new BulkActions
                    {
                        StatusId = (int)TerminalExportBulkActionStatusEnum.ReadyToValidate,
                        BulkTerminalMasterId = BulkTerminalMasterId,
                        CreationDate = DateTime.Now,
                        OnSpot = false,
                    });
                }
                else
                {
                    responseParameter.Success = SuccessEnum.Failed;
                    throw new SOLRANEXBusinessException("File not saved");
                }
            }
            else
            {
                serviceLogs.AppendLine($"--- Start ValidateFileContent - BulkTerminalMasterId {requestParameter.BulkTerminalMasterId}- Date {DateTime.Now}");
                // The bulk action is fetched once and then updated in place by the worker, first
                // on error and again when the final status is written.
                var BulkAction = BulkActionsDBHelper.GetBulkActions(null, null, requestParameter.BulkTerminalMasterId, null);
                bool isPartialyValid = false;
                bool isError = false;
                int countValid = 0;

                // The configured worker count must parse as an int. Otherwise the request fails
                // before any row is touched.
                var threadCount = SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.ThreadCountBulkTerminalValidation);
                int threads = 0;
                if (!int.TryParse(threadCount, out threads))
                {
                    throw new SOLRANEXBusinessException("ThreadCountBulkTerminalValidation configuration is not valid.");
                }
                else
                {
                    // Caps the count at one. A configured 4 becomes 1, while 0 or a negative value
                    // starts no task, so no row is saved and no status is written.
                    threads = threads > 1 ? 1 : threads;

                    // The queue is filled with every parsed row in file order.
                    ConcurrentQueue<BulkTerminalDetails> q = new ConcurrentQueue<BulkTerminalDetails>(TerminalsList);


                    var tasks = new List<Task>();
                    for (int i = 0; i < threads; i++)
                    {
                        // Waits briefly before each task is started.
                        Thread.Sleep(10);


                        tasks.Add(Task.Run(() =>
                        {

                            while (!q.IsEmpty)
                            {

                                // The mutex guards each dequeue. The result is checked afterwards,
                                // because another worker may have taken the last item.
                                mut.WaitOne();
                                bool result = q.TryDequeue(out BulkTerminalDetails bulkTerminalDetail);
                                mut.ReleaseMutex();
                                if (result)
                                {
                                    try
                                    {
                                        StringBuilder rowsData = new StringBuilder();
                                        bool isCard = false;
                                        bool ismVisa = false;
                                        bool isTahweel = false;

                                        // Rebuilds the row from its stored JSON. The three flags
                                        // above are filled through ref parameters while the row is
                                        // checked.
                                        var item = JsonConvert.DeserializeObject<BulkTerminal>(bulkTerminalDetail.TerminalObj);
                                        ValidateTerminalData(item, rowsData, bankId, ref isFileValid, ref isTahweel, ref ismVisa, ref isCard);

                                        #region Save Bulk Terminal Detail
                                        bulkTerminalDetail.CreateDate = DateTime.Now;
                                        bulkTerminalDetail.BulkTerminalMasterId = requestParameter.BulkTerminalMasterId.Value;
                                        bulkTerminalDetail.ValidationMessage = rowsData.ToString();
                                        // A row is Valid only when validation appended nothing.
                                        // Any text at all gives NotAllMembers.
                                        bulkTerminalDetail.RecordStatus = string.IsNullOrWhiteSpace(rowsData.ToString()) ? (int)BulkTerminalEnum.Valid : (int)BulkTerminalEnum.NotAllMembers;

                                        // Valid rows are counted for the partial-save decision and
                                        // stored with the literal message "Vaild" instead of an
                                        // empty string.
                                        if (string.IsNullOrWhiteSpace(bulkTerminalDetail.ValidationMessage) && bulkTerminalDetail.RecordStatus == (int)BulkTerminalEnum.Valid)
                                        {
                                            countValid++;
                                            isPartialyValid = true;
                                            bulkTerminalDetail.ValidationMessage = "Vaild";
                                        }

                                        // Every row is saved, valid or not, so its validation
                                        // message stays attached to the master.
                                        BulkTerminalDetailsDBHelper.SaveBulkTerminalDetails(bulkTerminalDetail);
                                        rowsData = new StringBuilder();

                                        #endregion
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception while checking or saving a row marks both
                                        // the master and the bulk action as Error. It also sets
                                        // isError, which stops the final status from overwriting
                                        // them later.
                                        isError = true;
                                        bulkTerminalMaster = BulkTerminalMasterDBHelper.GetBulkTerminalMaster(requestParameter.BulkTerminalMasterId.Value);
                                        bulkTerminalMaster.Status = (int)BulkTerminalEnum.Error;
                                        bulkTerminalMaster.UpdateDate = DateTime.Now;
                                        BulkTerminalMasterDBHelper.SaveBulkTerminalMaster(bulkTerminalMaster);
                                        BulkAction.UpdatedDate = DateTime.Now;
                                        BulkAction.StatusId = (int)TerminalExportBulkActionStatusEnum.Error;
                                        BulkActionsDBHelper.SaveBulkActions(BulkAction);

                                        LogManager.LogException(ex, 0, null);
                                    }

                                    // The final status is written by the worker that just emptied
                                    // the queue, and only if no row has failed with an exception.
                                    if (q.Count == 0 && !isError)
                                    {
                                        bulkTerminalMaster = BulkTerminalMasterDBHelper.GetBulkTerminalMaster(requestParameter.BulkTerminalMasterId.Value);
                                        if (bulkTerminalMaster == null)
                                        {
                                            // An exception thrown inside the task reaches
                                            // Task.WaitAll below, wrapped in an
                                            // AggregateException.
                                            throw new SOLRANEXBusinessException("Could Not Find Bulk Terminal Master File");
                                        }
                                        // Valid when no row had messages. InvalidPartialySaved
                                        // when some rows passed but not as many as TerminalCount.
                                        // Invalid otherwise. For example, with TerminalCount 10
                                        // and 7 clean rows the result is InvalidPartialySaved, and
                                        // with 0 clean rows it is Invalid.
                                        bulkTerminalMaster.Status = isFileValid ? (int)BulkTerminalEnum.Valid :
                                            (isPartialyValid && countValid != bulkTerminalMaster.TerminalCount) ? (int)BulkTerminalEnum.InvalidPartialySaved :
                                            (int)BulkTerminalEnum.Invalid;

                                        bulkTerminalMaster.UpdateDate = DateTime.Now;
                                        BulkTerminalMasterDBHelper.SaveBulkTerminalMaster(bulkTerminalMaster);
                                        BulkAction.UpdatedDate = DateTime.Now;
                                        // Uses the same three-way choice as the master status, so
                                        // the action and the master always get matching outcomes.
                                        BulkAction.StatusId = isFileValid ? (int)TerminalExportBulkActionStatusEnum.ValidatedSuccess :
                                            (isPartialyValid && countValid != bulkTerminalMaster.TerminalCount) ? (int)TerminalExportBulkActionStatusEnum.ValidatedFailedWithPartialSave :
                                            (int)TerminalExportBulkActionStatusEnum.ValidatedFailed;
                                        BulkActionsDBHelper.SaveBulkActions(BulkAction);
                                    }
                                }
                            }

                        }));
                    }

                    // Blocks until every worker has finished, so the end-of-validation log line
                    // comes after the final status save.
                    Task.WaitAll(tasks.ToArray());

                    serviceLogs.AppendLine($"--- End ValidateFileContent - BulkTerminalMasterId {requestParameter.BulkTerminalMasterId}- Date {DateTime.Now}");
                }
            }

            serviceLogs.AppendLine($"--- End Execute BulkTerminal Count:{requestParameter.TerminalCount} - Date {DateTime.Now}");
            // Writes everything collected in serviceLogs under the ValidateBulkTerminals name.
            LogManager.LogMessage(serviceLogs, "ValidateBulkTerminals");
        }

        /// <summary>
        /// Appends one sentence to rowMessage for each rule a row breaks, and keeps checking after
        /// the first failure. It also sets isFileValid to false when anything was appended. The
        /// three channel flags come back through ref so the caller can see them.
        /// </summary>
        void ValidateTerminalData(BulkTerminal item, StringBuilder rowMessage, long bankId, ref bool isFileValid, ref bool isCard, ref bool ismVisa, ref bool isTahweel)
        {
            string messageValue = string.Empty;
            #region Valid Terminal Type

            // Terminal types are the strings "1" to "4". The checks further down treat "1" as a
            // web terminal, "2" as DigitalQR, "3" as mPOS and "4" as smartPOS.
            if (string.IsNullOrWhiteSpace(item.TerminalType))
            {
                rowMessage.Append("Terminal Type is not valid.");
            }
            else
            {
                string[] types = { "1", "2", "3", "4" };
                if (!types.Contains(item.TerminalType))
                {
                    rowMessage.Append("Terminal Type is not matched with specs.");
                }
            }
            #endregion

            #region Valid Merchant Id
            // The merchant found here is reused by the acquiring-id, wallet, branch and DigitalQR
            // checks. It stays null when the id is not a number or belongs to another bank.
            ValidateMerchantId(item.UPGMerchantID, bankId, out messageValue, out Merchant merchant);
            rowMessage.Append(messageValue);
            messageValue = string.Empty;
            #endregion

            #region Valid Merchant Acq Id
            // The acquiring id is optional. When it is given, it must resolve to the same
            // MerchantRefId as UPGMerchantID, but only when both lookups found a merchant.
            if (!string.IsNullOrWhiteSpace(item.MerchantAcquiringID))
            {
                ValidateMerchantAcqId(item.MerchantAcquiringID, bankId, out messageValue, out Merchant merchantAcq);
                if (merchantAcq != null && merchant != null && merchant.MerchantRefId != merchantAcq.MerchantRefId)
                {
                    rowMessage.Append("MerchantID and MerchantAcqId is not matched with same merchant.");
                }
            }
            // Adds the message from the acquiring-id lookup. messageValue was cleared after the
            // merchant check, so nothing is added when no acquiring id was given.
            rowMessage.Append(messageValue);
            #endregion

            #region Card Enabled
            // bool.TryParse accepts only true or false, ignoring case and surrounding spaces.
            // Values such as 1 or yes give a format error.
            if (string.IsNullOrWhiteSpace(item.CardEnabled))
            {
                rowMessage.Append("Card Enabled is not valid.");
            }
            else
            {
                if (bool.TryParse(item.CardEnabled, out isCard))
                {
                    if (isCard)
                    {
                        // Card is allowed when the bank enables any one of these eight e-commerce
                        // or POS flags. The error is added only when all eight are off.
                        if (!bankConfiguration.IsEcommerce && !bankConfiguration.IsPos &&
                            !bankConfiguration.Ecommerce_ICS_IsMiGS && !bankConfiguration.Ecommerce_ICS_IsBankHost &&
                            !bankConfiguration.IsEcommerce_ICS &&
                            !bankConfiguration.Pos_ICS_IsMiGS && !bankConfiguration.Pos_ICS_IsBankHost &&
                            !bankConfiguration.IsPos_ICS)
                            rowMessage.Append("Bank Configuration is not allowed CardEnabled.");
                    }
                }
                else
                {
                    rowMessage.Append("CardEnabled format is not correct.");
                }
            }
            #endregion
            #region Meeza Digital (Tahweel)
            // MeezaDigital needs both a merchant that allows it and a bank that has either IsDigQR
            // or DigQR_IsTahweel set. The merchant check is skipped when no merchant was found.
            if (string.IsNullOrWhiteSpace(item.MeezaDigital))
            {
                rowMessage.Append("MeezaDigital is not valid.");
            }
            else
            {
                if (bool.TryParse(item.MeezaDigital, out isTahweel))
                {
                    if (isTahweel && merchant != null && !merchant.IsTahweel)
                    {
                        rowMessage.Append("Merchant is not allowed MeezaDigital.");
                    }
                    if (isTahweel && !bankConfiguration.IsDigQR && !bankConfiguration.DigQR_IsTahweel)
                    {
                        rowMessage.Append("Bank Configuration is not allowed MeezaDigital.");
                    }
                }
                else
                {
                    rowMessage.Append("MeezaDigital format is not correct.");
                }
            }
            #endregion

            #region mVisa

            // mVisa follows the same pattern, using the merchant's IsmVisa and either IsDigQR or
            // DigQR_IsmVisa on the bank.
            if (string.IsNullOrWhiteSpace(item.mVisa))
            {
                rowMessage.Append("mVisa is not valid.");
            }
            else
            {
                if (bool.TryParse(item.mVisa, out ismVisa))
                {
                    if (ismVisa && merchant != null && !merchant.IsmVisa)
                    {
                        rowMessage.Append("Merchant is not allowed IsmVisa.");
                    }
                    if (ismVisa && (!bankConfiguration.IsDigQR && !bankConfiguration.DigQR_IsmVisa))
                    {
                        rowMessage.Append("Bank Configuration is not allowed mVisa.");
                    }
                }
                else
                {
                    rowMessage.Append("IsmVisa format is not correct.");
                }
            }
            #endregion

            #region Check Channel match

            // When all three channel fields are filled, at least one of them must be true. If any
            // of them is blank, its own error above already covers the row.
            if (!string.IsNullOrWhiteSpace(item.CardEnabled) && !string.IsNullOrWhiteSpace(item.mVisa) && !string.IsNullOrWhiteSpace(item.MeezaDigital))
                if (!isCard && !ismVisa && !isTahweel)
                    rowMessage.Append("Must choose one channel.");

            // A DigitalQR terminal (type "2") cannot carry the card channel.
            if (isCard && item.TerminalType == "2")
            {
                rowMessage.Append("Card Enabled is not allowed with DigitalQR Terminal.");
            }
            #endregion

            #region Terminal Acquiring ID

            // The acquiring terminal id is optional. When given, it must not already belong to a
            // terminal of this bank.
            if (!string.IsNullOrWhiteSpace(item.TerminalAcquiringID))
            {
                var terminal = TerminalDBHelper.GetTerminalByAcquirerTerminalId(item.TerminalAcquiringID, bankId);
                if (terminal != null)
                {
                    rowMessage.Append("Terminal Acq ID exist.");
                }
            }
            #endregion

            #region Branch Code

            if (!string.IsNullOrWhiteSpace(item.BranchCode))
            {
                // With no merchant, branches are looked up for ref id 0. A null list skips the
                // check, while an empty list fails it.
                var branches = MerchantBranchDBHelper.GetMerchantBranchesByMerchantRefId(merchant?.MerchantRefId ?? 0);
                if (branches != null && !branches.Any(x => x.Code == item.BranchCode && !x.IsDeleted))
                {
                    rowMessage.Append("Merchant Branch not found.");
                }
            }
            #endregion

            #region DigitalQR
            // A DigitalTerminalQR is only meaningful for a wallet channel. It must parse as a
            // decimal, exist, belong to the merchant and support each wallet channel the row
            // enables.
            if (!string.IsNullOrWhiteSpace(item.DigitalTerminalQR))
            {
                if (!isTahweel && !ismVisa)
                {
                    rowMessage.Append("Terminal is not Meeza Digital or mVisa to set DigitalTerminalQR.");
                }
                decimal digiQr;
                if (!decimal.TryParse(item.DigitalTerminalQR, out digiQr))
                {
                    rowMessage.Append("DigitalTerminalQR format is not valid.");
                }
                else
                {
                    if (isTahweel || ismVisa)
                    {
                        // Checks that the id exists at all. Ownership and capability are then
                        // checked against the merchant, but only when a merchant was found.
                        var digitalQR = TerminalDBHelper.GetTerminalByTerminalId(digiQr);
                        if (digitalQR == null)
                        {
                            rowMessage.Append("DigitalTerminalQR is not found.");
                        }
                        else
                        {
                            if (merchant != null)
                            {
                                digitalQR = TerminalDBHelper.GetMerchantDigitalQRTerminalByTerminalID(merchant.MerchantRefId, digiQr);
                                if (digitalQR == null)
                                {
                                    rowMessage.Append("DigitalTerminalQR is not belongs to this merchant.");
                                }
                                else
                                {
                                    // The non-short-circuit & on two bools gives the same result
                                    // as &&. The error fires when the row enables mVisa but the
                                    // linked terminal does not support it.
                                    if (!digitalQR.IsMVisa & ismVisa)
                                    {
                                        rowMessage.Append("DigitalTerminalQR is not mVisa.");
                                    }
                                    if (!digitalQR.IsTahweel & isTahweel)
                                    {
                                        rowMessage.Append("DigitalTerminalQR is not Meeza Digital.");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Web, mPOS and smartPOS terminals with a wallet channel must name their DigitalQR
                // terminal. Type "2" is exempt.
                if ((item.TerminalType == "1" || item.TerminalType == "3" || item.TerminalType == "4") &&
                    (ismVisa || isTahweel))
                {
                    rowMessage.Append("DigitalTerminalQR is missing.");
                }
            }


            #endregion


            #region TerminalName

            // The name must be non-blank and at most 36 characters. Both failures give the same
            // message.
            if (string.IsNullOrWhiteSpace(item.TerminalName))
            {
                rowMessage.Append("Terminal Name is not valid.");
            }
            else
            {
                if (item.TerminalName.Length > 36)
                {
                    rowMessage.Append("Terminal Name is not valid.");
                }
            }
            #endregion


            #region  Valid nputs WebTerminal// Digital QR // mPOS
            // For DigitalQR, mPOS and smartPOS terminals, a portal user must be described, and
            // WT_Domain must be left empty.
            if (item.TerminalType == "2" || item.TerminalType == "3" || item.TerminalType == "4")
            {

                if (!string.IsNullOrEmpty(item?.WT_Domain))
                {
                    rowMessage.Append("Terminal is not WebTerminal to set WT_Domain.");
                }

                #region Valid User Name Type
                // Only DigitalQR terminals must state a UserNameType. Its allowed values are
                // checked further down.
                if (item.TerminalType == "2" && string.IsNullOrWhiteSpace(item.UserNameType))
                {
                    rowMessage.Append("UserNameType is not valid.");
                }

                #endregion

                #region User Full Name
                // The full name is required and limited to 100 characters.
                if (string.IsNullOrWhiteSpace(item.UserFullName))
                {
                    rowMessage.Append("UserFullName is not valid.");
                }
                else
                {
                    if (item.UserFullName.Length > 100)
                    {
                        rowMessage.Append("UserFullName length is too long.");
                    }
                }
                #endregion
                #region User Mobile number

                if (string.IsNullOrWhiteSpace(item.UserMobileNumber))
                {
                    rowMessage.Append("UserMobileNumber is not valid.");
                }
                #endregion

                #region Valid Mobile Phone If User Name Type is 1
                // When UserNameType is "1", the mobile number must match the phone pattern and
                // must not already be a portal user name.
                if (item.UserNameType == "1")
                {
                    ValidateContactPersonMobile(item.UserMobileNumber, out messageValue);
                    rowMessage.Append(messageValue);
                }
                #endregion

                #region User Email
                if (string.IsNullOrWhiteSpace(item.UserEmail))
                {
                    rowMessage.Append("UserEmail is not valid.");
                }
                else
                {
                    // Every non-blank email is parsed, whichever UserNameType is chosen.
                    IsEmailValid(item.UserEmail, out messageValue);
                    rowMessage.Append(messageValue);
                }
                #endregion

            }
            #endregion

            #region   UserNameType
            // UserNameType may only be set on type "2", where it must parse to the Email or
            // PhoneNumber value of DigitalQRUserNameType.
            if (!string.IsNullOrWhiteSpace(item.UserNameType))
            {
                if (item.TerminalType != "2")
                {
                    rowMessage.Append("Terminal is not DigitalQR to set UserNameType.");
                }
                else if (item.TerminalType == "2")
                {
                    int userNameType;
                    if (!int.TryParse(item.UserNameType, out userNameType))
                    {
                        rowMessage.Append("UserNameType is not valid.");
                    }
                    else
                    {
                        if (userNameType != (int)DigitalQRUserNameType.Email && userNameType != (int)DigitalQRUserNameType.PhoneNumber)
                        {
                            rowMessage.Append("UserNameType is not match specs.");
                        }
                    }

                }
            }
            #endregion
            // Device terminals need a serial, a template and an app version, each registered to
            // this bank and to the matching inventory type.
            if (item.TerminalType == "3" || item.TerminalType == "4")
            {
                // Maps "3" to mPOS and "4" to smartPOS. Serial, template and app version must all
                // carry this same type id.
                int terminalType = item.TerminalType == "3" ? (int)InventoryTerminalTypes.mPOS : item.TerminalType == "4" ? (int)InventoryTerminalTypes.smartPOS : 0;
                InventoryTerminal inventoryTerminal;
                #region Terminal Serial
                if (string.IsNullOrWhiteSpace(item.TerminalSerial))
                {
                    rowMessage.Append("TerminalSerial is not valid.");
                }
                else
                {
                    // The serial is looked up without a bank filter, so a serial owned by another
                    // bank is found and then reported as not related to this bank.
                    inventoryTerminal = InventoryTerminalDBHelper.GetInventoryTerminalBySerialNumber(item.TerminalSerial);
                    if (inventoryTerminal == null)
                    {
                        rowMessage.Append("TerminalSerial is not found.");
                    }
                    else
                    {
                        if (inventoryTerminal.BankId != bankId)
                        {
                            rowMessage.Append("TerminalSerial is not related to this bank.");
                        }
                        if (inventoryTerminal.TerminalTypeId != terminalType)
                        {
                            rowMessage.Append("TerminalSerial is not related to this terminal type.");
                        }
                    }
                }
                #endregion

                #region TeplateName
                if (string.IsNullOrWhiteSpace(item.TemplateName))
                {
                    rowMessage.Append("TemplateName is not valid.");
                }
                else
                {
                    // The name is looked up with id 0. A template that exists under another bank
                    // or type is reported as such, not as missing.
                    var template = TerminalTemplateDBHelper.CheckTerminalTemplateName(0, item.TemplateName);
                    if (template == null)
                    {
                        rowMessage.Append("TemplateName is not valid.");
                    }
                    else
                    {
                        if (template.BankId != bankId)
                        {
                            rowMessage.Append("TemplateName is not related to this bank.");
                        }
                        if (template.TerminalType_Id != terminalType)
                        {
                            rowMessage.Append("TemplateName is not related to this terminal type.");
                        }
                    }
                }
                #endregion

                #region ApplicationVersionNo
                if (string.IsNullOrWhiteSpace(item.AppVersionNo))
                {
                    rowMessage.Append("AppVersionNo is not valid.");
                }
                else
                {
                    // Only this bank's versions are searched. The version number must match
                    // exactly, and at least one match must carry the same terminal type.
                    var appsVersions = ApplicationVersionsDBHelper.GetAllApplicationVersionsByBank(bankId);
                    if (appsVersions == null)
                    {
                        rowMessage.Append("No AppVersions assigned on this Bank.");
                    }
                    else
                    {
                        var appVersion = appsVersions.Where(x => x.VersionNo == item.AppVersionNo);
                        if (!appVersion.Any())
                        {
                            rowMessage.Append("AppVersionsNo not found.");
                        }
                        else if (!appVersion.Any(x => x.TerminalType_Id == terminalType))
                        {
                            rowMessage.Append("AppVersionsNo not related to this terminal type");
                        }
                    }
                }
                #endregion
            }
            // A web terminal needs WT_Domain. The user fields and NotificationMethod must all be
            // blank, and any one of them being filled adds the error.
            if (item.TerminalType == "1")
            {
                if (string.IsNullOrWhiteSpace(item.WT_Domain))
                {
                    rowMessage.Append("WT_Domain is not valid.");
                }
                if (!(string.IsNullOrWhiteSpace(item.UserFullName) && string.IsNullOrWhiteSpace(item.UserMobileNumber) && string.IsNullOrWhiteSpace(item.UserEmail)) || !string.IsNullOrWhiteSpace(item.NotificationMethod))
                {
                    rowMessage.Append("Terminal is WebTerminal so you can't set UserFullName or UserMobileNumber or UserEmail or NotificationMethod.");
                }
            }
            // Any text in rowMessage, including text from earlier rows, since the caller passes a
            // fresh builder for each row, sets the shared isFileValid to false.
            if (!string.IsNullOrWhiteSpace(rowMessage.ToString()))
            {
                isFileValid = false;
            }
        }

        /// <summary>
        /// Returns true only when the number fits the pattern and no user profile already uses it
        /// as a user name. Both messages can be returned together.
        /// </summary>
        public bool ValidateContactPersonMobile(string contactPersonNumber, out string message)
        {
            message = string.Empty;
            // The lookup strips "+2" before searching user names, while the pattern below is
            // checked against the number as given.
            var phoneNumberFormat = contactPersonNumber.Replace("+2", string.Empty);
            UserProfile users = UserProfileDBHelper.GetUserProfileByUserName(phoneNumberFormat);
            // The pattern needs exactly ten digits starting with 1. For example, 1012345678
            // passes, while 01012345678 and +21012345678 fail.
            if (!Regex.IsMatch(contactPersonNumber, @"^(1|1)[0-9]{9}$"))
            {
                message = "The portal Login Username is not valid .";
            }
            if (users != null)
            {
                message = message + "The portal Login Username is already used before.";
                return false;
            }
            if (!string.IsNullOrWhiteSpace(message))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when MailAddress can parse the text. A blank value or a FormatException
        /// gives the same message.
        /// </summary>
        public bool IsEmailValid(string emailaddress, out string message)
        {
            message = string.Empty;
            if (!string.IsNullOrWhiteSpace(emailaddress))
            {
                try
                {
                    MailAddress m = new MailAddress(emailaddress);

                    return true;
                }
                catch (FormatException ex)
                {
                    message = "Email format is not valid.";
                    return false;
                }
            }
            else
            {
                message = "Email format is not valid.";
                return false;
            }
        }

        /// <summary>
        /// Parses the id as a decimal and loads the merchant. The merchant is returned only when it
        /// belongs to bankId.
        /// </summary>
        public bool ValidateMerchantId(string mID, long bankId, out string message, out Merchant merchant)
        {
            merchant = null;
            message = string.Empty;
            decimal merchantId;
            // A non-numeric id, or a blank one, gives InvalidMerchantId and no merchant.
            if (!decimal.TryParse(mID, out merchantId))
            {
                message = MwServerConstants.InvalidMerchantId;
                return false;
            }
            else
            {
                merchant = MerchantDBHelper.GetMerchantByMerchantId(merchantId, false);
                // When no merchant is found the message is set but the method still returns true.
                // The caller here reads only the message and the merchant.
                if (merchant == null)
                {
                    message = MwServerConstants.InvalidMerchantId;
                }
                else if (merchant != null && merchant.BankId != bankId)
                {
                    message = MwServerConstants.InvalidMerchantId;
                    merchant = null;
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Same shape as ValidateMerchantId, but looks the merchant up by acquiring id within
        /// bankId. Any non-null merchant is returned to the caller for the MerchantRefId
        /// comparison.
        /// </summary>
        public bool ValidateMerchantAcqId(string mAcqID, long bankId, out string message, out Merchant merchant)
        {
            merchant = null;
            message = string.Empty;
            merchant = MerchantDBHelper.GetMerchantByAcquirerId(mAcqID, bankId);
            // Not found sets the message and still returns true, as in ValidateMerchantId.
            if (merchant == null)
            {
                message = @"Invalid merchant acq Id";
            }
            else if (merchant != null && merchant.BankId != bankId)
            {
                message = @"Invalid merchant acq Id";
                merchant = null;
                return false;
            }
            return true;
        }
    }
}
