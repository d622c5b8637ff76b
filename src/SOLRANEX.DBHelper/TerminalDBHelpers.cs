/*
 * Static helpers that read and write terminal, merchant, branch, bank, application-version,
 * account, user-profile and count records through DBManager, with one class per table and one
 * parameterized SQL statement per method. Single-row lookups go through DBManager.First and lists
 * through DBManager.Query, with anonymous objects supplying the @-parameters. Saves pass the whole
 * record to DBManager.Save and cast its result to int. Every lookup in TerminalDBHelper builds on
 * one base statement that leaves out soft-deleted terminals. Several queries take an optional
 * filter that a null or zero argument switches off inside the SQL itself.
 */
using System;
using System.Collections.Generic;
using Common.Constants;
using Framework.Definitions;
using Common.DbPropertyLayer;

namespace SOLRANEX.DBHelper
{
    public static class TerminalTypeDBHelper
    {
        /// <summary>The terminal types; with inventoryAllowed, only those that are (or are not) inventory terminals.</summary>
        public static List<TerminalType> GetAllTerminalTypes(bool? inventoryAllowed = null)
        {
            // The filter runs in SQL: with null, '@inventoryAllowed IS NULL' holds for every row
            // and all types come back in Id order; true or false compares the column.
            return DBManager.Query<TerminalType>("SELECT * FROM TerminalType WHERE (@inventoryAllowed IS NULL OR InventoryAllowed = @inventoryAllowed) ORDER BY Id", new { inventoryAllowed });
        }

        public static TerminalType GetTerminalType(int id, bool? inventoryAllowed = null)
        {
            // Both conditions must hold, so an id whose type fails the optional InventoryAllowed
            // filter is not returned, just as if the id did not exist.
            return DBManager.First<TerminalType>("SELECT * FROM TerminalType WHERE Id = @id AND (@inventoryAllowed IS NULL OR InventoryAllowed = @inventoryAllowed)", new { id, inventoryAllowed });
        }
    }

    public static class TerminalDBHelper
    {
        /// <summary>
        /// Base query for every lookup below; it excludes rows with IsDeleted set, and callers
        /// append conditions starting with ' AND', whose leading space keeps the SQL valid.
        /// </summary>
        private const string Select = "SELECT t.* FROM Terminal t WHERE NOT t.IsDeleted";

        public static Terminal GetTerminal(int nodeId)
        {
            return DBManager.First<Terminal>(Select + " AND t.NodeId = @nodeId", new { nodeId });
        }

        public static Terminal GetTerminalByTerminalId(decimal terminalId)
        {
            return DBManager.First<Terminal>(Select + " AND t.TerminalId = @terminalId", new { terminalId });
        }

        public static Terminal GetTerminalByAcquirerTerminalId(string acquirerTerminalId, long bankId)
        {
            // The acquirer's terminal id is matched only within the given bank, so the same
            // acquirer id under another bank does not match.
            return DBManager.First<Terminal>(Select + " AND t.AcquirerTerminalId = @acquirerTerminalId AND t.BankId = @bankId", new { acquirerTerminalId, bankId });
        }

        /// <summary>The merchant's digital QR terminal with that terminal id.</summary>
        public static Terminal GetMerchantDigitalQRTerminalByTerminalID(int merchantRefId, decimal terminalId)
        {
            // The EXISTS subquery requires a TerminalMerchant link between the terminal's node and
            // the merchant; the type is fixed to TerminalTypes.WEB, passed as its int value.
            return DBManager.First<Terminal>(Select + " AND t.TerminalId = @terminalId AND t.TerminalTypeId = @type" +
                " AND EXISTS (SELECT 1 FROM TerminalMerchant m WHERE m.NodeId = t.NodeId AND m.MerchantRefId = @merchantRefId)",
                new { merchantRefId, terminalId, type = (int)TerminalTypes.WEB });
        }

        /// <summary>The web terminal linked to the digital QR terminal of that node.</summary>
        public static Terminal GetWebTerminalByQRNode(int qrNodeId)
        {
            // Matches terminals whose DigQRNodeId points at the given node and whose type is
            // TerminalTypes.VPOS, passed as an int.
            return DBManager.First<Terminal>(Select + " AND t.DigQRNodeId = @qrNodeId AND t.TerminalTypeId = @type", new { qrNodeId, type = (int)TerminalTypes.VPOS });
        }

        public static List<Terminal> GetAllTerminals()
        {
            return DBManager.Query<Terminal>(Select + " ORDER BY t.NodeId");
        }

        public static List<Terminal> GetAllTerminalsByAppVersion(int appVersionId)
        {
            return DBManager.Query<Terminal>(Select + " AND t.ApplicationVersionId = @appVersionId ORDER BY t.NodeId", new { appVersionId });
        }

        public static List<Terminal> GetAllTerminalsByBank(long bankId)
        {
            return DBManager.Query<Terminal>(Select + " AND t.BankId = @bankId ORDER BY t.NodeId", new { bankId });
        }

