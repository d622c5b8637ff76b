/*
 * Returns every inventory paper-roll record in InventoryPaperRolls and sets Success; no field of
 * the request is read. The non-generic class only fixes the request and response types.
 */
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class FetchAllInventoryPaperRoll : FetchAllInventoryPaperRoll<FetchAllInventoryPaperRollReq, FetchAllInventoryPaperRollRes>
    {
    }
    public class FetchAllInventoryPaperRoll<T, R> : TransformOperationBase<T, R>
       where T : FetchAllInventoryPaperRollReq, new()
       where R : FetchAllInventoryPaperRollRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            responseParameter.InventoryPaperRolls = InventoryItems_PaperRollDBHelper.GetAllInventoryItems_PaperRolls();
            responseParameter.Success = SuccessEnum.Success;
        }
    }
}
