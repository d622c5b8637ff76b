/*
 * Returns a list of inventory terminals: either the ones that can be deployed for a given merchant
 * or the full inventory. The response is always marked successful.
 */
using Framework.Core;
using SOLRANEX.DBHelper;
using Common.Message.TerminalMessages;
using Framework.Definitions;
using Common.Constants;
using Common.Exceptions;
namespace SOLRANEX.TerminalManagement
{
    public class FetchAllInventoryTerminal : FetchAllInventoryTerminal<FetchAllInventoryTerminalReq, FetchAllInventoryTerminalRes> { }
    public class FetchAllInventoryTerminal<T, R> : TransformOperationBase<T, R>
        where T : FetchAllInventoryTerminalReq, new() where R : FetchAllInventoryTerminalRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            // The deploy flag alone picks the query. MerchantRefId is read only on the deploy
            // path, and no other request field is used.
            if (requestParameter.IsForDeploy)
            {
                responseParameter.InventoryTerminals = InventoryTerminalDBHelper.GetTerminalsForDeploy(requestParameter.MerchantRefId);
            }
            else
            {
                responseParameter.InventoryTerminals = InventoryTerminalDBHelper.GetInventoryTerminals();
            }
            responseParameter.Success = SuccessEnum.True;
        }
    }
}
