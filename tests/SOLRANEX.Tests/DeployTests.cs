/*
 * Exercises terminal deployment end to end against the shared database fixture. Each test seeds a
 * bank configuration and merchant through NewMerchant, builds a DeployTerminalReq with Request and
 * runs DeployTerminal or SaveTerminal. It then reads the stored rows back through the DB helpers
 * and fetch operations. Request calls NewId, so every request uses a freshly booked terminal ID,
 * and an optional callback can adjust the Terminal before the request is returned. Tests that
 * switch SOLRANEX_ENVIRONMENT set it back to Test in a finally block, because the variable is
 * process-wide.
 */
using System;
using System.Linq;
using System.Threading;
using Common.DbPropertyLayer;
using Common.Message.MerchantMessages;
using Common.Message.UserMessages;
using Common.Message.TerminalMessages;
using Framework.Definitions;
using PwmsStub;
using SOLRANEX.DBHelper;
using SOLRANEX.Security;
using SOLRANEX.TerminalManagement;
using Xunit;

namespace SOLRANEX.Tests
{
    /// <summary>
    /// Joining the xUnit collection named db gives these tests the collection's shared fixture and
    /// runs them one at a time with the other classes in that collection. This matters because they
    /// all write to one database and set process-wide environment variables.
    /// </summary>
    [Collection("db")]
    public class DeployTests
    {
        private readonly Database db;

        /// <summary>
        /// Receives the collection's shared Database fixture; its UserId is sent as the acting user
        /// on every request built here.
        /// </summary>
        public DeployTests(Database db)
        {
            this.db = db;
        }

        /// <summary>A bank whose configuration allows every channel, with a merchant that has a wallet and an mVisa account.</summary>
        private static Merchant NewMerchant(long bankId)
        {
            // The bank's mVisa range is BIN 412345 with numbers 1 to 2, which the mVisa test
            // drains. ON CONFLICT DO NOTHING lets a repeated seed for the same bank skip a
            // conflicting configuration row instead of failing.
            DBManager.Execute("INSERT INTO BankConfiguration (BankId, IsPos, IsDigQR, DigQR_IsTahweel, DigQR_IsmVisa, mVisaBin, mVisaRangeFrom, mVisaRangeTo)" +
                " VALUES (@bankId, true, true, true, true, '412345', 1, 2) ON CONFLICT DO NOTHING", new { bankId });
            DBManager.Execute("INSERT INTO TahweelScheme (CubeBankId, TahweelSchemeId, TahweelBankId) VALUES (@bankId, 7, 70)", new { bankId });
            // The wallet's MobileNumber is what the IsTahweel deploy test later expects back as
            // the terminal's NotificationNumber.
            var wallet = Database.Insert(new WalletAccount { MobileNumber = "01011112222", MerchantIdTahweel = "MZ-PARENT", IdentificationNumber = "29001011234567" });
            // The merchant's own account number is stored encrypted with RC4DataEncryption, the
            // same form that the deploy and fetch checks decrypt.
            var mvisa = Database.Insert(new mVisaAccount { AccountId = RC4DataEncryption.EncryptData("4123450000000000") });
            // MerchantId is 900000 plus the bank ID (501 gives 900501), so merchants of different
            // tests stay distinct. IsTahweel, IsmVisa and IsTerminalsActive are all set so that
            // each channel check can pass.
            return Database.Insert(new Merchant { MerchantId = 900000 + bankId, MerchantName = "Merchant " + bankId, BankId = bankId, IsTahweel = true, IsmVisa = true,
                IsTerminalsActive = true, Address1 = "Tahrir St.", WalletAccountId = wallet.Id, mVisaAccountId = mvisa.Id });
        }

        /// <summary>
        /// Books a terminal ID through NewTerminalId as the fixture's user and returns it from
        /// Maxvalue. It fails the test at once if booking does not succeed.
        /// </summary>
        private decimal NewId()
        {
            var res = new NewTerminalId().ExecuteOperation(new NewTerminalIdReq { CurrentUserId = db.UserId });
            Assert.Equal(SuccessEnum.Successful, res.Success);
            return res.Maxvalue;
        }

