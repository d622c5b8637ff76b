/*
 * Searches terminals by their update state for a template and returns the rows with a total count
 * plus counts of updated and not-updated terminals for the same template id. The search and both
 * count lookups run one after another and each writes its own response fields.
 */
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;
using System.Linq;

namespace SOLRANEX.TerminalManagement
{
    public class SearchUpdateTerminalState : SearchUpdateTerminalState<SearchUpdateTerminalStateReq, SearchUpdateTerminalStateRes>
    {

    }
    public class SearchUpdateTerminalState<T, R>: TransformOperationBase<T, R> where T : SearchUpdateTerminalStateReq, new() where R : SearchUpdateTerminalStateRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            responseParameter.Terminals = TerminalTemplateDBHelper.SearchUpdateTerminalState(requestParameter);
            if (responseParameter.Terminals != null && responseParameter.Terminals.Count > 0)
            {
                // TotalCount is read from the first row only; a null or empty result leaves
                // TotalCount at its default.
                var first = responseParameter.Terminals.First();
                responseParameter.TotalCount = first.TotalCount;
            }
            // Both count lookups pass 0 as the second argument and the template id; a null result
            // leaves the matching count at its default.
            var entityNotUpdatedCount = CountDBHelper.GetEntityCount(CountEntities.TerminalTemplateNotUpdated,0, requestParameter.TerminalTemplateId);
            if (entityNotUpdatedCount != null)
            {
                responseParameter.NotUpdatedCount = entityNotUpdatedCount.Count;
            }
            var entityUpdatedCount = CountDBHelper.GetEntityCount(CountEntities.TerminalTemplateUpdated,0, requestParameter.TerminalTemplateId);
            if (entityUpdatedCount != null)
            {
                responseParameter.UpdatedCount = entityUpdatedCount.Count;
            }
           
            // Success is set even when the search and counts found nothing.
            responseParameter.Success = SuccessEnum.Success;
        }
    }
}
