/*
 * Returns every terminal type: Execute passes the request's InvetoryAllowed flag to
 * TerminalTypeDBHelper.GetAllTerminalTypes, stores the returned list on the response and marks it
 * successful.
 */
using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class FetchAllTerminalType : FetchAllTerminalType<FetchAllTerminalTypeReq, FetchAllTerminalTypeRes>
    {
    }

    public class FetchAllTerminalType<T, R> : TransformOperationBase<T, R>
        where T : FetchAllTerminalTypeReq, new()
        where R : FetchAllTerminalTypeRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            // The flag is forwarded unchanged; whatever filtering it implies happens inside the
            // helper.
            responseParameter.TerminalTypes = TerminalTypeDBHelper.GetAllTerminalTypes(requestParameter.InvetoryAllowed);
            
            responseParameter.Success = Framework.Definitions.SuccessEnum.Success;
        }
    }
}
