/*
 * The request sends a whole Merchant, and the reply returns a subset of Merchant's fields under
 * the same names and types, apart from MerchantIdForSupportServices, a decimal like
 * Merchant.MerchantId.
 */
using Common.DbPropertyLayer;

namespace Common.Message.MerchantMessages
{
    public class FetchMerchantChannelReq : RequestBase { public Merchant Merchant { get; set; } }

    public class FetchMerchantChannelRes : ResponseBase
    {
        public string MerchantName { get; set; }
        public decimal MerchantIdForSupportServices { get; set; }
        public string Address1 { get; set; }
        public int? CategoryCodeId { get; set; }
        public decimal? Lang { get; set; }
        public decimal? Lat { get; set; }
        public int? StateId { get; set; }
        public bool IsTerminalsActive { get; set; }
        public bool IsmVisa { get; set; }
        public bool IsTahweel { get; set; }
        public int? WalletAccountId { get; set; }
        public int? mVisaAccountId { get; set; }
    }
}
