/*
 * Groups into one request the merchant's details, the terminal's id and status, the wallet owner's
 * identity and contact, and the parent merchant fields, plus a SecureHash. The reply carries a
 * Success flag, a Message and a MerchantIdTahweel.
 */
namespace Common.Message.IntegrationMessages.PWMS
{
    /// <summary>Registers a merchant's terminal with the PWMS (Meeza Digital wallet) server.</summary>
    public class RegisterMerchantReq
    {
        public string MID { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string MerchantCategoryCode { get; set; }
        /// <summary>
        /// Both coordinates are non-nullable decimals, unlike Merchant.Lat and Lang, so a missing
        /// coordinate needs a value picked before the request is filled.
        /// </summary>
        public decimal CoordinatesLatitude { get; set; }
        public decimal CoordinatesLongitude { get; set; }
        public long TerminalIDForWallet { get; set; }
        public int TahweelSchemeID { get; set; }
        public int TahweelBankId { get; set; }
        public long CubeBankId { get; set; }
        public bool TahweelIsParentMerchant { get; set; }
        public string TahweelParentMerchantIdTahweel { get; set; }
        public int? IssuancePlaceOfficeId { get; set; }
        public string IdentificationNumber { get; set; }
        public string NationalId { get; set; }
        public int? IdentificationType { get; set; }
        public string MobileNumber { get; set; }
        public string ChannelId { get; set; }
        public bool Suspend { get; set; }
        public bool IsMerchantActive { get; set; }
        public int TerminalStatus { get; set; }
        public int MerchantType { get; set; }
        public int ParentMerchantType { get; set; }
        /// <summary>
        /// SecureHashKeys names MobileNumber, MID, IdentificationNumber and ChannelId, which are
        /// also fields of this request.
        /// </summary>
        public string SecureHash { get; set; }
    }

    public class RegisterMerchantRes
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string MerchantIdTahweel { get; set; }
    }
}
