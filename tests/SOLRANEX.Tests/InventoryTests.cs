/*
 * Covers inventory of SIM cards, paper rolls and terminals: saving, fetching, searching, CSV
 * export, history rows and deletion. Saves go through the operations, while rows for edge cases
 * are inserted directly with Database.Insert. The IDs of saved rows are read back by serial or
 * location, because the save responses are not used for them. Exports are written asynchronously,
 * so WaitForExport polls the export folder for the report file before a test reads it.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Common.Message.TerminalMessages.InventorySimCard;
using Framework.Definitions;
using SOLRANEX.DBHelper;
using SOLRANEX.TerminalManagement;
using SOLRANEX.Utilities;
using Xunit;

namespace SOLRANEX.Tests
{
    [Collection("db")]
    public class InventoryTests
    {
        private readonly Database db;

        public InventoryTests(Database db)
        {
            this.db = db;
        }

        /// <summary>
        /// Polls Database.Folder/export up to 100 times at 100 ms (about ten seconds) for the first
        /// file named after the report with an underscore suffix and a .csv extension; the folder
        /// may not exist yet. After a match it waits another 100 ms so the writer can finish, then
        /// returns the text. If no file appears, it throws TimeoutException carrying the report
        /// name.
        /// </summary>
        public static string WaitForExport(string reportName)
        {
            string folder = Path.Combine(Database.Folder, "export");
            for (int i = 0; i < 100; i++)
            {
                string file = Directory.Exists(folder) ? Directory.GetFiles(folder, reportName + "_*.csv").FirstOrDefault() : null;
                if (file != null)
                {
                    Thread.Sleep(100);
                    return File.ReadAllText(file);
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(reportName);
        }

        [Fact]
        public void SimCards_SaveFetchSearchAndDeleteDropsTerminalLink()
        {
            // Status 3 must read back as InStock, and TerminalNodeId 5 is set so that deleting can
            // be seen to clear it.
            var card = new InventoryItems_SIMCard { SerialNumber = "SIM-77", Operator = "Vodafone", StatusId = 3, PurchasedDate = new DateTime(2026, 1, 2), TerminalNodeId = 5 };
            Assert.Equal(SuccessEnum.Success, new SaveInventorySimCard().ExecuteOperation(new SaveInventorySimCardReq { InventSimCard = card, CurrentUserId = db.UserId }).Success);
            // The save response is not used for the new ID, so it is looked up by serial.
            card.Id = DBManager.First<int>("SELECT Id FROM InventoryItems_SIMCard WHERE SerialNumber = 'SIM-77'");

            var fetched = new FetchInventorySimCard().ExecuteOperation(new FetchInventorySimCardReq { InventoryId = card.Id, CurrentUserId = db.UserId }).InventSimCard;
            var all = new FetchAllInventorySimCard().ExecuteOperation(new FetchAllInventorySimCardReq { CurrentUserId = db.UserId }).InventorySimCards;
            // Searching for SIM-7 matches SIM-77 by partial serial, with exactly one hit.
            var found = new SearchInventorySimCard().ExecuteOperation(new SearchInventorySimCardReq { SerialNumber = "SIM-7", CurrentUserId = db.UserId });
            Assert.Equal("Vodafone", fetched.Operator);
            Assert.Equal("InStock", fetched.StatusName);
            Assert.Contains(all, c => c.Id == card.Id);
            Assert.Equal(1, found.TotalCount);

            new SearchInventorySimCard().ExecuteOperation(new SearchInventorySimCardReq { IsForExport = true, CurrentUserId = db.UserId });
            // The exported row starts with the card's Id, followed by its serial.
            Assert.Contains(card.Id + ",SIM-77,", WaitForExport("InventorySimCardReport"));

            // Saving with IsDeleted clears the terminal link and the card no longer fetches;
            // First<int?> reads @Id from the card object.
            card.IsDeleted = true;
            new SaveInventorySimCard().ExecuteOperation(new SaveInventorySimCardReq { InventSimCard = card, CurrentUserId = db.UserId });
            Assert.Null(DBManager.First<int?>("SELECT TerminalNodeId FROM InventoryItems_SIMCard WHERE Id = @Id", card));
            Assert.Null(new FetchInventorySimCard().ExecuteOperation(new FetchInventorySimCardReq { InventoryId = card.Id, CurrentUserId = db.UserId }).InventSimCard);
        }

        [Fact]
        public void PaperRolls_HistoryForAddAndEditAndDeleteRemovesIt()
        {
            var roll = new InventoryItems_PaperRoll { Location = "Cairo, Store 1", BankId = 3, Qty = 10 };
            // A new roll saved with AddedDeductedQty 10 and no TrxType records an Add history row.
            new SaveInventoryPaperRoll().ExecuteOperation(new SaveInventoryPaperRollReq { InventPaperRoll = roll, AddedDeductedQty = 10, CurrentUserId = db.UserId });
            roll.Id = DBManager.First<int>("SELECT Id FROM InventoryItems_PaperRoll WHERE Location = @Location", roll);
            // The caller sets both the new total and the change: 10 minus 3 gives Qty 7, sent with
            // AddedDeductedQty -3 and TrxType Deduct.
            roll.Qty = 7;
            new SaveInventoryPaperRoll().ExecuteOperation(new SaveInventoryPaperRollReq { InventPaperRoll = roll, AddedDeductedQty = -3, TrxType = "Deduct", CurrentUserId = db.UserId });

            var history = new SearchInventoryPaperRollHistory().ExecuteOperation(new SearchInventoryPaperRollHistoryReq { InventoryPaperRollId = roll.Id, CurrentUserId = db.UserId });
            Assert.Equal(2, history.TotalCount);
            // History comes newest first as Reason/TrxType/Qty, with the update recorded as Edit,
            // and each row carries the acting user.
            Assert.Equal(new[] { "Edit/Deduct/-3", "Add/Add/10" }, history.InventoryPaperRollHistoryList.Select(h => h.Reason + "/" + h.TrxType + "/" + h.Qty));
            Assert.All(history.InventoryPaperRollHistoryList, h => Assert.Equal(db.UserId, h.UserId));
            Assert.Equal(7, new FetchInventoryPaperRoll().ExecuteOperation(new FetchInventoryPaperRollReq { InventoryId = roll.Id, CurrentUserId = db.UserId }).InventPaperRoll.Qty);
            Assert.Contains(new FetchAllInventoryPaperRoll().ExecuteOperation(new FetchAllInventoryPaperRollReq { CurrentUserId = db.UserId }).InventoryPaperRolls, r => r.Id == roll.Id);

            // The location search matches the Store 1 part of the stored location.
            var search = new SearchInventoryPaperRoll().ExecuteOperation(new SearchInventoryPaperRollReq { Location = "Store 1", CurrentUserId = db.UserId });
            Assert.Equal(roll.Id, search.InventoryPaperRolls.Single().Id);
            new SearchInventoryPaperRoll().ExecuteOperation(new SearchInventoryPaperRollReq { IsForExport = true, CurrentUserId = db.UserId });
            // The export's header row begins with Id, Location, Bank and Qty.
            Assert.StartsWith("Id,Location,Bank,Qty", WaitForExport("InventoryPaperRollReport"));

            // Deleting the roll also removes its history, so the history count drops to 0.
            roll.IsDeleted = true;
            new SaveInventoryPaperRoll().ExecuteOperation(new SaveInventoryPaperRollReq { InventPaperRoll = roll, CurrentUserId = db.UserId });
            Assert.Equal(0, new SearchInventoryPaperRollHistory().ExecuteOperation(new SearchInventoryPaperRollHistoryReq { InventoryPaperRollId = roll.Id, CurrentUserId = db.UserId }).TotalCount);
        }

        /// <summary>
        /// Saves an inventory terminal with the fixture user as both CurrentUserId and UserId.
        /// </summary>
        private SaveInventoryTerminalRes Save(InventoryTerminal terminal)
        {
            return new SaveInventoryTerminal().ExecuteOperation(new SaveInventoryTerminalReq { InventoryTerminal = terminal, CurrentUserId = db.UserId, UserId = db.UserId });
        }

        [Fact]
        public void InventoryTerminals_DuplicateSerialRefusedAndHistoryOfChangedFields()
        {
            var terminal = new InventoryTerminal { SerialNumber = "SN-100", TerminalTypeId = 101, StatusId = 3, BankId = 1, PurchasedDate = new DateTime(2026, 3, 1) };
            Assert.Equal(SuccessEnum.Success, Save(terminal).Success);
            terminal.Id = InventoryTerminalDBHelper.GetInventoryTerminalBySerialNumber("SN-100").Id;
            // The same serial under another type and without a bank is refused.
            var duplicate = Save(new InventoryTerminal { SerialNumber = "SN-100", TerminalTypeId = 102, StatusId = 3, PurchasedDate = DateTime.Today });
            Assert.Equal("Terminal serial number already exists", duplicate.Errors.Single());

            // Changing serial, type and status in one save writes one history row per field, in
            // that order, showing names rather than IDs. Here 101 reads POS, 102 ATM, 3 InStock
            // and 4 InMaintainence.
            var changed = new InventoryTerminal { Id = terminal.Id, SerialNumber = "SN-101", TerminalTypeId = 102, StatusId = 4, BankId = 1, PurchasedDate = terminal.PurchasedDate };
            Assert.Equal(SuccessEnum.Success, Save(changed).Success);
            var history = InventoryTerminalHistoryDBHelper.GetAllInventoryTerminal_Histories(terminal.Id);
            Assert.Equal(new[] { "Serial Number|From SN-100 To SN-101", "Terminal Type|From POS To ATM", "Terminal Status|From InStock To InMaintainence" },
                history.Select(h => h.Action + "|" + h.Notes));

            var fetched = new FetchInventoryTerminal().ExecuteOperation(new FetchInventoryTerminalReq { Id = terminal.Id, CurrentUserId = db.UserId });
            Assert.Equal("SN-101", fetched.InventoryTerminal.SerialNumber);

            // Deleting removes both the history rows and the inventory row.
            changed.IsDeleted = true;
            Assert.Equal(SuccessEnum.Success, Save(changed).Success);
            Assert.Empty(InventoryTerminalHistoryDBHelper.GetAllInventoryTerminal_Histories(terminal.Id));
            Assert.Null(InventoryTerminalDBHelper.GetInventoryTerminal(terminal.Id));
        }

        [Fact]
        public void InventoryTerminals_StatusRules()
        {
            // One unit is StatusId 1 on node 9 and one is StatusId 2; both are inserted directly
            // so the save rules do not apply.
            var active = Database.Insert(new InventoryTerminal { SerialNumber = "SN-ACT", TerminalTypeId = 101, StatusId = 1, PurchasedDate = DateTime.Today, TerminalNodeId = 9 });
            var deleted = Database.Insert(new InventoryTerminal { SerialNumber = "SN-DEL", TerminalTypeId = 101, StatusId = 2, PurchasedDate = DateTime.Today });

            // Moving the active unit to status 2 is refused as a delete. A status 2 unit cannot
            // move back to 3, and IsDeleted on the active unit is refused with Delete the terminal
            // first.
            Assert.Equal("The terminal is active, it can't be deleted", Save(new InventoryTerminal { Id = active.Id, SerialNumber = "SN-ACT", TerminalTypeId = 101, StatusId = 2, PurchasedDate = DateTime.Today }).Errors.Single());
            Assert.Equal("Delete the terminal first", Save(new InventoryTerminal { Id = deleted.Id, SerialNumber = "SN-DEL", TerminalTypeId = 101, StatusId = 3, PurchasedDate = DateTime.Today }).Errors.Single());
            Assert.Equal("Delete the terminal first", Save(new InventoryTerminal { Id = active.Id, SerialNumber = "SN-ACT", StatusId = 1, TerminalNodeId = 9, IsDeleted = true }).Errors.Single());
            var deployDate = new DateTime(2026, 2, 1);
            // An allowed save still stores the given DeployDate, and FetchInventoryTerminal can
            // find the unit by TerminalNodeId instead of Id.
            Save(new InventoryTerminal { Id = active.Id, SerialNumber = "SN-ACT", TerminalTypeId = 101, StatusId = 1, PurchasedDate = DateTime.Today, DeployDate = deployDate });
            Assert.Equal(deployDate, InventoryTerminalDBHelper.GetInventoryTerminal(active.Id).DeployDate);
            Assert.Equal(active.Id, new FetchInventoryTerminal().ExecuteOperation(new FetchInventoryTerminalReq { TerminalNodeId = 9, CurrentUserId = db.UserId }).InventoryTerminal.Id);
        }

        [Fact]
        public void InventoryTerminals_SearchTotalsForDeployAndExportKeepsSerialWhole()
        {
            var merchant = Database.Insert(new Merchant { MerchantId = 880001, MerchantName = "Deploy Shop", BankId = 44 });
            // The serial A,1 holds a comma, so the export must quote it for the row to parse back
            // whole.
            Database.Insert(new InventoryTerminal { SerialNumber = "A,1", TerminalTypeId = 101, StatusId = 3, BankId = 44, PurchasedDate = DateTime.Today });
            Database.Insert(new InventoryTerminal { SerialNumber = "A2", TerminalTypeId = 102, StatusId = 1, BankId = 44, PurchasedDate = DateTime.Today, TerminalNodeId = 77 });
            Database.Insert(new InventoryTerminal { SerialNumber = "A3", TerminalTypeId = 102, StatusId = 5, BankId = 44, PurchasedDate = DateTime.Today });

            // PageSize 2 limits the returned rows to two, while the totals count all three
            // matches. There is one each in the active, stock and terminated/lost totals and none
            // in maintenance.
            var res = new SOLRANEX.TerminalManagement.SearchInventoryTerminal().ExecuteOperation(new SearchInventoryTerminalReq { BankId = 44, PageSize = 2, CurrentUserId = db.UserId });
            Assert.Equal(2, res.InventoryTerminals.Count);
            Assert.Equal((3, 1, 1, 1, 0), (res.TotalCount, res.TotalActive, res.TotalStock, res.TotalTerminatedLost, res.TotalInMaintainence));
            // For deploy, only the unit with StatusId 3 and no node comes back for a merchant of
            // bank 44.
            Assert.Equal(new[] { "A,1" }, new FetchAllInventoryTerminal().ExecuteOperation(
                new FetchAllInventoryTerminalReq { IsForDeploy = true, MerchantRefId = merchant.MerchantRefId, CurrentUserId = db.UserId }).InventoryTerminals.Select(t => t.SerialNumber));

            new SOLRANEX.TerminalManagement.SearchInventoryTerminal().ExecuteOperation(new SearchInventoryTerminalReq { BankId = 44, IsForExport = true, CurrentUserId = db.UserId });
            // The exported text is copied to a known path so that CSVHandler.DataTableFromCSV can
            // parse it and report its errors.
            string path = Path.Combine(Database.Folder, "inventory-terminals.csv");
            File.WriteAllText(path, WaitForExport("InventoryTerminalReport"));
            var rows = CSVHandler.DataTableFromCSV(path, out var errors, out bool isValid, out _, out _).Rows.Cast<DataRow>();
            Assert.True(isValid, string.Join(" ", errors));
            Assert.Equal(new[] { "A,1", "A2", "A3" }, rows.Select(r => (string)r["Serial_Number"]).OrderBy(s => s));
            // DateTime.Today has no time of day, so every purchase date must export in this long
            // pattern with midnight as its time.
            Assert.All(rows, r => Assert.Equal(DateTime.Today.ToString("dddd, MMMM d,yyyy h:mm:ss tt"), r["Purchased_Date"]));
        }
    }
}
