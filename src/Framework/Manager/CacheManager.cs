/*
 * Holds shared process-wide state behind the single Instance. It keeps the terminal ids in use,
 * loaded from the Terminal table on first need and extended by AddNewTerminalId, and a set of ids
 * booked but not yet saved. One lock guards both, so booking checks an id against the ids in use
 * and the booked ids in one step. The currency, merchant and state lists and the bank
 * configuration are read from the database on every access, not kept. SharedList lets callers
 * change a list from several threads and enumerate over a snapshot.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;
using SOLRANEX.DBHelper;

namespace Framework.Manager
{
    public class CacheManager
    {
        public static readonly CacheManager Instance = new CacheManager();

        /// <summary>
        /// Guards terminalIds and bookedTerminalIds together; Ids() is only called while this lock
        /// is held.
        /// </summary>
        private readonly object idsLock = new object();
        private List<decimal> terminalIds;
        private readonly HashSet<decimal> bookedTerminalIds = new HashSet<decimal>();

        /// <summary>The bulk terminal files being saved, shared by SaveBulkTerminal and StopSaveBulkTerminal.</summary>
        public SharedList<BulkTerminalMaster> BulkTerminalMasterList { get; } = new SharedList<BulkTerminalMaster>();

        /// <summary>The terminal ids in use, loaded once from the terminals.</summary>
        public List<decimal> TerminalIDsList
        {
            get
            {
                lock (idsLock)
                {
                    // Returns a copy, so callers cannot change the cached list outside the lock.
                    return Ids().ToList();
                }
            }
        }

        private List<decimal> Ids()
        {
            // Loaded once; later terminals reach this list only through AddNewTerminalId.
            return terminalIds ?? (terminalIds = DBManager.Query<decimal>("SELECT TerminalId FROM Terminal"));
        }

        public List<Currency> CurrencyList
        {
            get { return DBManager.Query<Currency>("SELECT * FROM Currency ORDER BY Id"); }
        }

        public List<Merchant> MerchantList
        {
            get { return DBManager.Query<Merchant>("SELECT * FROM Merchant WHERE NOT IsDeleted"); }
        }

        public List<State> StateList
        {
            get { return DBManager.Query<State>("SELECT * FROM State ORDER BY Id"); }
        }

        public BankConfiguration GetBankConfiguration(long bankId)
        {
            // When the bank has no row, a new configuration with only BankId set is returned,
            // never null.
            return DBManager.First<BankConfiguration>("SELECT * FROM BankConfiguration WHERE BankId = @bankId", new { bankId })
                ?? new BankConfiguration { BankId = bankId };
        }

        /// <summary>Books a terminal id; false when it is booked already or in use.</summary>
        public bool AddNewBookedTerminalId(decimal terminalId)
        {
            lock (idsLock)
            {
                // The in-use check runs first, and HashSet.Add returns false for an id already
                // booked; booking 1001 twice gives true, then false.
                return !Ids().Contains(terminalId) && bookedTerminalIds.Add(terminalId);
            }
        }

        public void DeleteBookedTerminalId(decimal terminalId)
        {
            lock (idsLock)
            {
                // Removing an id that isn't booked does nothing.
                bookedTerminalIds.Remove(terminalId);
            }
        }

        public void AddNewTerminalId(decimal terminalId)
        {
            lock (idsLock)
            {
                Ids().Add(terminalId);
            }
        }
    }

    /// <summary>A list that several requests change at once; it is read through a copy.</summary>
    public class SharedList<TItem> : IEnumerable<TItem>
    {
        private readonly List<TItem> items = new List<TItem>();

        public void Add(TItem item)
        {
            lock (items) { items.Add(item); }
        }

        public bool Remove(TItem item)
        {
            lock (items) { return items.Remove(item); }
        }

        public IEnumerator<TItem> GetEnumerator()
        {
            // Enumerates a copy taken under the lock, so an Add or Remove during a foreach neither
            // blocks on it nor breaks it.
            lock (items) { return items.ToList().GetEnumerator(); }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