        /// <summary>The bank's terminals (every bank's with 0) whose type is, or is not, a hardware (inventory) terminal.</summary>
        public static List<Terminal> GetAllTerminalsByBankAndInvetoryAllowed(long bankId, bool isHardware)
        {
            // A bankId of 0 turns the bank condition off, and the EXISTS on TerminalType keeps
            // terminals whose type's InventoryAllowed equals isHardware; for example (0, true)
            // returns every bank's non-deleted inventory-type terminals, ordered by NodeId.
            return DBManager.Query<Terminal>(Select + " AND (@bankId = 0 OR t.BankId = @bankId)" +
                " AND EXISTS (SELECT 1 FROM TerminalType tt WHERE tt.Id = t.TerminalTypeId AND tt.InventoryAllowed = @isHardware) ORDER BY t.NodeId", new { bankId, isHardware });
        }

        public static int SaveTerminal(Terminal terminal)
        {
            // Hands the record to DBManager.Save and narrows its result to int with an explicit
            // cast.
            return (int)DBManager.Save(terminal);
        }
    }

    public static class TerminalMerchantDBHelper
    {
        public static List<TerminalMerchantDetails> GetTerminalMerchantByNodeId(int nodeId)
        {
            // Reads only the link columns plus IsPayLink from the joined Merchant; the inner join
            // drops links with no merchant row, and IsPrimary DESC puts primary links first, then
            // link Id.
            return DBManager.Query<TerminalMerchantDetails>("SELECT tm.MerchantRefId, tm.IsPrimary, tm.MerchantBranchId, m.IsPayLink" +
                " FROM TerminalMerchant tm JOIN Merchant m ON m.MerchantRefId = tm.MerchantRefId WHERE tm.NodeId = @nodeId ORDER BY tm.IsPrimary DESC, tm.Id", new { nodeId });
        }
    }

    public static class MerchantDBHelper
    {
        public static Merchant GetMerchant(int merchantRefId, bool includeDeleted = false)
        {
            // Deleted merchants are hidden unless includeDeleted is true, which makes the OR
            // branch hold for every row.
            return DBManager.First<Merchant>("SELECT * FROM Merchant WHERE MerchantRefId = @merchantRefId AND (@includeDeleted OR NOT IsDeleted)", new { merchantRefId, includeDeleted });
        }

        public static Merchant GetMerchantByMerchantId(decimal merchantId, bool includeDeleted = false)
        {
            return DBManager.First<Merchant>("SELECT * FROM Merchant WHERE MerchantId = @merchantId AND (@includeDeleted OR NOT IsDeleted)", new { merchantId, includeDeleted });
        }

        public static Merchant GetMerchantByAcquirerId(string acquirerMerchantId, long bankId)
        {
            // Always excludes deleted merchants and matches the acquirer's merchant id only inside
            // the given bank.
            return DBManager.First<Merchant>("SELECT * FROM Merchant WHERE AcquirerMerchantId = @acquirerMerchantId AND BankId = @bankId AND NOT IsDeleted", new { acquirerMerchantId, bankId });
        }

        /// <summary>The merchants the terminal is allowed for.</summary>
        public static List<Merchant> GetTerminalAllowedMerchants(int nodeId)
        {
            // Same join and order as GetTerminalMerchantByNodeId, primary link first, but returns
            // full merchant rows and has no IsDeleted condition.
            return DBManager.Query<Merchant>("SELECT m.* FROM Merchant m JOIN TerminalMerchant tm ON tm.MerchantRefId = m.MerchantRefId WHERE tm.NodeId = @nodeId ORDER BY tm.IsPrimary DESC, tm.Id", new { nodeId });
        }
    }

    public static class MerchantBranchDBHelper
    {
        public static MerchantBranch GetMerchantBranch(long id)
        {
            // No IsDeleted condition, so deleted branches are returned too.
            return DBManager.First<MerchantBranch>("SELECT * FROM MerchantBranch WHERE Id = @id", new { id });
        }

        public static List<MerchantBranch> GetMerchantBranchesByMerchantRefId(int merchantRefId)
        {
            return DBManager.Query<MerchantBranch>("SELECT * FROM MerchantBranch WHERE MerchantRefId = @merchantRefId ORDER BY Id", new { merchantRefId });
        }

        public static MerchantBranch GetMerchantBranchByCodeOrName(long merchantRefId, string code, string name)
        {
            // A branch matches when either its code or its name equals the argument, among the
            // merchant's non-deleted branches; merchantRefId is passed as int.
            return DBManager.First<MerchantBranch>("SELECT * FROM MerchantBranch WHERE MerchantRefId = @merchantRefId AND NOT IsDeleted AND (Code = @code OR Name = @name)", new { merchantRefId = (int)merchantRefId, code, name });
        }
    }

