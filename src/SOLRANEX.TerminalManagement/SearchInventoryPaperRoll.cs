/*
 * Runs the paper-roll search on a worker task and puts the rows and a total count in the response;
 * for export requests it also produces a CSV through the base class's export routine. Normal
 * searches wait for the task. Export requests return at once with Success set and leave the task
 * to finish on its own, logging any fault.
 */
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using Framework.Manager;
using SOLRANEX.DBHelper;
using SOLRANEX.Utilities;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SOLRANEX.TerminalManagement
{
    public class SearchInventoryPaperRoll : SearchInventoryPaperRoll<SearchInventoryPaperRollReq, SearchInventoryPaperRollRes>
    {
    }
    public class SearchInventoryPaperRoll<T, R> : TransformOperationBase<T, R>
       where T : SearchInventoryPaperRollReq, new()
       where R : SearchInventoryPaperRollRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            Task task = Task.Run(() =>
            {

                int totalCount = 0;

                responseParameter.InventoryPaperRolls = InventoryItems_PaperRollDBHelper.SearchInventoryPaperRoll(requestParameter);
                if (responseParameter.InventoryPaperRolls.Count > 0)
                {
                    // The total count is read from the first returned row; an empty result gives
                    // 0.
                    totalCount = responseParameter.InventoryPaperRolls.First().TotalCount;
                }

                responseParameter.TotalCount = totalCount;

                if (requestParameter.IsForExport)
                {
                    CallGetAndSaveExportFile(requestParameter, responseParameter);
                }

            });

            // Only non-export calls wait, so their response is filled before they return. For
            // exports the response may be returned before the rows are set, and an exception
            // inside the task is logged by the OnlyOnFaulted continuation instead of reaching the
            // caller.
            if (!requestParameter.IsForExport)
            {
                task.Wait();
            }
            else
            {
                task.ContinueWith(t => LogManager.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }


            responseParameter.Success = SuccessEnum.Success;
        }


        public override string ReportFileName
        {
            get { return "InventoryPaperRollReport"; }
        }


        /// <summary>
        /// Writes a header line and one comma-separated line per row. Only Location passes through
        /// UnicodeSpecialCharacters, and the Bank column holds the numeric BankId; an empty result
        /// gives the header alone.
        /// </summary>
        public override StringBuilder GetExportFile(T requestParameter, R responseParameter)
        {
            var inventPaperRolls = responseParameter.InventoryPaperRolls.
                Select(i => new 
                {
                    i.Id,
                    i.Location,
                    Bank = i.BankId,
                    i.Qty
                });
            StringBuilder sb=new StringBuilder();
            sb.AppendLine("Id,Location,Bank,Qty");
            if(inventPaperRolls.Any())
            {
                if (inventPaperRolls.ToList().Count > 0)
                {
                    foreach (var item in inventPaperRolls)
                    {
                        sb.AppendLine(string.Format("{0},{1},{2},{3}", item.Id, item.Location.UnicodeSpecialCharacters(),item.Bank,item.Qty));
                    }
                }
            }
            return sb;
        }

    }
}
