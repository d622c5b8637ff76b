/*
 * Checks that no terminal on another node already uses the given acquirer terminal id within the
 * bank, and raises InvalidTerminalAquirerId if one does.
 */
using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;
using Common.Constants;
using Common.Exceptions;

namespace SOLRANEX.TerminalManagement
{
    public class ValidateAcquirerTerminalId : ValidateAcquirerTerminalId<ValidateAcquirerTerminalIdReq, ValidateAcquirerTerminalIdRes>
    {
    }

    public class ValidateAcquirerTerminalId<T, R> : TransformOperationBase<T, R>
        where T : ValidateAcquirerTerminalIdReq, new()
        where R : ValidateAcquirerTerminalIdRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            // A null or empty id skips the lookup and succeeds. A match on the same NodeId is
            // accepted, so a terminal can keep its own id.
            if (!string.IsNullOrEmpty(requestParameter.AcquirerTerminalId))
            {
                var terminal = TerminalDBHelper.GetTerminalByAcquirerTerminalId(requestParameter.AcquirerTerminalId, requestParameter.BankId);
                if (terminal != null && terminal.NodeId != requestParameter.NodeId)
                {
                    throw new SOLRANEXBusinessException(MwServerConstants.InvalidTerminalAquirerId);
                }
            }

            responseParameter.Success = Framework.Definitions.SuccessEnum.Success;
        }
    }
}
