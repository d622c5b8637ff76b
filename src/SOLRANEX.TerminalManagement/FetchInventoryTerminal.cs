/*
 * Fetches one inventory terminal, looked up either by its own id or by the terminal node it is
 * linked to. ValidateRequest runs first and rejects requests that carry neither key; Execute then
 * picks the lookup.
 */
using Common.Constants;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;
namespace SOLRANEX.TerminalManagement
{
    public class FetchInventoryTerminal : FetchInventoryTerminal<FetchInventoryTerminalReq, FetchInventoryTerminalRes> { }
   public class FetchInventoryTerminal<T, R> : TransformOperationBase<T, R>
         where T : FetchInventoryTerminalReq, new() where R : FetchInventoryTerminalRes, new()
    {
        protected override void ValidateRequest(T requestParameter)
        {
            // Both keys at zero leaves nothing to look up. A negative value passes this check but
            // matches no branch in Execute, so InventoryTerminal is left unset.
            if (requestParameter.Id == 0 && requestParameter.TerminalNodeId ==0)
            {
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }
        }

        protected override void Execute(T requestParameter, R responseParameter)
        {
            // Id takes precedence when both Id and TerminalNodeId are given.
            if (requestParameter.Id > 0)
            {
                responseParameter.InventoryTerminal = InventoryTerminalDBHelper.GetInventoryTerminal(requestParameter.Id);
            }
            else if(requestParameter.TerminalNodeId > 0)
            {
                responseParameter.InventoryTerminal = InventoryTerminalDBHelper.GetInventoryTerminalByNodeId(requestParameter.TerminalNodeId);
            }

            // When an inventory terminal is found, WebTerminal in the response is cleared. When
            // nothing is found, the response still reports success with InventoryTerminal null.
            if (responseParameter.InventoryTerminal != null)
            {
                responseParameter.WebTerminal = null;
            }
            responseParameter.Success = SuccessEnum.True;
        }
    }
}