        /// <summary>
        /// Builds a deploy request for the given terminal type, owned by the merchant. The optional
        /// callback edits the Terminal before the request is returned; this is how tests set
        /// channels, templates or invalid IDs.
        /// </summary>
        private DeployTerminalReq Request(Merchant merchant, int type, Action<Terminal> terminal = null)
        {
            // SessionId ends with the type so a test can find its Audit rows (deploy-101 below).
            // The random nine-digit phone suffix keeps registration by mobile from colliding
            // between requests.
            var req = new DeployTerminalReq
            {
                PrimaryMerchantRefId = merchant.MerchantRefId, CurrentUserId = db.UserId, UserId = db.UserId, SessionId = "deploy-" + type,
                Phone = "+201" + new Random().Next(100000000, 999999999), FullName = "Terminal Owner", Email = "owner@shop.test",
                Terminal = new Terminal { TerminalId = NewId(), TerminalTypeId = type, BankId = merchant.BankId, Name = "T" + type, IsCard = true }
            };
            terminal?.Invoke(req.Terminal);
            return req;
        }

        [Fact]
        public void NewTerminalId_BooksDistinctFreeIds()
        {
            // Occupying the eight-digit ID 10000000 checks that booking skips IDs already on a
            // terminal. Both booked IDs must be eight digits and must differ, so a booked ID is
            // held rather than handed out twice.
            var used = Database.Insert(new Terminal { TerminalId = 10000000, TerminalTypeId = 101 });
            decimal first = NewId(), second = NewId();

            Assert.NotEqual(first, second);
            Assert.InRange(first, 10000000m, 99999999m);
            Assert.DoesNotContain(used.TerminalId, new[] { first, second });
        }