    public static class BankDBHelper
    {
        public static Bank GetBank(long id)
        {
            return DBManager.First<Bank>("SELECT * FROM Bank WHERE Id = @id", new { id });
        }
    }

    public static class ApplicationVersionsDBHelper
    {
        public static ApplicationVersion GetApplicationVersion(int id)
        {
            return DBManager.First<ApplicationVersion>("SELECT * FROM ApplicationVersion WHERE Id = @id", new { id });
        }

        public static List<ApplicationVersion> GetAllApplicationVersionsByBank(long bankId)
        {
            return DBManager.Query<ApplicationVersion>("SELECT * FROM ApplicationVersion WHERE BankId = @bankId ORDER BY Id", new { bankId });
        }
    }

    public static class VposTerminalConfigDBHelper
    {
        public static VposTerminalConfig GetVposTerminalConfig(int nodeId)
        {
            // Looked up by NodeId, the same column the entity model uses to link a config to its
            // terminal.
            return DBManager.First<VposTerminalConfig>("SELECT * FROM VposTerminalConfig WHERE NodeId = @nodeId", new { nodeId });
        }
    }

    public static class WalletAccountDBHelper
    {
        public static WalletAccount GetWalletAccountById(int id)
        {
            return DBManager.First<WalletAccount>("SELECT * FROM WalletAccount WHERE Id = @id", new { id });
        }
    }

    public static class mVisaAccountDBHelper
    {
        public static mVisaAccount GetmVisaAccount(int id)
        {
            return DBManager.First<mVisaAccount>("SELECT * FROM mVisaAccount WHERE Id = @id", new { id });
        }

        public static int SavemVisaAccount(mVisaAccount account)
        {
            return (int)DBManager.Save(account);
        }
    }

    public static class UserProfileDBHelper
    {
        public static UserProfile GetUserProfile(int userId)
        {
            return DBManager.First<UserProfile>("SELECT * FROM UserProfile WHERE UserId = @userId AND NOT IsDeleted", new { userId });
        }

        public static UserProfile GetUserProfileByUserName(string userName)
        {
            return DBManager.First<UserProfile>("SELECT * FROM UserProfile WHERE UserName = @userName AND NOT IsDeleted", new { userName });
        }

        public static UserProfile GetUserProfileWithDeletedByUserName(string userName)
        {
            // Same as GetUserProfileByUserName but without the IsDeleted condition, so a deleted
            // profile with that name can be returned.
            return DBManager.First<UserProfile>("SELECT * FROM UserProfile WHERE UserName = @userName", new { userName });
        }

        public static UserProfile GetUserProfileByUserNameDeletedORNot(string userName)
        {
            return GetUserProfileWithDeletedByUserName(userName);
        }

        public static int SaveUserProfile(UserProfile userProfile)
        {
            return (int)DBManager.Save(userProfile);
        }
    }

    public static class CountDBHelper
    {
        /// <summary>
        /// Picks one count statement by entity, runs it through DBManager.First&lt;int&gt; and
        /// wraps the number in an EntityCount; id, merchantRefId, terminalTypeId, fromDate and
        /// toDate are the values bound.
        /// </summary>
        public static EntityCount GetEntityCount(CountEntities entity, long bankId = 0, int id = 0, int nodeId = 0, int merchantRefId = 0,
            DateTime? fromDate = null, DateTime? toDate = null, int? status = null, int? terminalTypeId = null)
        {
            string sql;
            switch (entity)
            {
                case CountEntities.TerminalTemplateUpdated:
                    // Counts non-deleted terminals on template @id that have IsUpdated set; the
                    // next case counts those that do not.
                    sql = "SELECT count(*) FROM Terminal WHERE NOT IsDeleted AND TerminalTemplateId = @id AND IsUpdated";
                    break;
                case CountEntities.TerminalTemplateNotUpdated:
                    sql = "SELECT count(*) FROM Terminal WHERE NOT IsDeleted AND TerminalTemplateId = @id AND NOT IsUpdated";
                    break;
                default:
                    // Every other entity counts the merchant's transaction requests, joined to
                    // Terminal by NodeId so the type filter can apply, and each null filter
                    // switches its condition off. The ::timestamp casts give PostgreSQL a type for
                    // the date parameters in the IS NULL tests. Both bounds are inclusive:
                    // fromDate set and toDate null counts every request at or after fromDate.
                    sql = "SELECT count(*) FROM TransactionRequest r JOIN Terminal t ON t.NodeId = r.NodeId WHERE r.MerchantRefId = @merchantRefId" +
                        " AND (@terminalTypeId IS NULL OR t.TerminalTypeId = @terminalTypeId) AND (@fromDate::timestamp IS NULL OR r.RequestDate >= @fromDate::timestamp) AND (@toDate::timestamp IS NULL OR r.RequestDate <= @toDate::timestamp)";
                    break;
            }
            return new EntityCount { Count = DBManager.First<int>(sql, new { id, merchantRefId, terminalTypeId, fromDate, toDate }) };
        }
    }
}
