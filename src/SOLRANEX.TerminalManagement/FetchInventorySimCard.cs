/*
 * Looks up one inventory SIM card by the request's InventoryId and returns it in the response; the
 * non-generic class binds the concrete message types.
 */
using Common.Message.TerminalMessages.InventorySimCard;
using Framework.Core;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class FetchInventorySimCard : FetchInventorySimCard<FetchInventorySimCardReq, FetchInventorySimCardRes>
    {

    }
    public class FetchInventorySimCard<T, R> : TransformOperationBase<T, R>
        where T : FetchInventorySimCardReq, new()
        where R : FetchInventorySimCardRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            responseParameter.InventSimCard = InventorySIMCardDBHelper.GetInventorySIMCard(requestParameter.InventoryId);
            // Success is set whatever the lookup returned, so the caller has to judge the result
            // from InventSimCard itself.
            responseParameter.Success = Framework.Definitions.SuccessEnum.Success;
        }
    }
}