        [Fact]
        public void DeployTerminal_PosWithInventoryTerminalSavesItsWholeGraph()
        {
            // Seeds every piece a POS deployment touches: a branch, a template whose profile holds
            // a Currency parameter of 818, and an inventory terminal of type 101 with StatusId 3
            // in the same bank.
            var merchant = NewMerchant(501);
            var branch = Database.Insert(new MerchantBranch { MerchantRefId = merchant.MerchantRefId, Name = "Main", Code = "M" });
            var profile = Database.Insert(new ConfigurationProfile { Name = "POS profile" });
            var parameter = Database.Insert(new Parameter { Name = "Currency", Type = "Single", ParamtersUiTabId = 1 });
            Database.Insert(new ConfigurationProfileParamter { ConfigurationProfileId = profile.Id, ParameterId = parameter.RefrenceId, ParamterValue = "818" });
            var template = Database.Insert(new TerminalTemplate { TemplateName = "POS 501", TerminalType_Id = 101, ConfigurationProfile_Id = profile.Id });
            var inventory = Database.Insert(new InventoryTerminal { SerialNumber = "DEP-501", TerminalTypeId = 101, StatusId = 3, BankId = 501, PurchasedDate = DateTime.Today });
            var req = Request(merchant, 101, t => t.TerminalTemplateId = template.Id);
            req.InventoryId = inventory.Id;
            // Branch selections are sent as MerchantRefId-BranchId strings, and the stored
            // TerminalMerchant row must come back with that branch.
            req.MerchantsBranch = new[] { merchant.MerchantRefId + "-" + branch.Id };

            var res = new DeployTerminal().ExecuteOperation(req);

            // The assertion message carries the joined Errors, or an empty string when Errors is
            // null, so a failure shows why.
            Assert.True(res.Success == SuccessEnum.Success, string.Join(";", res.Errors ?? new System.Collections.Generic.List<string>()));
            var terminal = TerminalDBHelper.GetTerminal(res.NodeId);
            Assert.Equal((req.Terminal.TerminalId, template.Id, true), (terminal.TerminalId, terminal.TerminalTemplateId.Value, terminal.IsUpdated));
            // The terminal gets a configuration profile of its own rather than the template's. The
            // built content must hold the value 818 between markup delimiters, and the new profile
            // must have a VersionMd5.
            Assert.NotEqual(profile.Id, terminal.ConfigurationProfile_Id);
            Assert.Contains(">818<", res.ConfigurationContent);
            Assert.NotNull(ConfigurationProfilesDBHelper.GetConfigurationProfile(terminal.ConfigurationProfile_Id.Value).VersionMd5);
            var merchants = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(res.NodeId);
            Assert.Equal((merchant.MerchantRefId, (long?)branch.Id), (merchants.Single().MerchantRefId, merchants.Single().MerchantBranchId));
            Assert.Single(TerminalAssignedTemplatesDBHelper.GetTerminalAssignedTemplates(res.NodeId));
            var deployed = InventoryTerminalDBHelper.GetInventoryTerminal(inventory.Id);
            // Deployment binds the inventory unit to the new node, moves its StatusId from 3 to 1,
            // writes one Terminal Deployed history row and returns the unit's serial.
            Assert.Equal((res.NodeId, 1, "DEP-501"), (deployed.TerminalNodeId.Value, deployed.StatusId, res.SerialNumber));
            Assert.Equal("Terminal Deployed", InventoryTerminalHistoryDBHelper.GetAllInventoryTerminal_Histories(inventory.Id).Single().Action);
            // A user profile is created under the returned TerminalUserName and linked to the new
            // node.
            Assert.Equal(res.NodeId, UserProfileDBHelper.GetUserProfileByUserName(res.TerminalUserName).TerminalNodeId);
            // Registers two users with the same password; differing stored hashes show that
            // hashing adds a per-user salt.
            string Hash(string userName)
            {
                new SOLRANEX.UserManagement.RegisterUser { AllowAnonymous = true }.ExecuteOperation(new RegisterUserReq { UserName = userName, Password = "same password" });
                return UserProfileDBHelper.GetUserProfileByUserName(userName).PasswordHash;
            }
            Assert.NotEqual(Hash("salted-1"), Hash("salted-2"));
            // The deploy must leave an Audit row under the request's session whose data names
            // EditTerminal.
            Assert.Contains("EditTerminal", DBManager.First<string>("SELECT Data FROM Audit WHERE SessionId = 'deploy-101'"));
            // The activation audit row appears asynchronously, so the loop polls every 100 ms for
            // at most 50 tries (about five seconds). The response object supplies @NodeId.
            for (int i = 0; i < 50 && DBManager.First<int>("SELECT count(*) FROM TerminalActivationAudit WHERE NodeId = @NodeId", res) == 0; i++)
            {
                Thread.Sleep(100);
            }
            // Once the row has appeared, exactly one row for the node may be active.
            Assert.Equal(1, DBManager.First<int>("SELECT count(*) FROM TerminalActivationAudit WHERE NodeId = @NodeId AND IsActive", res));
            // A request with no CurrentUserId is refused with the single error Unauthorized.
            Assert.Equal("Unauthorized", new FetchMerchantChannel().ExecuteOperation(new FetchMerchantChannelReq { Merchant = merchant }).Errors.Single());
            // Fetching the deployed terminal reports the inventory serial.
            Assert.Equal("DEP-501", new FetchTerminal().ExecuteOperation(new FetchTerminalReq { NodeId = res.NodeId, IncludeAllowedMerchants = true, CurrentUserId = db.UserId }).TerminalSerial);
        }

        [Fact]
        public void DeployTerminal_WebTerminalGivesItsHostName()
        {
            var merchant = NewMerchant(502);
            var host = Database.Insert(new Host { HostName = "Bank Host 502", BankId = 502 });

            // Type 103 with a WT_Domain and WT_HostRefId: the response resolves the host's name,
            // and the domain is stored on the terminal.
            var res = new DeployTerminal().ExecuteOperation(Request(merchant, 103, t => { t.WT_Domain = "shop502.test"; t.WT_HostRefId = host.HostId; }));

            Assert.Equal(SuccessEnum.Success, res.Success);
            Assert.Equal("Bank Host 502", res.HostName);
            Assert.Equal("shop502.test", TerminalDBHelper.GetTerminal(res.NodeId).WT_Domain);
        }

