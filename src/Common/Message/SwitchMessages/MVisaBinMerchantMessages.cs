/*
 * The request names a bank and, through IsMerchant and MerchantRefId, a merchant; the reply's
 * NewId is nullable, so it may carry no id.
 */
namespace Common.Message.SwitchMessages
{
    public class MVisaBinMerchantReq : RequestBase
    {
        public long BankId { get; set; }
        public bool IsMerchant { get; set; }
        public int MerchantRefId { get; set; }
    }

    public class MVisaBinMerchantRes : ResponseBase { public int? NewId { get; set; } }
}
