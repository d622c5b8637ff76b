/*
 * Loads a list of terminals filtered by at most one criterion, picked in a fixed priority order
 * from the request fields. Success is reported however many rows come back.
 */
using Framework.Core;
using SOLRANEX.DBHelper;
using Common.Message.TerminalMessages;
using Framework.Definitions;

namespace SOLRANEX.TerminalManagement
{
    public class FetchAllTerminal : FetchAllTerminal<FetchAllTerminalReq, FetchAllTerminalRes> { }

    public class FetchAllTerminal<T, R> : TransformOperationBase<T, R>
    where T : FetchAllTerminalReq, new() where R : FetchAllTerminalRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            // Order matters here: an app version above zero wins over every other field. For
            // example, AppVersionId 3 with BankId 7 filters by version only.
            if (requestParameter.AppVersionId > 0)
            {
                responseParameter.Terminals = TerminalDBHelper.GetAllTerminalsByAppVersion(requestParameter.AppVersionId);
            }
            else if(requestParameter.BankId > 0 && !requestParameter.IsHardware.HasValue)
            {
                responseParameter.Terminals = TerminalDBHelper.GetAllTerminalsByBank(requestParameter.BankId);
            }
            else if (requestParameter.IsHardware.HasValue)
            {
                responseParameter.Terminals = TerminalDBHelper.GetAllTerminalsByBankAndInvetoryAllowed(requestParameter.BankId, requestParameter.IsHardware.Value);
            }
            else
            {
                responseParameter.Terminals = TerminalDBHelper.GetAllTerminals();
            }
            responseParameter.Success = SuccessEnum.True;
        }
    }
}