        [Fact]
        public void DeployTerminal_DigitalQrWithMVisaRefusesTakenUserAndUsedUpRange()
        {
            var merchant = NewMerchant(503);
            // A type 104 terminal with only the IsMVisa channel, whose user is registered by
            // mobile number.
            var req = Request(merchant, 104, t => { t.IsCard = false; t.IsMVisa = true; });
            req.RegisterUserByMobile = true;

            var res = new DeployTerminal().ExecuteOperation(req);

            Assert.True(res.Success == SuccessEnum.Success, string.Join(";", res.Errors ?? new System.Collections.Generic.List<string>()));
            var account = mVisaAccountDBHelper.GetmVisaAccount(TerminalDBHelper.GetTerminal(res.NodeId).mVisaAccountId.Value);
            // The issued account is BIN 412345 followed by range number 1 padded to ten digits,
            // which gives 4123450000000001. It is stored encrypted, is not temporary and belongs
            // to the merchant.
            Assert.Equal(("4123450000000001", false, merchant.MerchantRefId), (RC4DataEncryption.DecryptData(account.AccountId), account.IsTemp, account.MerchantRefId.Value));
            // With RegisterUserByMobile, the user name is the phone number without its plus sign.
            Assert.Equal(req.Phone.Replace("+", ""), res.TerminalUserName);
            Assert.Equal("4123450000000001", new FetchTerminal().ExecuteOperation(new FetchTerminalReq { NodeId = res.NodeId, IncludeAllowedMerchants = true, CurrentUserId = db.UserId }).TerminalmVisaAccount.AccountId);

            var taken = Request(merchant, 104, t => { t.IsCard = false; t.IsMVisa = true; });
            taken.RegisterUserByMobile = true;
            // Substring(1) drops the leading 2 of the first user name, so prefixing +2 rebuilds
            // the first request's phone (201... becomes +201...). A profile named with the +2
            // removed is also inserted, and the deploy must fail on the user name.
            taken.Phone = "+2" + res.TerminalUserName.Substring(1);
            Database.Insert(new Common.DbPropertyLayer.UserProfile { UserName = taken.Phone.Replace("+2", "") });
            Assert.Equal("The Username is already used before", new DeployTerminal().ExecuteOperation(taken).Errors.Single());

            // Further mVisa deploys for the bank run until its two-number range is used up; after
            // that the single error names the exhausted range.
            new DeployTerminal().ExecuteOperation(Request(merchant, 104, t => { t.IsCard = false; t.IsMVisa = true; }));
            var exhausted = new DeployTerminal().ExecuteOperation(Request(merchant, 104, t => { t.IsCard = false; t.IsMVisa = true; }));
            Assert.Equal("No available mVisa account, the bank's mVisa range is used up", exhausted.Errors.Single());
        }

        [Fact]
        public void DeployTerminal_MeezaDigitalRegistersWithPwmsOutsideTest()
        {
            var merchant = NewMerchant(504);
            // Outside Test, an IsTahweel deployment calls the PWMS service, so its URL variable is
            // pointed at a local stub that is started with a shared secret.
            Environment.SetEnvironmentVariable("SOLRANEX_ENVIRONMENT", "Production");
            Environment.SetEnvironmentVariable("SOLRANEX_PWMS_URL", "http://localhost:5391");
            try
            {
                DeployTerminalRes res;
                // The stub lives only for the deploy call; the assertions that follow read the
                // database.
                using (new PwmsStubServer(5391, "pwms-secret"))
                {
                    res = new DeployTerminal().ExecuteOperation(Request(merchant, 104, t => { t.IsCard = false; t.IsTahweel = true; }));
                }

                Assert.True(res.Success == SuccessEnum.Success, string.Join(";", res.Errors ?? new System.Collections.Generic.List<string>()));
                var fetched = new FetchTerminal().ExecuteOperation(new FetchTerminalReq { NodeId = res.NodeId, IncludeAllowedMerchants = true, CurrentUserId = db.UserId });
                // Fetching shows the MerchantIdTahweel returned by deployment as MeezaId and the
                // merchant wallet's mobile as NotificationNumber; the ID must start with MZ.
                Assert.Equal((res.MerchantIdTahweel, "01011112222"), (fetched.MeezaId, fetched.NotificationNumber));
                Assert.StartsWith("MZ", res.MerchantIdTahweel);
            }
            finally
            {
                // Restores Test even when an assertion throws, since the environment variable is
                // shared by the whole process.
                Environment.SetEnvironmentVariable("SOLRANEX_ENVIRONMENT", "Test");
            }
        }

