/*
 * Runs a search over bulk terminal detail rows, attaches the parent master record and reports the
 * total match count. The whole request is handed to the database helper, which applies whatever
 * criteria it carries.
 */
using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;
using Framework.Definitions;
using System.Linq;


namespace SOLRANEX.TerminalManagement
{
    public class SearchBulkTerminalDetails : SearchBulkTerminalDetails<SearchBulkTerminalDetailsReq, SearchBulkTerminalDetailsRes>
    {

    }

    /// <summary>
    /// search bulk terminal details
    /// </summary>
    /// <typeparam name="T">SearchBulkTerminalDetailsReq</typeparam>
    /// <typeparam name="R">SearchBulkTerminalDetailsRes</typeparam>
    public class SearchBulkTerminalDetails<T, R> : TransformOperationBase<T, R> where T : SearchBulkTerminalDetailsReq, new()
                                                                               where R : SearchBulkTerminalDetailsRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            int totalCount = 0;
            responseParameter.BulkTerminalDetails = BulkTerminalDetailsDBHelper.SearchBulkTerminalDetails(requestParameter);
            // The master is loaded by BulkTerminalMasterId whether or not any detail rows matched.
            responseParameter.BulkTerminalMaster = BulkTerminalMasterDBHelper.GetBulkTerminalMaster(requestParameter.BulkTerminalMasterId);
            // The total is read from the TotalCount carried on the first returned row. An empty
            // result leaves it at 0.
            if (responseParameter.BulkTerminalDetails.Count > 0)
            {
                totalCount = responseParameter.BulkTerminalDetails.First().TotalCount;
            }
            responseParameter.TotalCount = totalCount;
            responseParameter.Success = SuccessEnum.Successful;

        }
    }
}
