/*
 * Reads and writes inventory SIM cards, paper rolls and their history, and inventory terminals and
 * their history, through DBManager. Searches go through DBManager.Page and bind the request's
 * properties by name. Most queries leave out rows marked IsDeleted, so soft-deleted items are
 * neither found nor counted. Saves insert or update by key.
 */
using System.Collections.Generic;
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Common.Message.TerminalMessages.InventorySimCard;

namespace SOLRANEX.DBHelper
{
    public static class InventorySIMCardDBHelper
    {
        /// <summary>
        /// A shared prefix ending in a WHERE clause, so each use appends conditions that start with
        /// AND. The left join keeps cards that have no terminal; for those, TerminalId is null.
        /// </summary>
        private const string Select = "SELECT s.*, t.TerminalId, count(*) over () AS TotalCount FROM InventoryItems_SIMCard s LEFT JOIN Terminal t ON t.NodeId = s.TerminalNodeId WHERE NOT s.IsDeleted";

        public static List<InventoryItems_SIMCard> GetAllInventorySIMCards()
        {
            return DBManager.Query<InventoryItems_SIMCard>(Select + " ORDER BY s.Id");
        }

        public static InventoryItems_SIMCard GetInventorySIMCard(int id)
        {
            // A deleted card is not found, and null is returned.
            return DBManager.First<InventoryItems_SIMCard>(Select + " AND s.Id = @id", new { id });
        }

        public static long SaveInventorySIMCard(InventoryItems_SIMCard simCard)
        {
            return DBManager.Save(simCard);
        }

        public static List<InventoryItems_SIMCard> SearchInventorySimCard(SearchInventorySimCardReq request)
        {
            // Null filters are dropped. SerialNumber matches any part of the number
            // case-insensitively, while Operator and StatusId must match exactly.
            return DBManager.Page<InventoryItems_SIMCard>(Select +
                " AND (@SerialNumber IS NULL OR s.SerialNumber ILIKE '%' || @SerialNumber || '%')" +
                " AND (@Operator IS NULL OR s.Operator = @Operator) AND (@StatusId IS NULL OR s.StatusId = @StatusId) ORDER BY s.Id", request);
        }
    }

    public static class InventoryItems_PaperRollDBHelper
    {
        public static List<InventoryItems_PaperRoll> GetAllInventoryItems_PaperRolls()
        {
            return DBManager.Query<InventoryItems_PaperRoll>("SELECT * FROM InventoryItems_PaperRoll WHERE NOT IsDeleted ORDER BY Id");
        }

        public static InventoryItems_PaperRoll GetInventoryItems_PaperRoll(int id)
        {
            return DBManager.First<InventoryItems_PaperRoll>("SELECT * FROM InventoryItems_PaperRoll WHERE Id = @id AND NOT IsDeleted", new { id });
        }

        public static long SaveInventoryItems_PaperRoll(InventoryItems_PaperRoll paperRoll)
        {
            return DBManager.Save(paperRoll);
        }

        public static List<InventoryItems_PaperRoll> SearchInventoryPaperRoll(SearchInventoryPaperRollReq request)
        {
            // Location matches any part of the location case-insensitively; a null BankId keeps
            // every bank.
            return DBManager.Page<InventoryItems_PaperRoll>("SELECT *, count(*) over () AS TotalCount FROM InventoryItems_PaperRoll WHERE NOT IsDeleted" +
                " AND (@Location IS NULL OR Location ILIKE '%' || @Location || '%') AND (@BankId IS NULL OR BankId = @BankId) ORDER BY Id", request);
        }
    }

    public static class InventoryItems_PaperRollHistoryDBHelper
    {
        public static long SaveInventoryItems_PaperRollHistory(InventoryItemsPaperRollHistory history)
        {
            return DBManager.Save(history);
        }

        /// <summary>Deletes one history row (id) or, with id 0, every history row of the paper roll.</summary>
        public static void DeleteByInventoryPaperRollId(long id, long inventoryPaperRollId)
        {
            // With id 0 the Id condition holds for every row, so all of the roll's history is
            // deleted. With any other id, only that row is deleted, and only if it belongs to the
            // roll.
            DBManager.Execute("DELETE FROM InventoryItems_PaperRollHistory WHERE Inventory_PaperRoll_Id = @inventoryPaperRollId AND (@id = 0 OR Id = @id)", new { id, inventoryPaperRollId });
        }

        public static List<InventoryItemsPaperRollHistory> SearchInventoryPaperRollHistory(SearchInventoryPaperRollHistoryReq request)
        {
            // Newest actions first; Id breaks ties between equal ActionDate values.
            return DBManager.Page<InventoryItemsPaperRollHistory>("SELECT *, count(*) over () AS TotalCount FROM InventoryItems_PaperRollHistory" +
                " WHERE Inventory_PaperRoll_Id = @InventoryPaperRollId ORDER BY ActionDate DESC, Id DESC", request);
        }
    }

