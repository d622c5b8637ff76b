/*
 * Checks how FetchTerminal assembles terminal details, account data and deletability. It also
 * checks how FetchAllTerminal filters and how FetchWebTerminalByQRNode finds a web terminal by its
 * QR node. Rows are inserted directly into the database, and WithMerchant adds the primary
 * TerminalMerchant link that merchant names are read through. Fetch asks for allowed merchants and
 * detail fields on every call.
 */
using System;
using System.Linq;
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Framework.Definitions;
using SOLRANEX.DBHelper;
using SOLRANEX.Security;
using SOLRANEX.TerminalManagement;
using Xunit;

namespace SOLRANEX.Tests
{
    [Collection("db")]
    public class TerminalTests
    {
        private readonly Database db;

        public TerminalTests(Database db)
        {
            this.db = db;
        }

        private FetchTerminalRes Fetch(int nodeId)
        {
            return new FetchTerminal().ExecuteOperation(new FetchTerminalReq { NodeId = nodeId, IncludeAllowedMerchants = true, IsFromDetails = true, CurrentUserId = db.UserId });
        }

        /// <summary>
        /// Inserts the terminal, then links it as primary to the merchant, with an optional branch.
        /// The link reads NodeId from the same instance after the insert, because the insert's
        /// return value is not used.
        /// </summary>
        private static Terminal WithMerchant(Terminal terminal, Merchant merchant, long? branchId = null)
        {
            Database.Insert(terminal);
            Database.Insert(new TerminalMerchant { NodeId = terminal.NodeId, MerchantRefId = merchant.MerchantRefId, IsPrimary = true, MerchantBranchId = branchId });
            return terminal;
        }

        [Fact]
        public void FetchTerminal_PosTerminalDetails()
        {
            var bank = Database.Insert(new Bank { Name = "Nile Bank" });
            var merchant = Database.Insert(new Merchant { MerchantId = 770001, MerchantName = "Cafe", BankId = bank.Id });
            var branch = Database.Insert(new MerchantBranch { MerchantRefId = merchant.MerchantRefId, Name = "Zamalek", Code = "Z1" });
            var app = Database.Insert(new ApplicationVersion { VersionNo = "2.1", TerminalType_Id = 101, BankId = bank.Id });
            var template = Database.Insert(new TerminalTemplate { TemplateName = "Cafe POS", TerminalType_Id = 101 });
            // The QR terminal is the target of the POS terminal's DigQRNodeId, and its name shows
            // as TerminalId-Name, which gives 41000009-QR.
            var digital = Database.Insert(new Terminal { TerminalId = 41000009, Name = "QR", TerminalTypeId = 104 });
            var terminal = WithMerchant(new Terminal { TerminalId = 41000001, TerminalTypeId = 101, BankId = bank.Id, Status = 1, ApplicationVersionId = app.Id,
                TerminalTemplateId = template.Id, DigQRNodeId = digital.NodeId, TerminalEmail = "pos@cafe.test" }, merchant, branch.Id);
            Database.Insert(new InventoryTerminal { SerialNumber = "POS-SN", TerminalTypeId = 101, StatusId = 1, PurchasedDate = DateTime.Today, TerminalNodeId = terminal.NodeId });

            var res = Fetch(terminal.NodeId);

            Assert.Equal(SuccessEnum.Success, res.Success);
            // Names are resolved from the linked rows, and terminal Status 1 reads Active.
            Assert.Equal(("Nile Bank", "POS-SN", "Cafe POS", "2.1", "Active"), (res.BankName, res.TerminalSerial, res.TerminalTemplateName, res.AppName, res.TerminalStatusName));
            Assert.Equal(("Cafe", "Zamalek", "41000009-QR", "pos@cafe.test"), (res.PrimaryMerchantName, res.MerchantBranchsName, res.DigiQRTerminalName, res.TerminalEmail));
            Assert.True(res.CanBeDeleted);
            // A terminal with no merchant link still fetches successfully.
            Assert.Equal(SuccessEnum.Success, Fetch(digital.NodeId).Success);
        }

