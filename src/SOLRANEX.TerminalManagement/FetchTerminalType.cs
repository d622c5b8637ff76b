/*
 * Looks up one terminal type by the request's Id and passes the InvetoryAllowed flag to
 * TerminalTypeDBHelper.GetTerminalType. The result goes on the response, and Success is set even
 * when the helper returns null.
 */
using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class FetchTerminalType : FetchTerminalType<FetchTerminalTypeReq, FetchTerminalTypeRes>
    {
    }

    public class FetchTerminalType<T, R> : TransformOperationBase<T, R>
        where T : FetchTerminalTypeReq, new()
        where R : FetchTerminalTypeRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            responseParameter.TerminalType = TerminalTypeDBHelper.GetTerminalType(requestParameter.Id, requestParameter.InvetoryAllowed);

            responseParameter.Success = Framework.Definitions.SuccessEnum.Success;
        }
    }
}
