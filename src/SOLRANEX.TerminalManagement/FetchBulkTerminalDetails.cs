/*
 * Reads bulk terminal detail rows, either the single row with a given Id or every row under a bulk
 * terminal master, and returns them with a success flag. ValidateRequest rejects a request that
 * gives neither key, and Execute picks which key to query.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class FetchBulkTerminalDetails : FetchBulkTerminalDetails<FetchBulkTerminalDetailsReq, FetchBulkTerminalDetailsRes>
    {

    }

    /// <summary>
    /// fetch the details of the terminal 
    /// </summary>
    /// <typeparam name="T">termina details request</typeparam>
    /// <typeparam name="R">termina details response</typeparam>
    public class FetchBulkTerminalDetails<T, R> : TransformOperationBase<T, R> where T : FetchBulkTerminalDetailsReq, new()
                                                                                               where R : FetchBulkTerminalDetailsRes, new()
    {
        protected override void ValidateRequest(T requestParameter)
        {
            // Only the case where both keys are zero is rejected. A negative value passes here and
            // then matches neither branch in Execute.
            if (requestParameter.Id == 0 && requestParameter.BulkTerminalMasterId == 0)
            {
                throw new SOLRANEXBusinessException(MwServerConstants.InvalidRequest);
            }
        }

        protected override void Execute(T requestParameter, R responseParameter)
        {
            // Id wins when both are set: Id 5 with master 9 queries row 5 only. If neither is
            // positive, the list stays unset but the response is still Successful.
            if (requestParameter.Id > 0)
            {
                responseParameter.BulkTerminalDetails = BulkTerminalDetailsDBHelper.GetBulkTerminalDetails(requestParameter.Id, null);
            }
            else if (requestParameter.BulkTerminalMasterId > 0)
            {
                responseParameter.BulkTerminalDetails = BulkTerminalDetailsDBHelper.GetBulkTerminalDetails(null, requestParameter.BulkTerminalMasterId);
            }

            responseParameter.Success = Framework.Definitions.SuccessEnum.Successful;
        }
    }
}
