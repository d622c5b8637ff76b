/*
 * Pairs a request with a reply for fetching one SIM card by InventoryId, fetching all of them,
 * saving one and searching. The search adds serial, operator and status filters on top of
 * SearchRequestBase paging.
 */
using System.Collections.Generic;
using Common.DbPropertyLayer;

namespace Common.Message.TerminalMessages.InventorySimCard
{
    public class FetchInventorySimCardReq : RequestBase { public int InventoryId { get; set; } }
    public class FetchInventorySimCardRes : ResponseBase { public InventoryItems_SIMCard InventSimCard { get; set; } }
    public class FetchAllInventorySimCardReq : RequestBase { }
    public class FetchAllInventorySimCardRes : ResponseBase { public List<InventoryItems_SIMCard> InventorySimCards { get; set; } }
    public class SaveInventorySimCardReq : RequestBase { public InventoryItems_SIMCard InventSimCard { get; set; } }
    public class SaveInventorySimCardRes : ResponseBase { }
    public class SearchInventorySimCardReq : SearchRequestBase
    {
        public bool IsForExport { get; set; }
        public string SerialNumber { get; set; }
        public string Operator { get; set; }
        public int? StatusId { get; set; }
    }
    /// <summary>
    /// TotalCount covers the whole search, so with the default PageSize of 10, a TotalCount of 45
    /// spans 5 pages and the last page holds 5 rows.
    /// </summary>
    public class SearchInventorySimCardRes : ResponseBase { public List<InventoryItems_SIMCard> InventorySimCards { get; set; } public int TotalCount { get; set; } }
}
