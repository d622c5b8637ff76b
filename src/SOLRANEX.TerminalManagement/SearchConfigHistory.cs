/*
 * Searches configuration change history and returns the matching audit actions. Execute hands the
 * whole request to AuditConfigurationChangeActionDBHelper.SearchConfigHistory and takes the
 * overall count from the first returned row's TotalCount.
 */
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Common.Constants;
using Common.Message;
using Common.Exceptions;
using Framework.Core;
using SOLRANEX.DBHelper;
using Framework.Definitions;
using System.Linq;

namespace SOLRANEX.TerminalManagement
{
    public class SearchConfigHistory : SearchConfigHistory<SearchConfigHistoryReq, SearchConfigHistoryRes>
    {
    }

    public class SearchConfigHistory<T, R> : TransformOperationBase<T, R>
        where T : SearchConfigHistoryReq, new()
        where R : SearchConfigHistoryRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            responseParameter.ChangeActions = AuditConfigurationChangeActionDBHelper.SearchConfigHistory(requestParameter);

            // On a null or empty result TotalCount keeps its default, and the response is still
            // marked successful.
            if (responseParameter.ChangeActions != null && responseParameter.ChangeActions.Count > 0)
            {
                var configChangeAction = responseParameter.ChangeActions.First();
                responseParameter.TotalCount = configChangeAction.TotalCount;
            }

            responseParameter.Success = SuccessEnum.Successful;
        }
    }
}
