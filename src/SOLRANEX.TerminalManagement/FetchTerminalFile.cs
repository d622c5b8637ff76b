/*
 * Returns one stored terminal file. Execute passes the request's file, node, configuration and
 * template ids to TerminalFilesDBHelper.GetTerminalFile, puts the result in the response, and
 * marks the response successful.
 */
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Common.Constants;
using Common.Message;
using Common.Exceptions;
using Framework.Core;
using SOLRANEX.DBHelper;
using Framework.Definitions;

namespace SOLRANEX.TerminalManagement
{
    public class FetchTerminalFile : FetchTerminalFile<FetchTerminalFileReq, FetchTerminalFileRes>
    {
    }

    public class FetchTerminalFile<T, R> : TransformOperationBase<T, R>
        where T : FetchTerminalFileReq, new()
        where R : FetchTerminalFileRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            responseParameter.File = TerminalFilesDBHelper.GetTerminalFile(requestParameter.FileId, requestParameter.NodeId,
                requestParameter.ConfigId, requestParameter.TemplateId);

            // Success is set whenever the lookup returns without throwing, and File itself is not
            // checked here.
            responseParameter.Success = SuccessEnum.Successful;
        }
    }
}