        [Fact]
        public void FetchTerminal_WalletTerminalAndPayLinkDeletion()
        {
            var merchant = Database.Insert(new Merchant { MerchantId = 770002, MerchantName = "Wallet Shop", IsPayLink = true });
            var wallet = Database.Insert(new WalletAccount { MobileNumber = "01000000001", MerchantIdTahweel = "MZ-1" });
            // Both mVisa fields are stored encrypted and must come back decrypted.
            var mvisa = Database.Insert(new mVisaAccount { AccountId = RC4DataEncryption.EncryptData("4000111122223333"), MerchantAccountId = RC4DataEncryption.EncryptData("M4000") });
            var qr = WithMerchant(new Terminal { TerminalId = 41000002, TerminalTypeId = 104, WalletAccountId = wallet.Id, mVisaAccountId = mvisa.Id }, merchant);
            // Type 106 on a merchant with IsPayLink: the expected CanBeDeleted is false after one
            // TransactionRequest row for the node and merchant, and true after a second.
            var installment = WithMerchant(new Terminal { TerminalId = 41000003, TerminalTypeId = 106 }, merchant);
            string addRequest = "INSERT INTO TransactionRequest (NodeId, MerchantRefId) VALUES (@NodeId, @MerchantRefId)";
            DBManager.Execute(addRequest, new { installment.NodeId, merchant.MerchantRefId });

            var res = Fetch(qr.NodeId);

            Assert.Equal(("01000000001", "MZ-1"), (res.NotificationNumber, res.MeezaId));
            Assert.Equal(("4000111122223333", "M4000"), (res.TerminalmVisaAccount.AccountId, res.TerminalmVisaAccount.MerchantAccountId));
            Assert.True(res.CanBeDeleted);
            Assert.False(Fetch(installment.NodeId).CanBeDeleted);
            DBManager.Execute(addRequest, new { installment.NodeId, merchant.MerchantRefId });
            Assert.True(Fetch(installment.NodeId).CanBeDeleted);
        }

        [Fact]
        public void FetchTerminal_VposConfigOnlyInProduction()
        {
            var merchant = Database.Insert(new Merchant { MerchantId = 770003, MerchantName = "Web Shop" });
            var vpos = WithMerchant(new Terminal { TerminalId = 41000004, TerminalTypeId = 105 }, merchant);
            Database.Insert(new VposTerminalConfig { NodeId = vpos.NodeId, ReturnUrl = "https://shop.test/back" });

            // With SOLRANEX_ENVIRONMENT set to Test, the stored VposTerminalConfig is left out;
            // under Production it is returned, and the finally block restores Test.
            Assert.Null(Fetch(vpos.NodeId).vposTerminalConfig);
            Environment.SetEnvironmentVariable("SOLRANEX_ENVIRONMENT", "Production");
            try
            {
                Assert.Equal("https://shop.test/back", Fetch(vpos.NodeId).vposTerminalConfig.ReturnUrl);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SOLRANEX_ENVIRONMENT", "Test");
            }
        }

        [Fact]
        public void FetchAllTerminal_EachFilterAndWebTerminalByQRNode()
        {
            var qr = Database.Insert(new Terminal { TerminalId = 42000001, TerminalTypeId = 104, BankId = 90 });
            var web = Database.Insert(new Terminal { TerminalId = 42000002, TerminalTypeId = 103, BankId = 90, DigQRNodeId = qr.NodeId });
            var pos = Database.Insert(new Terminal { TerminalId = 42000003, TerminalTypeId = 101, BankId = 90, ApplicationVersionId = 9090 });

            FetchAllTerminalRes All(FetchAllTerminalReq req)
            {
                req.CurrentUserId = db.UserId;
                return new FetchAllTerminal().ExecuteOperation(req);
            }

            // Each filter is tried alone. AppVersionId 9090 matches only the POS, BankId 90 gives
            // all three in insertion order, and IsHardware keeps only the type 101 terminal. With
            // no filter, the web terminal is still listed.
            Assert.Equal(new[] { pos.NodeId }, All(new FetchAllTerminalReq { AppVersionId = 9090 }).Terminals.Select(t => t.NodeId));
            Assert.Equal(new[] { qr.NodeId, web.NodeId, pos.NodeId }, All(new FetchAllTerminalReq { BankId = 90 }).Terminals.Select(t => t.NodeId));
            Assert.Equal(new[] { pos.NodeId }, All(new FetchAllTerminalReq { BankId = 90, IsHardware = true }).Terminals.Select(t => t.NodeId));
            Assert.Contains(All(new FetchAllTerminalReq()).Terminals, t => t.NodeId == web.NodeId);

            // Given the QR terminal's node, the lookup returns the web terminal whose DigQRNodeId
            // points at it, together with that terminal's bank.
            var found = new FetchWebTerminalByQRNode().ExecuteOperation(new FetchTerminalReq { NodeId = qr.NodeId, CurrentUserId = db.UserId });
            Assert.Equal((web.NodeId, (long?)90), (found.Terminal.NodeId, found.BankId));
        }
    }
}
