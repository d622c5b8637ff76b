/*
 * Searches inventory terminals through the DB helper, copies the summary totals from the first
 * returned row onto the response, and can build a CSV export of the rows. Execute runs the search
 * on a background task: a plain search blocks until it ends, while an export request returns at
 * once and lets the task build and save the file later. GetExportFile reads the InventoryTerminals
 * list the search fills, so it must run after the search, as it does inside the task.
 */
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using SOLRANEX.Utilities;
using Framework.Core;
using Framework.Definitions;
using Framework.Manager;
using System.Linq;
using System.Threading.Tasks;

namespace SOLRANEX.TerminalManagement
{
    public class SearchInventoryTerminal : SearchInventoryTerminal<SearchInventoryTerminalReq, SearchInventoryTerminalRes> { }
    public class SearchInventoryTerminal<T, R> : TransformOperationBase<T, R> where T : SearchInventoryTerminalReq, new() where R : SearchInventoryTerminalRes, new()
    {
        //For Export File Name
        public override string ReportFileName => "InventoryTerminalReport";

        protected override void Execute(T requestParameter, R responseParameter)
        {
            // The search and the optional export share one task, so the export only starts once
            // the list is filled.
            Task task = Task.Run(() =>
            {
                responseParameter.InventoryTerminals = SOLRANEX.DBHelper.InventoryTerminalDBHelper.SearchInventoryTerminal(requestParameter);
                if (responseParameter.InventoryTerminals != null && responseParameter.InventoryTerminals.Count > 0)
                {
                    // Totals are read from the first row only; on a null or empty result they keep
                    // their defaults.
                    Common.DbPropertyLayer.SearchInventoryTerminal terminal = responseParameter.InventoryTerminals.First();
                    responseParameter.TotalCount = terminal.TotalCount;
                    responseParameter.TotalActive = terminal.TotalActive;
                    responseParameter.TotalStock = terminal.TotalStock;
                    responseParameter.TotalTerminatedLost = terminal.TotalTerminatedLost;
                    responseParameter.TotalInMaintainence = terminal.TotalInMaintainence;
                }
                if (requestParameter.IsForExport)
                {
                    CallGetAndSaveExportFile(requestParameter, responseParameter);
                }
            });
            // Export requests return without waiting, so Success below is set even if the search
            // or export later fails; such faults are only logged.
            if (requestParameter.IsForExport == false)
                task.Wait();
            else
                task.ContinueWith(t => LogManager.LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);

            responseParameter.Success = SuccessEnum.Success;
        }

        public override System.Text.StringBuilder GetExportFile(T requestParameter, R responseParameter)
        {
            // A missing deploy date becomes an empty column, so such a row ends in a trailing
            // comma.
            var inventoryTerminals = responseParameter.InventoryTerminals.Select(i => new
            {
                Id = i.Id,
                Serial_Number = i.SerialNumber.UnicodeSpecialCharacters(),
                Purchased_Date = i.PurchasedDate.ToString("dddd, MMMM d,yyyy h:mm:ss tt").UnicodeSpecialCharacters(),
                Status = i.Status,
                Terminal_Type = i.TerminalType,
                Deploy_Date = i.DeployDate == null ? "" : i.DeployDate.Value.ToString("dddd, MMMM d,yyyy h:mm:ss tt").UnicodeSpecialCharacters()
            });
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The header order must match the field order in the row line below.
            sb.AppendLine("Id,Serial_Number,Purchased_Date,Status,Terminal_Type,Deploy_Date");
            if (inventoryTerminals.Any())
            {
                if (inventoryTerminals.ToList().Count > 0)
                {
                    foreach (var item in inventoryTerminals)
                    {
                        sb.AppendLine($"{item.Id},{item.Serial_Number},{item.Purchased_Date},{item.Status},{item.Terminal_Type},{item.Deploy_Date}");
                    }
                }
            }
            return sb;
        }
    }
}
