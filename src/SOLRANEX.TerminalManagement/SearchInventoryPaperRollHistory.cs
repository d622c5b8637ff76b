/*
 * Runs the paper-roll history search with the request as filter and returns the rows, taking
 * TotalCount from the first row or 0 when there are none. Success is set whenever the search
 * returns without throwing.
 */
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;
using System.Linq;
using Common.Constants;
using Common.Exceptions;
using Newtonsoft.Json;

namespace SOLRANEX.TerminalManagement
{
    public class SearchInventoryPaperRollHistory : SearchInventoryPaperRollHistory<SearchInventoryPaperRollHistoryReq, SearchInventoryPaperRollHistoryRes>
    {
    }

    public class SearchInventoryPaperRollHistory<T, R> : TransformOperationBase<T, R>
       where T : SearchInventoryPaperRollHistoryReq, new()
       where R : SearchInventoryPaperRollHistoryRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            int totalCount = 0;

            responseParameter.InventoryPaperRollHistoryList = InventoryItems_PaperRollHistoryDBHelper.SearchInventoryPaperRollHistory(requestParameter);
            // Count is read without a null check, so the search helper has to return a list, empty
            // when nothing matches.
            if (responseParameter.InventoryPaperRollHistoryList.Count > 0)
            {
                totalCount = responseParameter.InventoryPaperRollHistoryList.First().TotalCount;
            }

            responseParameter.TotalCount = totalCount;
            responseParameter.Success = SuccessEnum.Success;
        }
    }
}
