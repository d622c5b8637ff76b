/*
 * Reads and writes bulk terminal files (master rows), their detail rows and bulk actions through
 * DBManager. Saves insert or update by key. Searches return one page with a TotalCount of all
 * matching rows.
 */
using System.Collections.Generic;
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;

namespace SOLRANEX.DBHelper
{
    public static class BulkTerminalMasterDBHelper
    {
        public static BulkTerminalMaster GetBulkTerminalMaster(long id)
        {
            return DBManager.First<BulkTerminalMaster>("SELECT * FROM BulkTerminalMaster WHERE Id = @id", new { id });
        }

        public static long SaveBulkTerminalMaster(BulkTerminalMaster master)
        {
            return DBManager.Save(master);
        }

        public static List<BulkTerminalMaster> SearchBulkTerminalMaster(SearchBulkTerminalMasterReq request)
        {
            // Page binds the request's properties by name. A null BankId or FileName drops that
            // filter, and FileName matches any part of the name case-insensitively, so 'term'
            // matches 'Terminals.csv'.
            return DBManager.Page<BulkTerminalMaster>("SELECT *, count(*) over () AS TotalCount FROM BulkTerminalMaster WHERE (@BankId IS NULL OR BankId = @BankId)" +
                " AND (@FileName IS NULL OR FileName ILIKE '%' || @FileName || '%') ORDER BY Id DESC", request);
        }
    }

    public static class BulkTerminalDetailsDBHelper
    {
        /// <summary>One row by id, or the rows of one file (an id or file of 0 or null is no filter).</summary>
        public static List<BulkTerminalDetails> GetBulkTerminalDetails(long? id, long? bulkTerminalMasterId)
        {
            // coalesce makes null act like 0. With both arguments unset, every detail row of every
            // file is returned, ordered by RowNum, then Id.
            return DBManager.Query<BulkTerminalDetails>("SELECT * FROM BulkTerminalDetails WHERE (coalesce(@id, 0) = 0 OR Id = @id)" +
                " AND (coalesce(@bulkTerminalMasterId, 0) = 0 OR BulkTerminalMasterId = @bulkTerminalMasterId) ORDER BY RowNum, Id", new { id, bulkTerminalMasterId });
        }

        public static long SaveBulkTerminalDetails(BulkTerminalDetails details)
        {
            return DBManager.Save(details);
        }

        public static List<BulkTerminalDetails> SearchBulkTerminalDetails(SearchBulkTerminalDetailsReq request)
        {
            // BulkTerminalMasterId is required here: a null value makes the comparison unknown, so
            // no rows come back.
            return DBManager.Page<BulkTerminalDetails>("SELECT *, count(*) over () AS TotalCount FROM BulkTerminalDetails WHERE BulkTerminalMasterId = @BulkTerminalMasterId" +
                " AND (@RecordStatus IS NULL OR RecordStatus = @RecordStatus) ORDER BY RowNum, Id", request);
        }
    }

    public static class BulkActionsDBHelper
    {
        /// <summary>The newest bulk action that matches the filters given.</summary>
        public static BulkActions GetBulkActions(long? id, int? statusId, long? bulkTerminalMasterId, bool? onSpot)
        {
            // Each null argument drops its filter. The match with the highest Id is returned, or
            // null when nothing matches.
            return DBManager.First<BulkActions>("SELECT * FROM BulkActions WHERE (@id IS NULL OR Id = @id) AND (@statusId IS NULL OR StatusId = @statusId)" +
                " AND (@bulkTerminalMasterId IS NULL OR BulkTerminalMasterId = @bulkTerminalMasterId) AND (@onSpot IS NULL OR OnSpot = @onSpot) ORDER BY Id DESC LIMIT 1",
                new { id, statusId, bulkTerminalMasterId, onSpot });
        }

        public static long SaveBulkActions(BulkActions action)
        {
            return DBManager.Save(action);
        }
    }
}