    public static class InventoryTerminalDBHelper
    {
        /// <summary>
        /// A shared prefix ending in a WHERE clause; callers append conditions that start with AND,
        /// so deleted terminals are never returned.
        /// </summary>
        private const string Select = "SELECT * FROM InventoryItems_InventoryTerminal WHERE NOT IsDeleted";

        public static bool CheckInventoryTerminalExist(int id, string serialNumber)
        {
            // True when another non-deleted terminal has this serial number. The row with the
            // given id is left out, so re-saving an item with its own serial does not count as a
            // clash.
            return DBManager.First<bool>("SELECT EXISTS (" + Select + " AND SerialNumber = @serialNumber AND Id <> @id)", new { id, serialNumber });
        }

        public static InventoryTerminal GetInventoryTerminal(int id)
        {
            return DBManager.First<InventoryTerminal>(Select + " AND Id = @id", new { id });
        }

        public static InventoryTerminal GetInventoryTerminalByNodeId(int nodeId)
        {
            return DBManager.First<InventoryTerminal>(Select + " AND TerminalNodeId = @nodeId", new { nodeId });
        }

        public static InventoryTerminal GetInventoryTerminalBySerialNumber(string serialNumber)
        {
            return DBManager.First<InventoryTerminal>(Select + " AND SerialNumber = @serialNumber", new { serialNumber });
        }

        public static List<InventoryTerminal> GetInventoryTerminals()
        {
            return DBManager.Query<InventoryTerminal>(Select + " ORDER BY Id");
        }

        /// <summary>The inventory terminals of the merchant's bank that are in stock, not deployed on a terminal.</summary>
        public static List<InventoryTerminal> GetTerminalsForDeploy(int merchantRefId)
        {
            // StatusId 3 is the status that SearchInventoryTerminal labels InStock. An unknown
            // merchant makes the subquery null, and then no rows come back.
            return DBManager.Query<InventoryTerminal>(Select + " AND TerminalNodeId IS NULL AND StatusId = 3" +
                " AND BankId = (SELECT BankId FROM Merchant WHERE MerchantRefId = @merchantRefId) ORDER BY Id", new { merchantRefId });
        }

        public static int SaveInventoryTerminal(InventoryTerminal inventoryTerminal)
        {
            // Narrows DBManager's long key to int.
            return (int)DBManager.Save(inventoryTerminal);
        }

        public static List<SearchInventoryTerminal> SearchInventoryTerminal(SearchInventoryTerminalReq request)
        {
            // The window counts run over all matching rows before LIMIT, so TotalCount and the
            // per-status totals are the same on every page. A StatusId filter also narrows these
            // totals, leaving the other statuses at 0. A status outside 1 to 5 gives a null
            // Status, and a missing type gives a null TerminalType.
            return DBManager.Page<SearchInventoryTerminal>(
                "SELECT i.Id, i.SerialNumber, i.PurchasedDate, i.DeployDate, tt.TypeName AS TerminalType," +
                " CASE i.StatusId WHEN 1 THEN 'Deployed' WHEN 2 THEN 'Deleted' WHEN 3 THEN 'InStock' WHEN 4 THEN 'InMaintainence' WHEN 5 THEN 'TerminatedLost' END AS Status," +
                " count(*) over () AS TotalCount, count(*) FILTER (WHERE i.StatusId = 1) over () AS TotalActive," +
                " count(*) FILTER (WHERE i.StatusId = 3) over () AS TotalStock, count(*) FILTER (WHERE i.StatusId = 5) over () AS TotalTerminatedLost," +
                " count(*) FILTER (WHERE i.StatusId = 4) over () AS TotalInMaintainence" +
                " FROM InventoryItems_InventoryTerminal i LEFT JOIN TerminalType tt ON tt.Id = i.TerminalTypeId WHERE NOT i.IsDeleted" +
                " AND (@SerialNumber IS NULL OR i.SerialNumber ILIKE '%' || @SerialNumber || '%') AND (@StatusId IS NULL OR i.StatusId = @StatusId)" +
                " AND (@TerminalTypeId IS NULL OR i.TerminalTypeId = @TerminalTypeId) AND (@BankId IS NULL OR i.BankId = @BankId) ORDER BY i.Id", request);
        }
    }

    public static class InventoryTerminalHistoryDBHelper
    {
        public static List<InventoryTerminalHistory> GetAllInventoryTerminal_Histories(int inventoryId)
        {
            // Returns every history row of the inventory item, lowest Id first.
            return DBManager.Query<InventoryTerminalHistory>("SELECT * FROM InventoryTerminal_History WHERE InventoryId = @inventoryId ORDER BY Id", new { inventoryId });
        }

        public static long SaveInventoryTerminal_History(InventoryTerminalHistory history)
        {
            return DBManager.Save(history);
        }

        public static void DeleteObject(InventoryTerminalHistory history)
        {
            // Deletes the row whose key matches the history's key property; the other fields are
            // ignored.
            DBManager.Delete(history);
        }
    }
}
