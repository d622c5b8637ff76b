/*
 * Searches terminal templates. Execute hands the whole request to
 * TerminalTemplateDBHelper.SearchTerminalTemplate, stores the returned list, and copies the
 * overall count from the first template's TotalCount.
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
    public class SearchTerminalTemplate : SearchTerminalTemplate<SearchTerminalTemplateReq, SearchTerminalTemplateRes>
    {
    }

    public class SearchTerminalTemplate<T, R> : TransformOperationBase<T, R>
        where T : SearchTerminalTemplateReq, new()
        where R : SearchTerminalTemplateRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            responseParameter.TerminalTemplates = TerminalTemplateDBHelper.SearchTerminalTemplate(requestParameter);

            // When no templates come back, TotalCount keeps its default, and Success is still set
            // below.
            if (responseParameter.TerminalTemplates != null && responseParameter.TerminalTemplates.Count > 0)
            {
                var terminalTemplate = responseParameter.TerminalTemplates.First();
                responseParameter.TotalCount = terminalTemplate.TotalCount;
            }

            responseParameter.Success = SuccessEnum.Successful;
        }
    }
}
