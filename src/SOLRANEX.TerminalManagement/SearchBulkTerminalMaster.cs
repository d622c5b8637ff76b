/*
 * Runs a bulk terminal master search by handing the whole request to BulkTerminalMasterDBHelper,
 * then returns the matching rows and a total count.
 */
using System.Linq;

using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;
using Framework.Definitions;

namespace SOLRANEX.TerminalManagement
{
    public class SearchBulkTerminalMaster : SearchBulkTerminalMaster<SearchBulkTerminalMasterReq, SearchBulkTerminalMasterRes>
    {
    }

    public class SearchBulkTerminalMaster<T, R> : TransformOperationBase<T, R>
        where T : SearchBulkTerminalMasterReq, new()
        where R : SearchBulkTerminalMasterRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            int totalCount = 0;

            responseParameter.BulkTerminalMasters = BulkTerminalMasterDBHelper.SearchBulkTerminalMaster(requestParameter);

            // The total is read from the first row's TotalCount rather than from counting the
            // returned list; an empty result leaves it at 0.
            if (responseParameter.BulkTerminalMasters.Count > 0)
            {
                totalCount = responseParameter.BulkTerminalMasters.First().TotalCount;
            }

            responseParameter.TotalCount = totalCount;

            responseParameter.Success = Framework.Definitions.SuccessEnum.Success;
        }
    }
}
