/*
 * Saves an inventory paper-roll record and, unless the record is flagged deleted, appends a
 * history entry with the added or deducted quantity, a reason, a transaction type and the acting
 * user. A deleted record instead has its history removed and gets no new entry.
 */
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;
using System;

namespace SOLRANEX.TerminalManagement
{
    public class SaveInventoryPaperRoll : SaveInventoryPaperRoll<SaveInventoryPaperRollReq, SaveInventoryPaperRollRes>
    {
    }
    public class SaveInventoryPaperRoll<T, R> : TransformOperationBase<T, R>
       where T : SaveInventoryPaperRollReq, new()
       where R : SaveInventoryPaperRollRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {            
            // The roll is saved before any history work, and the id it returns, cast to int,
            // becomes the history row's Inventory_PaperRoll_Id.
            long id = InventoryItems_PaperRollDBHelper.SaveInventoryItems_PaperRoll(requestParameter.InventPaperRoll);

            if (requestParameter.InventPaperRoll.IsDeleted)
            {
                // For a deleted roll, the history is removed by the request's Id and no new entry
                // is written.
                InventoryItems_PaperRollHistoryDBHelper.DeleteByInventoryPaperRollId(0, requestParameter.InventPaperRoll.Id);
                responseParameter.Success = SuccessEnum.Success;
                return;
            }

            string reason;
            string trxType = requestParameter.TrxType;           
            // Reason is HistoryReason when given; otherwise a positive Id gives "Edit" and any
            // other Id gives "Add", and a blank TrxType defaults to the same word. For example, Id
            // 0 with no reason and no TrxType records "Add" for both; with a HistoryReason,
            // TrxType is kept as sent, even if blank.
            if (!String.IsNullOrWhiteSpace(requestParameter.HistoryReason))                
                reason = requestParameter.HistoryReason;            
            else
            {
                if (requestParameter.InventPaperRoll.Id > 0)
                {
                    reason = "Edit";
                    trxType = !String.IsNullOrWhiteSpace(trxType) ? trxType : "Edit";
                }
                else
                {
                    reason = "Add";
                    trxType =!String.IsNullOrWhiteSpace(trxType)? trxType:"Add" ;
                }
            }            

            InventoryItemsPaperRollHistory inventHistory = new InventoryItemsPaperRollHistory
            {
                Inventory_PaperRoll_Id = (int)id,
                Qty = requestParameter.AddedDeductedQty,
                Reason = reason,
                ActionDate = DateTime.Now,
                TrxType= trxType,
                UserId=requestParameter.UserId
            };
            InventoryItems_PaperRollHistoryDBHelper.SaveInventoryItems_PaperRollHistory(inventHistory);
            responseParameter.Success = SuccessEnum.Success;
        }
    }
}
