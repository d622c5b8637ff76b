/*
 * Drives bulk terminal files end to end against the shared test database: a CSV is registered and
 * then validated with ValidateBulkTerminal, saved with SaveBulkTerminal, read back through the
 * fetch and search operations, and stopped mid-save with StopSaveBulkTerminal. NewBank seeds
 * everything a row can refer to: bank configuration, merchant, branch, profile, template,
 * application version and inventory serials. WebRow and PosRow build rows in Header's column
 * order. Upload writes the file and makes both ValidateBulkTerminal calls in the order they must
 * run. Each test uses its own bank id (701 to 704), so merchants, templates and files don't
 * collide in the one database.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Framework.Definitions;
using Newtonsoft.Json;
using SOLRANEX.DBHelper;
using SOLRANEX.TerminalManagement;
using Xunit;

namespace SOLRANEX.Tests
{
    /// <summary>
    /// Puts the class in the xUnit collection whose fixture is Database, so it gets the same
    /// Database instance as ConfigurationTests and never runs in parallel with it.
    /// </summary>
    [Collection("db")]
    public class BulkTerminalTests
    {
        /// <summary>
        /// Column order every CSV row must follow. WebRow and PosRow fill these 19 columns by
        /// position, and PosRow leaves WT_Domain, the last one, empty.
        /// </summary>
        private const string Header = "TerminalType,UPGMerchantID,MerchantAcquiringID,TerminalName,CardEnabled,mVisa,MeezaDigital,BranchCode,DigitalTerminalQR,TerminalAcquiringID," +
            "NotificationMethod,UserNameType,UserFullName,UserMobileNumber,UserEmail,TerminalSerial,TemplateName,AppVersionNo,WT_Domain";
        private readonly Database db;

        /// <summary>
        /// xUnit injects the collection's single Database, which supplies the calling user id.
        /// </summary>
        public BulkTerminalTests(Database db)
        {
            this.db = db;
        }

        /// <summary>A bank that allows cards, its merchant with a branch, and a smartPOS serial, template and application version.</summary>
        private static Merchant NewBank(long bankId, params string[] serials)
        {
            // Adds a BankConfiguration row with IsPos true for this bank.
            DBManager.Execute("INSERT INTO BankConfiguration (BankId, IsPos) VALUES (@bankId, true)", new { bankId });
            // Merchant id is 600000 plus the bank id, for example 600701 for bank 701. Insert sets
            // MerchantRefId, which the branch row below needs.
            var merchant = Database.Insert(new Merchant { MerchantId = 600000 + bankId, MerchantName = "Bulk " + bankId, BankId = bankId, IsTerminalsActive = true });
            // The branch code "B" + bankId is what WebRow writes into BranchCode.
            Database.Insert(new MerchantBranch { MerchantRefId = merchant.MerchantRefId, Name = "Downtown", Code = "B" + bankId });
            var profile = Database.Insert(new ConfigurationProfile { Name = "Bulk " + bankId });
            // Template and version names match the TemplateName ("Smart " + bankId) and
            // AppVersionNo ("5.0") columns that PosRow writes, so POS rows validate against them.
            Database.Insert(new TerminalTemplate { TemplateName = "Smart " + bankId, TerminalType_Id = 101, BankId = bankId, ConfigurationProfile_Id = profile.Id });
            Database.Insert(new ApplicationVersion { VersionNo = "5.0", TerminalType_Id = 101, BankId = bankId });
            foreach (string serial in serials)
            {
                // Each serial is put into inventory for this bank so a POS row naming it can pass
                // validation. A serial not added here fails with "TerminalSerial is not found.".
                Database.Insert(new InventoryTerminal { SerialNumber = serial, TerminalTypeId = 101, StatusId = 3, BankId = bankId, PurchasedDate = DateTime.Today });
            }
            return merchant;
        }

        /// <summary>
        /// Type 1 row with the given TerminalName, cards on, the merchant's branch code and
        /// "{name}.shop.test" as WT_Domain. Test 1 checks that domain on the saved terminal.
        /// </summary>
        private static string WebRow(Merchant merchant, string name) =>
            string.Format("1,{0},,{1},true,false,false,B{2},,,,,,,,,,,{1}.shop.test", merchant.MerchantId, name, merchant.BankId);

        /// <summary>
        /// Type 4 row naming "POS {serial}", with the owner contact columns, the serial, the bank's
        /// seeded template and version 5.0, and no WT_Domain.
        /// </summary>
        private static string PosRow(Merchant merchant, string serial) =>
            string.Format("4,{0},,POS {1},true,false,false,,,,2,,Owner Name,1012345678,owner@bulk.test,{1},Smart {2},5.0,", merchant.MerchantId, serial, merchant.BankId);

        /// <summary>
        /// Writes the CSV and runs both ValidateBulkTerminal steps, returning the ticket id that
        /// serves as the BulkTerminalMaster id in every later call.
        /// </summary>
        private long Upload(Merchant merchant, params string[] rows)
        {
            // Creates the per-run temp folder. CreateDirectory does nothing if the folder already
            // exists.
            Directory.CreateDirectory(Database.Folder);
            // The file name includes the bank id, so two tests never write the same file.
            string path = Path.Combine(Database.Folder, "bulk-" + merchant.BankId + ".csv");
            // Header goes first, then the rows in order. Detail rows come back in this order,
            // which is why tests index them as [0], [1] and [2].
            File.WriteAllLines(path, new[] { Header }.Concat(rows));
            // First call, with IsFromPortal set, registers the file and creates the master.
            // TerminalCount counts only the data rows, not the header.
            var upload = new ValidateBulkTerminal().ExecuteOperation(new ValidateBulkTerminalReq
            {
                IsFromPortal = true, FileName = Path.GetFileName(path), FilePath = path, Terminals = "uploaded", BankId = merchant.BankId.Value, TerminalCount = rows.Length, UserId = db.UserId
            });
            Assert.Equal(SuccessEnum.Success, upload.Success);
            var master = BulkTerminalMasterDBHelper.GetBulkTerminalMaster(upload.TicketId);
            // Right after registration the master must have status 11, its bulk action status 1,
            // and the calling user as its owner.
            Assert.Equal((11, 1, db.UserId), (master.Status.Value, BulkActionsDBHelper.GetBulkActions(null, null, upload.TicketId, null).StatusId, master.UserId));
            // Second call passes only the master id and validates the stored rows. Tests then
            // check the resulting statuses themselves.
            var validated = new ValidateBulkTerminal().ExecuteOperation(new ValidateBulkTerminalReq { BulkTerminalMasterId = upload.TicketId, CurrentUserId = db.UserId });
            Assert.Equal(SuccessEnum.Success, validated.Success);
            return upload.TicketId;
        }

        /// <summary>
        /// Runs SaveBulkTerminal for a master as the fixture user. Some tests ignore the result and
        /// check row statuses instead.
        /// </summary>
        private SaveBulkTerminalRes Save(long masterId)
        {
            return new SaveBulkTerminal().ExecuteOperation(new SaveBulkTerminalReq { BulkTerminalMasterId = masterId, CurrentUserId = db.UserId });
        }

        [Fact]
        public void ValidFile_ValidatesAndSavesEveryRow()
        {
            var merchant = NewBank(701, "BULK-701");
            // A portal request with no file fields gets exactly one error, "Invalid request",
            // before any upload happens.
            Assert.Equal("Invalid request", new ValidateBulkTerminal().ExecuteOperation(new ValidateBulkTerminalReq { IsFromPortal = true, BankId = 701, CurrentUserId = db.UserId }).Errors.Single());
            long masterId = Upload(merchant, WebRow(merchant, "web701"), PosRow(merchant, "BULK-701"));

            // With every row valid, validation leaves the master at status 2 and its bulk action
            // at status 2.
            Assert.Equal((2, 2), (BulkTerminalMasterDBHelper.GetBulkTerminalMaster(masterId).Status.Value, BulkActionsDBHelper.GetBulkActions(null, null, masterId, null).StatusId));
            Assert.Equal(new[] { "Vaild", "Vaild" }, BulkTerminalDetailsDBHelper.GetBulkTerminalDetails(null, masterId).Select(d => d.ValidationMessage));

            Assert.Equal(SuccessEnum.Success, Save(masterId).Success);

            var details = new FetchBulkTerminalDetails().ExecuteOperation(new FetchBulkTerminalDetailsReq { BulkTerminalMasterId = masterId, CurrentUserId = db.UserId }).BulkTerminalDetails;
            // After a full save, every detail row is at status 21 with the message "Saved
            // Successfully.".
            Assert.All(details, d => Assert.Equal((21, "Saved Successfully."), (d.RecordStatus, d.InsertionMessage)));
            // details[1] is the POS row because rows keep upload order. The saved terminal carries
            // type 101 and the master id it came from.
            var pos = TerminalDBHelper.GetTerminalByTerminalId(details[1].TerminalID.Value);
            Assert.Equal((101, (long?)masterId), (pos.TerminalTypeId, pos.BulkTerminalMasterId));
            // Saving links the inventory serial to the new terminal's node.
            Assert.Equal(pos.NodeId, InventoryTerminalDBHelper.GetInventoryTerminalBySerialNumber("BULK-701").TerminalNodeId);
            Assert.Equal("web701.shop.test", TerminalDBHelper.GetTerminalByTerminalId(details[0].TerminalID.Value).WT_Domain);
            // A save with no failures moves the master to status 16 and the action to status 4.
            Assert.Equal((16, 4), (BulkTerminalMasterDBHelper.GetBulkTerminalMaster(masterId).Status.Value, BulkActionsDBHelper.GetBulkActions(null, null, masterId, null).StatusId));

            var masters = new SearchBulkTerminalMaster().ExecuteOperation(new SearchBulkTerminalMasterReq { BankId = 701, CurrentUserId = db.UserId });
            // Bank 701 has only this upload, so the master search returns exactly one master.
            Assert.Equal((1, masterId), (masters.TotalCount, masters.BulkTerminalMasters.Single().Id));
            var search = new SearchBulkTerminalDetails().ExecuteOperation(new SearchBulkTerminalDetailsReq { BulkTerminalMasterId = masterId, PageSize = 1, CurrentUserId = db.UserId });
            // PageSize 1 returns one detail, while TotalCount still counts both rows and the
            // response names the master.
            Assert.Equal((2, 1, masterId), (search.TotalCount, search.BulkTerminalDetails.Count, search.BulkTerminalMaster.Id));
            // Fetching by a detail Id instead of a master id returns only that one row.
            Assert.Single(new FetchBulkTerminalDetails().ExecuteOperation(new FetchBulkTerminalDetailsReq { Id = details[0].Id, CurrentUserId = db.UserId }).BulkTerminalDetails);
        }

        [Fact]
        public void PartiallyValidFile_SavesOnlyItsValidRows()
        {
            var merchant = NewBank(702, "BULK-702");
            // Row 2 has unknown type 7, merchant 123 and CardEnabled "maybe". Row 3 names a serial
            // that is not in inventory.
            long masterId = Upload(merchant, WebRow(merchant, "web702"), "7,123,,Bad,maybe,false,false,,,,,,,,,,,,", PosRow(merchant, "NO-SUCH-SERIAL"));

            // A mix of valid and invalid rows gives master status 8 and action status 6, not the
            // 2/2 of a fully valid file.
            Assert.Equal((8, 6), (BulkTerminalMasterDBHelper.GetBulkTerminalMaster(masterId).Status.Value, BulkActionsDBHelper.GetBulkActions(null, null, masterId, null).StatusId));
            var rows = BulkTerminalDetailsDBHelper.GetBulkTerminalDetails(null, masterId);
            // Only the valid row gets 2. Both failing rows get 3.
            Assert.Equal(new[] { 2, 3, 3 }, rows.Select(r => r.RecordStatus));
            // All checks that fail on a row are joined into its one ValidationMessage, so each
            // check is matched with Contains.
            Assert.Contains("Terminal Type is not matched with specs.", rows[1].ValidationMessage);
            Assert.Contains("Invalid merchant Id", rows[1].ValidationMessage);
            Assert.Contains("CardEnabled format is not correct.", rows[1].ValidationMessage);
            Assert.Equal("TerminalSerial is not found.", rows[2].ValidationMessage);

            Save(masterId);

            // Save acts only on status-2 rows. The invalid rows stay at 3.
            Assert.Equal(new[] { 21, 3, 3 }, BulkTerminalDetailsDBHelper.GetBulkTerminalDetails(null, masterId).Select(r => r.RecordStatus));
            // A save that leaves rows unsaved ends with master 17 and action 5.
            Assert.Equal((17, 5), (BulkTerminalMasterDBHelper.GetBulkTerminalMaster(masterId).Status.Value, BulkActionsDBHelper.GetBulkActions(null, null, masterId, null).StatusId));
            // Once saved, the master can't be saved again.
            Assert.Contains("This file is not enabled to save", Save(masterId).Errors.Single());
        }

        [Fact]
        public void SaveBulkTerminal_ARowThatCannotBeComposedFailsAloneAndAFileWithoutValidRowsIsRefused()
        {
            var merchant = NewBank(704, "BULK-704");
            // The POS row comes first here, so rows[0] below is the POS row.
            long masterId = Upload(merchant, PosRow(merchant, "BULK-704"), WebRow(merchant, "web704"));
            // The template is soft-deleted after validation, so the POS row passed validation but
            // its terminal can no longer be built at save time.
            DBManager.Execute("UPDATE TerminalTemplate SET IsDeleted = true WHERE TemplateName = 'Smart 704'");

            Save(masterId);

            var rows = BulkTerminalDetailsDBHelper.GetBulkTerminalDetails(null, masterId);
            // The POS row fails with 22 while the web row after it still saves with 21. One
            // failing row does not stop the rest.
            Assert.Equal((22, 21), (rows[0].RecordStatus, rows[1].RecordStatus));
            Assert.EndsWith("Errors: Couldn't find terminal template.", rows[0].InsertionMessage);
            // A partial save gives the same master 17 and action 5 as in the previous test.
            Assert.Equal((17, 5), (BulkTerminalMasterDBHelper.GetBulkTerminalMaster(masterId).Status.Value, BulkActionsDBHelper.GetBulkActions(null, null, masterId, null).StatusId));

            // A master added directly at status 2 with no detail rows, so it has nothing to save.
            var empty = Database.Insert(new BulkTerminalMaster { Status = 2, UserId = db.UserId, BankId = 704, TerminalCount = 1, CreateDate = DateTime.Now });
            Assert.Equal("This file has no validated terminals to save", Save(empty.Id).Errors.Single());
            // The refused save leaves the master status untouched.
            Assert.Equal(2, BulkTerminalMasterDBHelper.GetBulkTerminalMaster(empty.Id).Status.Value);
        }

        [Fact]
        public void StopSaveBulkTerminal_StopsARunningSaveAtTheNextRow()
        {
            // No serials are needed, since every row here is a web row.
            var merchant = NewBank(703);
            // The master and its bulk action are set directly to the 2/2 state that validation
            // produces, skipping upload.
            var master = Database.Insert(new BulkTerminalMaster { Status = 2, UserId = db.UserId, BankId = 703, TerminalCount = 60, CreateDate = DateTime.Now });
            DBManager.Execute("INSERT INTO BulkActions (StatusId, BulkTerminalMasterId, CreationDate) VALUES (2, @Id, now())", master);
            // Sixty valid rows, stored as serialized BulkTerminal objects in TerminalObj, give the
            // save enough work to be stopped partway.
            for (int i = 1; i <= 60; i++)
            {
                var row = new BulkTerminal { TerminalType = "1", UPGMerchantID = merchant.MerchantId.ToString(), TerminalName = "w" + i, CardEnabled = "true", mVisa = "false", MeezaDigital = "false", WT_Domain = "w" + i + ".test" };
                Database.Insert(new BulkTerminalDetails { BulkTerminalMasterId = master.Id, RowNum = i, RecordStatus = 2, TerminalObj = JsonConvert.SerializeObject(row), CreateDate = DateTime.Now });
            }
            // A second user who does not own the master, used to show that a stop from them is
            // refused.
            var other = Database.Insert(new UserProfile { UserName = "other-703" });

            // Runs the save on the thread pool so this thread can stop it while it works.
            Task<SaveBulkTerminalRes> saving = Task.Run(() => Save(master.Id));
            // Polls every 20 ms, up to 200 times (about 4 seconds), until the first row reaches
            // 21. This makes the stop land after saving has started.
            for (int i = 0; i < 200 && DBManager.First<int>("SELECT count(*) FROM BulkTerminalDetails WHERE BulkTerminalMasterId = @Id AND RecordStatus = 21", master) == 0; i++)
            {
                Thread.Sleep(20);
            }
            var refused = new StopSaveBulkTerminal().ExecuteOperation(new StopSaveBulkTerminalReq { BulkTerminalMasterId = master.Id, CurrentUserId = other.UserId });
            var stop = new StopSaveBulkTerminal().ExecuteOperation(new StopSaveBulkTerminalReq { BulkTerminalMasterId = master.Id, CurrentUserId = db.UserId });
            // Waits for the save to notice the stop and return before statuses are read.
            saving.Wait();
            // A second stop after the save has ended is refused.
            var again = new StopSaveBulkTerminal().ExecuteOperation(new StopSaveBulkTerminalReq { BulkTerminalMasterId = master.Id, CurrentUserId = db.UserId });

            Assert.Equal("User unAuthorized to save this bulk Terminal file", refused.Errors.Single());
            Assert.Equal(SuccessEnum.Success, stop.Success);
            // The stop leaves the master at status 13. The error text below names that state
            // StoppedByUser.
            Assert.Equal(13, BulkTerminalMasterDBHelper.GetBulkTerminalMaster(master.Id).Status.Value);
            var statuses = BulkTerminalDetailsDBHelper.GetBulkTerminalDetails(null, master.Id).Select(d => d.RecordStatus).ToList();
            // Some rows were saved (21) and some were left at 2, so the save stopped before the
            // last row.
            Assert.Contains(21, statuses);
            Assert.Contains(2, statuses);
            Assert.Equal("This file is not enabled to stop execution, Current status StoppedByUser", again.Errors.Single());
        }
    }
}
