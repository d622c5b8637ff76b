/*
 * Looks up the web terminal attached to a QR node id and returns it with its bank id. A missing
 * terminal is not treated as an error.
 */
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class FetchWebTerminalByQRNode : FetchWebTerminalByQRNode<FetchTerminalReq, FetchTerminalRes>
    {

    }

    /// <summary>
    /// fetch the web terminal by qr-node
    /// </summary>
    /// <typeparam name="T">FetchTerminalReq</typeparam>
    /// <typeparam name="R">FetchTerminalRes</typeparam>
    public class FetchWebTerminalByQRNode<T, R> : TransformOperationBase<T, R> where T : FetchTerminalReq, new()
                                                                               where R : FetchTerminalRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {

            responseParameter.Terminal = TerminalDBHelper.GetWebTerminalByQRNode(requestParameter.NodeId);
            // When no terminal matches, Terminal stays null, BankId keeps its default and the
            // response is still marked Successful.
            if (responseParameter.Terminal != null)
            {
                responseParameter.BankId = responseParameter.Terminal.BankId;
            }
            responseParameter.Success = SuccessEnum.Successful;
        }
    }
}
