/*
 * Saves one inventory SIM card sent in the request. ValidateRequest rejects a request that carries
 * no card, and Execute clears the terminal link of a card flagged deleted before handing it to the
 * database helper.
 */
using Common.Constants;
using Common.Exceptions;
using Common.Message.TerminalMessages.InventorySimCard;
using Framework.Core;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class SaveInventorySimCard : SaveInventorySimCard<SaveInventorySimCardReq, SaveInventorySimCardRes>
    {

    }
    public class SaveInventorySimCard<T, R> : TransformOperationBase<T, R>
        where T : SaveInventorySimCardReq, new()
        where R : SaveInventorySimCardRes, new()
    {
        protected override void ValidateRequest(T requestParameter)
        {
            if (requestParameter.InventSimCard == null)
            {
                // Execute reads InventSimCard without its own null check, so it relies on this
                // guard.
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }
        }
        protected override void Execute(T requestParameter, R responseParameter)
        {

            // The card object in the request is changed in place, so the deletion and the cleared
            // terminal link are written in the same save.
            if (requestParameter.InventSimCard.IsDeleted)
            {
                requestParameter.InventSimCard.TerminalNodeId = null;
            }

            InventorySIMCardDBHelper.SaveInventorySIMCard(requestParameter.InventSimCard);
            responseParameter.Success = Framework.Definitions.SuccessEnum.Success;
        }
    }
}
