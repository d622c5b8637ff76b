/*
 * Checks the shared operation pipeline through a few operations. It covers authorisation by
 * CurrentUserId or UserId and how validation failures and unexpected exceptions get an ErrorTicket
 * that is written to the error log. It also checks that business-rule errors come back as plain
 * messages without a ticket, and that a failure set during execution is kept.
 */
using System.IO;
using System.Linq;
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Common.Message.TerminalMessages.InventorySimCard;
using Framework.Definitions;
using SOLRANEX.TerminalManagement;
using Xunit;

namespace SOLRANEX.Tests
{
    [Collection("db")]
    public class FrameworkTests
    {
        private readonly Database db;

        public FrameworkTests(Database db)
        {
            this.db = db;
        }

        [Fact]
        public void FetchAllTerminalType_FiltersInventoryTypes()
        {
            var all = new FetchAllTerminalType().ExecuteOperation(new FetchAllTerminalTypeReq { CurrentUserId = db.UserId });
            // This request sets UserId instead of CurrentUserId and asks for InvetoryAllowed,
            // which narrows the list to types 101 and 102 in that order.
            var inventory = new FetchAllTerminalType().ExecuteOperation(new FetchAllTerminalTypeReq { UserId = db.UserId, InvetoryAllowed = true });

            Assert.Equal(SuccessEnum.Success, all.Success);
            Assert.Contains(all.TerminalTypes, t => t.Id == 104 && t.TypeName == "WEB");
            Assert.Equal(new[] { 101, 102 }, inventory.TerminalTypes.Select(t => t.Id));
        }

        [Fact]
        public void FetchTerminalType_AnswersKnownUserAndRefusesUnknown()
        {
            var pos = new FetchTerminalType().ExecuteOperation(new FetchTerminalTypeReq { Id = 101, CurrentUserId = db.UserId });
            // A CurrentUserId with no user behind it gets Failure, the single error Unauthorized
            // and no payload.
            var refused = new FetchTerminalType().ExecuteOperation(new FetchTerminalTypeReq { Id = 101, CurrentUserId = 987654 });

            Assert.Equal("POS", pos.TerminalType.TypeName);
            Assert.Equal(SuccessEnum.Failure, refused.Success);
            Assert.Equal(new[] { "Unauthorized" }, refused.Errors);
            Assert.Null(refused.TerminalType);
        }

        [Fact]
        public void Pipeline_ValidationFailureAndUnexpectedErrorCarryLoggedTicket()
        {
            // A SIM card save without InventSimCard fails validation, while building profile
            // 424242, which was never inserted, fails unexpectedly. Both carry tickets, and the
            // crash's ticket must appear in logs/errors.log under the fixture folder.
            var invalid = new SaveInventorySimCard().ExecuteOperation(new SaveInventorySimCardReq { CurrentUserId = db.UserId });
            var crash = new BuildConfigurationProfile().ExecuteOperation(new BuildConfigurationProfileReq { ConfigProfileId = 424242, CurrentUserId = db.UserId });

            Assert.Equal(SuccessEnum.Failure, invalid.Success);
            Assert.Equal("Invalid request", invalid.Errors.Single());
            Assert.NotNull(invalid.ErrorTicket);
            Assert.Equal(SuccessEnum.Failure, crash.Success);
            Assert.Contains(crash.ErrorTicket, File.ReadAllText(Path.Combine(Database.Folder, "logs", "errors.log")));
        }

        [Fact]
        public void Pipeline_BusinessErrorGivesItsMessageWithoutTicket()
        {
            Database.Insert(new Terminal { TerminalId = 55550001, BankId = 7, TerminalTypeId = 103, AcquirerTerminalId = "ACQ-1" });

            // NodeId 0 checks the acquirer ID as for a new terminal, so the existing ACQ-1 in bank
            // 7 conflicts.
            var res = new ValidateAcquirerTerminalId().ExecuteOperation(new ValidateAcquirerTerminalIdReq { AcquirerTerminalId = "ACQ-1", BankId = 7, NodeId = 0, CurrentUserId = db.UserId });

            Assert.Equal(SuccessEnum.Failure, res.Success);
            Assert.Equal("Terminal acquirer id is already used by another terminal", res.Errors.Single());
            // A business-rule refusal has no ErrorTicket, unlike the validation failure above.
            Assert.Null(res.ErrorTicket);
        }

        [Fact]
        public void Pipeline_FailureSetByExecuteIsKept()
        {
            // A bulk master already at Status 12 makes StopSaveBulkTerminal set its own failure,
            // which the pipeline must return instead of reporting Success.
            var master = Database.Insert(new BulkTerminalMaster { UserId = db.UserId, BankId = 1, Status = 12, CreateDate = System.DateTime.Now });

            var res = new StopSaveBulkTerminal().ExecuteOperation(new StopSaveBulkTerminalReq { BulkTerminalMasterId = master.Id, CurrentUserId = db.UserId });

            Assert.Equal(SuccessEnum.Failure, res.Success);
            Assert.Equal("This file execution already stopped before", res.Errors.Single());
        }
    }
}
