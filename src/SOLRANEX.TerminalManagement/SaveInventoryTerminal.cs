/*
 * Creates, updates or deletes an inventory terminal record and keeps a per-field change history
 * for it. ValidateRequest rejects a missing terminal, and BeforeExecute rejects a serial number
 * that the existence check reports. Execute then takes one of three paths: delete, which removes
 * history rows first; update of an existing record, which checks status transitions and logs each
 * changed field; or insert of a new record. Each write runs inside a TransactionScope, so history
 * and terminal rows commit together. The user id from the request is held in a field so history
 * rows written during the update carry it.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;
using System;
using System.Linq;
using System.Transactions;

namespace SOLRANEX.TerminalManagement
{
    public class SaveInventoryTerminal : SaveInventoryTerminal<SaveInventoryTerminalReq, SaveInventoryTerminalRes> { }

    public class SaveInventoryTerminal<T, R> : TransformOperationBase<T,R> 
        where T : SaveInventoryTerminalReq, new() where R : SaveInventoryTerminalRes, new()
    {
        /// <summary>
        /// Set at the start of Execute and read by AddInventoryTerminalHistory, so it holds the
        /// request's user only once Execute has run.
        /// </summary>
        private int UserId;
        protected override void ValidateRequest(T requestParameter)
        {
            if (requestParameter.InventoryTerminal == null)
            {
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }
        }

        protected override void BeforeExecute(T requestParameter, R responseParameter)
        {

            // Deletions skip the serial check entirely.
            if (!requestParameter.InventoryTerminal.IsDeleted)
            {
                string responseMsg = String.Empty;
                // Runs before Execute, so a reported serial conflict stops the request before any
                // transaction opens.
                bool serialCheck = InventoryTerminalDBHelper.CheckInventoryTerminalExist(requestParameter.InventoryTerminal.Id, requestParameter.InventoryTerminal.SerialNumber);

                if (serialCheck)
                    responseMsg = TerminalConstants.TerminalSerialAlreadyExist;
                // With a single possible message, the trim only strips leading or trailing commas
                // from the constant; an empty message is unchanged.
                responseMsg = responseMsg.Trim(',');

                if (serialCheck)
                    throw new SOLRANEXBusinessException(responseMsg);

            }
        }

        protected override void Execute(T requestParameter, R responseParameter)
        {
            InventoryTerminal inventoryTerminal = requestParameter.InventoryTerminal;
            UserId = requestParameter.UserId;

            if (inventoryTerminal.IsDeleted)
            {
                // Delete path: an inventory record still linked to a terminal node is refused
                // until that terminal is removed.
                if (inventoryTerminal.TerminalNodeId.HasValue)
                {
                    throw new SOLRANEXBusinessException(TerminalConstants.DeleteTerminalFirst);
                }
                // History rows are removed before the record is saved, and both commit only on
                // Complete. An exception leaves the scope uncompleted, so neither change is kept.
                using (TransactionScope transaction = new TransactionScope())
                {
                    var inventoryTerminalHistories = InventoryTerminalHistoryDBHelper.GetAllInventoryTerminal_Histories(inventoryTerminal.Id);
                    if (inventoryTerminalHistories != null && inventoryTerminalHistories.Any())
                    {
                        inventoryTerminalHistories.ForEach(p => InventoryTerminalHistoryDBHelper.DeleteObject(p));
                    }
                    // The deletion is persisted through the same save helper, with IsDeleted
                    // carried on the object.
                    InventoryTerminalDBHelper.SaveInventoryTerminal(inventoryTerminal);
                    transaction.Complete();
                }

            }
            else
            {
                // Looks up the stored record by the incoming id. A null result sends the request
                // down the insert path.
                var terminal = InventoryTerminalDBHelper.GetInventoryTerminal(inventoryTerminal.Id);
                if (inventoryTerminal != null && terminal != null)
                {
                    // Blocked status transitions: Deployed straight to Deleted, and Deleted to any
                    // other status.
                    if (terminal.StatusId == (int)InventoryItemStatusType.Deployed && inventoryTerminal.StatusId == (int)InventoryItemStatusType.Deleted)
                    {
                        throw new SOLRANEXBusinessException(TerminalConstants.ActiveTerminalFirst);
                    }
                    if (terminal.StatusId == (int)InventoryItemStatusType.Deleted && inventoryTerminal.StatusId != (int)InventoryItemStatusType.Deleted)
                    {
                        throw new SOLRANEXBusinessException(TerminalConstants.DeleteTerminalFirst);
                    }
                    // A Deployed record keeps the node link stored in the database, replacing
                    // whatever the request sent. Any other status clears DeployDate.
                    if (inventoryTerminal.StatusId == (int)InventoryItemStatusType.Deployed)
                        inventoryTerminal.TerminalNodeId = terminal.TerminalNodeId;
                    else
                        inventoryTerminal.DeployDate = null;
                    using (TransactionScope transaction = new TransactionScope())
                    {
                        // History is computed against the stored record before the save, inside
                        // the same transaction.
                        SaveTerminalHistory(terminal, inventoryTerminal);
                        InventoryTerminalDBHelper.SaveInventoryTerminal(inventoryTerminal);
                        transaction.Complete();
                    }
                }
                else
                {
                    // The insert path writes no history rows.
                    using (TransactionScope transaction = new TransactionScope())
                    {
                        int terminalId = InventoryTerminalDBHelper.SaveInventoryTerminal(inventoryTerminal);
                        transaction.Complete();
                    }
                }
            }

        }

        /// <summary>
        /// Compares the stored and incoming records field by field and writes one history row per
        /// changed field. Each row notes old and new values through the FromTo format and is tagged
        /// with the new status.
        /// </summary>
        private void SaveTerminalHistory(InventoryTerminal oldTerminal, InventoryTerminal newTerminal)
        {
            if (oldTerminal != null && newTerminal != null)
            {
                if (oldTerminal.SerialNumber != newTerminal.SerialNumber)
                {
                    string fromTo = string.Format(InventoryTerminalHistoryConstants.FromTo, oldTerminal.SerialNumber, newTerminal.SerialNumber);
                    AddInventoryTerminalHistory(oldTerminal.Id, InventoryTerminalHistoryConstants.SerialNumber, fromTo, newTerminal.StatusId);
                }
                if (oldTerminal.TerminalTypeId != newTerminal.TerminalTypeId)
                {
                    // Enum casts give the member name; an id with no matching member formats as
                    // its number.
                    string newTerminalType = ((TerminalTypes)newTerminal.TerminalTypeId).ToString();
                    string oldTerminalType = ((TerminalTypes)oldTerminal.TerminalTypeId).ToString();
                    string fromTo = string.Format(InventoryTerminalHistoryConstants.FromTo, oldTerminalType, newTerminalType);
                    AddInventoryTerminalHistory(oldTerminal.Id, InventoryTerminalHistoryConstants.TerminalType, fromTo, newTerminal.StatusId);
                }

                if (oldTerminal.BankId != newTerminal.BankId)
                {
                    // A missing bank id shows as "Empty", and an id whose bank is not found shows
                    // as id text; for example, BankId 12 with no row gives "Id  12".
                    string newBank = "Empty";
                    string oldBank = "Empty";
                    if (newTerminal.BankId.HasValue)
                    {
                        var bank = BankDBHelper.GetBank(newTerminal.BankId.Value);
                        if (bank != null)
                        {
                            newBank = bank.Name;
                        }
                        else
                        {
                            newBank = string.Format("Id  {0}", newTerminal.BankId.Value);
                        }
                    }
                    if (oldTerminal.BankId.HasValue)
                    {
                        var bank = BankDBHelper.GetBank(oldTerminal.BankId.Value);
                        if (bank != null)
                        {
                            oldBank = bank.Name;
                        }
                        else
                        {
                            oldBank = string.Format("Id  {0}", oldTerminal.BankId.Value);
                        }
                    }

                    string fromTo = string.Format(InventoryTerminalHistoryConstants.FromTo, oldBank, newBank);
                    AddInventoryTerminalHistory(oldTerminal.Id, InventoryTerminalHistoryConstants.Bank, fromTo, newTerminal.StatusId);
                }
                // Models are shown by their TerminalModels enum name, or "Empty" when unset.
                if (oldTerminal.TerminalModelId != newTerminal.TerminalModelId)
                {
                    string newModel = "Empty";
                    string oldModel = "Empty";
                    if (newTerminal.TerminalModelId.HasValue)
                    {
                        newModel = ((TerminalModels)newTerminal.TerminalModelId.Value).ToString();
                    }
                    if (oldTerminal.TerminalModelId.HasValue)
                    {
                        oldModel = ((TerminalModels)oldTerminal.TerminalModelId.Value).ToString();
                    }
                    string fromTo = string.Format(InventoryTerminalHistoryConstants.FromTo, oldModel, newModel);
                    AddInventoryTerminalHistory(oldTerminal.Id, InventoryTerminalHistoryConstants.TerminalModel, fromTo, newTerminal.StatusId);
                }
                if (oldTerminal.StatusId != newTerminal.StatusId)
                {
                    string newStatus = ((InventoryItemStatusType)newTerminal.StatusId).ToString();
                    string oldStatus = ((InventoryItemStatusType)oldTerminal.StatusId).ToString();
                    string fromTo = string.Format(InventoryTerminalHistoryConstants.FromTo, oldStatus, newStatus);
                    AddInventoryTerminalHistory(oldTerminal.Id, InventoryTerminalHistoryConstants.TerminalStatus, fromTo, newTerminal.StatusId);
                }
                if (oldTerminal.PurchasedDate != newTerminal.PurchasedDate)
                {
                    string fromTo = string.Format(InventoryTerminalHistoryConstants.FromTo, oldTerminal.PurchasedDate, newTerminal.PurchasedDate);
                    AddInventoryTerminalHistory(oldTerminal.Id, InventoryTerminalHistoryConstants.TerminalPurchasedDate, fromTo, newTerminal.StatusId);
                }
                // Because Execute clears DeployDate for any status other than Deployed, moving a
                // deployed record to another status logs a change whose new value formats as
                // empty.
                if (oldTerminal.DeployDate != newTerminal.DeployDate)
                {
                    string fromTo = string.Format(InventoryTerminalHistoryConstants.FromTo, oldTerminal.DeployDate, newTerminal.DeployDate);
                    AddInventoryTerminalHistory(oldTerminal.Id, InventoryTerminalHistoryConstants.TerminalDeployDate, fromTo, newTerminal.StatusId);
                }
            }
        }

        /// <summary>
        /// Builds and saves one history row, stamped with the local current time and the UserId
        /// field.
        /// </summary>
        private void AddInventoryTerminalHistory(int inventoryId, string action, string note,int statusId)
        {
            InventoryTerminalHistory inventoryTerminalHistory = new InventoryTerminalHistory();
            inventoryTerminalHistory.InventoryId = inventoryId;
            inventoryTerminalHistory.Action = action;
            inventoryTerminalHistory.Notes = note;
            inventoryTerminalHistory.ActionDate = DateTime.Now;
            inventoryTerminalHistory.UserId = UserId;
            inventoryTerminalHistory.TerminalStatusId = statusId;
            InventoryTerminalHistoryDBHelper.SaveInventoryTerminal_History(inventoryTerminalHistory);
        }
    }
}
