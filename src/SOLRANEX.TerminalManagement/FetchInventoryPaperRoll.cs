/*
 * Looks up one inventory paper-roll record by the request's InventoryId, returns it in
 * InventPaperRoll, and sets Success whatever the lookup returns. The non-generic class only fixes
 * the request and response types.
 */
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class FetchInventoryPaperRoll : FetchInventoryPaperRoll<FetchInventoryPaperRollReq, FetchInventoryPaperRollRes>
    {
    }
    public class FetchInventoryPaperRoll<T, R> : TransformOperationBase<T, R>
      where T : FetchInventoryPaperRollReq, new()
      where R : FetchInventoryPaperRollRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            responseParameter.InventPaperRoll= InventoryItems_PaperRollDBHelper.GetInventoryItems_PaperRoll(requestParameter.InventoryId);
            responseParameter.Success = SuccessEnum.Success;
        }
    }
}
