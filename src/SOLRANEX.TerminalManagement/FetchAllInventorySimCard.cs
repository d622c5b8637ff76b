/*
 * Returns all inventory SIM cards by copying the database helper's list into the response and
 * marking it successful; the non-generic class fixes the request and response message types.
 */
using Common.Message.TerminalMessages.InventorySimCard;
using Framework.Core;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class FetchAllInventorySimCard : FetchAllInventorySimCard<FetchAllInventorySimCardReq, FetchAllInventorySimCardRes>
    {

    }
    /// <summary>
    /// The type constraints let a subclass use message types derived from these ones while reusing
    /// the same Execute.
    /// </summary>
    public class FetchAllInventorySimCard<T, R> : TransformOperationBase<T, R>
        where T : FetchAllInventorySimCardReq, new()
        where R : FetchAllInventorySimCardRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            responseParameter.InventorySimCards = InventorySIMCardDBHelper.GetAllInventorySIMCards();
            responseParameter.Success = Framework.Definitions.SuccessEnum.Success;
        }
    }
}
