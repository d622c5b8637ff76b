/*
 * Searches inventory SIM cards with the request's filters and can also produce a CSV report of the
 * matches. Execute runs the search on a worker task. For a normal search it waits, so the response
 * holds the cards and TotalCount on return. For an export it returns at once, and the task then
 * calls the inherited export step; GetExportFile builds the CSV text from the cards found.
 */
using Common.Message.TerminalMessages.InventorySimCard;
using Framework.Core;
using Framework.Manager;
using SOLRANEX.DBHelper;
using SOLRANEX.Utilities;
using System.Linq;
using System.Text;
using System.Threading.Tasks;


namespace SOLRANEX.TerminalManagement
{
    public class SearchInventorySimCard : SearchInventorySimCard<SearchInventorySimCardReq, SearchInventorySimCardRes>
    {

    }
    public class SearchInventorySimCard<T, R> : TransformOperationBase<T, R>
        where T : SearchInventorySimCardReq, new()
        where R : SearchInventorySimCardRes, new()
    {
        public override string ReportFileName => "InventorySimCardReport";
        protected override void Execute(T requestParameter, R responseParameter)
        {
            Task task = Task.Run(() =>
            {
                var totalCount = 0;

                responseParameter.InventorySimCards = InventorySIMCardDBHelper.SearchInventorySimCard(requestParameter);

                if (responseParameter.InventorySimCards.Count > 0)
                {
                    // The total is read from the first returned row; an empty result leaves it at
                    // 0.
                    totalCount = responseParameter.InventorySimCards.First().TotalCount;
                }

                responseParameter.TotalCount = totalCount;

                if (requestParameter.IsForExport)
                {
                    CallGetAndSaveExportFile(requestParameter, responseParameter);
                }
            });
            // Only a plain search blocks until the task ends; an export request returns before the
            // search has finished.
            if (!requestParameter.IsForExport)
            {
                task.Wait();
            }
            else
            {
                // Nothing waits on an export task, so a fault surfaces only through this logging
                // continuation, and the response still reports success.
                task.ContinueWith(t => LogManager.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
            responseParameter.Success = Framework.Definitions.SuccessEnum.Success;
        }
        public override StringBuilder GetExportFile(T requestParameter, R responseParameter)
        {

            var list = responseParameter.InventorySimCards.Select(s => new { s.Id, s.SerialNumber, s.PurchasedDate, s.StatusName, s.Operator, s.DeployDate, s.TerminalId });
            StringBuilder sb = new StringBuilder();
            // The header names the seven columns in the same order as the format string below.
            sb.AppendLine("Id,SerialNumber,Purchased_Date,Status,Operator,Deploy_Date,Terminal");
            if (list.Any())
            {
                if (list.ToList().Count > 0)
                {
                    foreach (var item in list)
                    {
                        // Only the serial number and the operator pass through
                        // UnicodeSpecialCharacters; the other values are written with their
                        // default string form.
                        sb.AppendLine(string.Format("{0},{1},{2},{3},{4},{5},{6}",
                           item.Id, item.SerialNumber.UnicodeSpecialCharacters(), item.PurchasedDate, item.StatusName, item.Operator.UnicodeSpecialCharacters(), item.DeployDate, item.TerminalId));
                    }
                }
            }

            return sb;
        }
    }
}