        [Fact]
        public void SaveTerminal_PosmPosSavesItsVposConfigInTest()
        {
            var merchant = NewMerchant(505);
            // SaveTerminal for type 105 with a vposTerminalConfig: in the Test environment the
            // config is stored under the new node, and a terminal user name is still produced.
            var req = new SaveTerminalReq { PrimaryMerchantRefId = merchant.MerchantRefId, CurrentUserId = db.UserId, vposTerminalConfig = new VposTerminalConfig { ReturnUrl = "https://505.test" },
                Terminal = new Terminal { TerminalId = NewId(), TerminalTypeId = 105, BankId = 505, IsCard = true } };

            var res = new SaveTerminal().ExecuteOperation(req);

            Assert.Equal(SuccessEnum.Success, res.Success);
            Assert.Equal("https://505.test", VposTerminalConfigDBHelper.GetVposTerminalConfig(res.NodeId).ReturnUrl);
            Assert.NotNull(res.TerminalUserName);
        }

        [Fact]
        public void DeployTerminal_ValidationErrors()
        {
            var merchant = NewMerchant(506);
            // Seeds the conflicts. One is an existing terminal with ID 12345678 and acquirer ID
            // ACQ-506 in bank 506. The other is a merchant whose IsmVisa stays unset while it
            // shares the first merchant's mVisa account.
            Database.Insert(new Terminal { TerminalId = 12345678, TerminalTypeId = 103, BankId = 506, AcquirerTerminalId = "ACQ-506" });
            var suspended = Database.Insert(new Merchant { MerchantId = 906506, MerchantName = "No mVisa", BankId = 506, WalletAccountId = merchant.WalletAccountId, mVisaAccountId = merchant.mVisaAccountId });
            // Each case must produce exactly one error, so a request that fails two checks breaks
            // the test.
            string Error(DeployTerminalReq req) => new DeployTerminal().ExecuteOperation(req).Errors.Single();

            // Each line breaks one rule on a type 103 card request: an unknown merchant, ID 0, a
            // five-digit ID, a taken ID, no channel, and a 101 terminal without InventoryId. The
            // last two set IsMVisa on type 103 and reuse a taken acquirer ID.
            Assert.Equal("Please select primary merchant", Error(Request(new Merchant { MerchantRefId = 999999 }, 103)));
            Assert.Equal("Terminal ID is not valid", Error(Request(merchant, 103, t => t.TerminalId = 0)));
            Assert.Equal("Terminal Id shouldn't be less than 6 digits", Error(Request(merchant, 103, t => t.TerminalId = 12345)));
            Assert.Equal("Terminal Id already exists", Error(Request(merchant, 103, t => t.TerminalId = 12345678)));
            Assert.Equal("Please choose terminal channel", Error(Request(merchant, 103, t => t.IsCard = false)));
            Assert.Equal("Please select terminal serial", Error(Request(merchant, 101)));
            Assert.Equal("Please select digital QR terminal", Error(Request(merchant, 103, t => t.IsMVisa = true)));
            Assert.Equal("Terminal acquirer id is already used by another terminal", Error(Request(merchant, 103, t => t.AcquirerTerminalId = "ACQ-506")));
            // The type 104 checks depend on merchant state. A plain merchant without IsTahweel is
            // refused IsTahweel. The merchant with an mVisa account but IsmVisa unset is refused
            // IsMVisa.
            Assert.Equal("Primary merchant isn't enabled for Meeza Digital", Error(Request(NewMerchantWithout(506), 104, t => t.IsTahweel = true)));
            Assert.Equal("Primary merchant has Suspended mVisa , must Suspend Terminal mVisa", Error(Request(suspended, 104, t => t.IsMVisa = true)));
        }

        /// <summary>
        /// Inserts a merchant in the bank with no channel flags or accounts. Its MerchantId of
        /// 800000 plus the bank ID (800506) stays apart from NewMerchant's 900506 and the 906506
        /// merchant.
        /// </summary>
        private static Merchant NewMerchantWithout(long bankId)
        {
            return Database.Insert(new Merchant { MerchantId = 800000 + bankId, MerchantName = "Plain", BankId = bankId });
        }
    }
}
