/*
 * Fills the channel response from the merchant's stored row, falling back to the merchant given in
 * the request. Account ids are copied only when their account rows exist.
 */
using Common.DbPropertyLayer;
using Common.Message.MerchantMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    /// <summary>The channel data of a merchant: its row, its wallet (Meeza Digital) and mVisa accounts.</summary>
    public class FetchMerchantChannel : TransformOperationBase<FetchMerchantChannelReq, FetchMerchantChannelRes>
    {
        protected override void Execute(FetchMerchantChannelReq requestParameter, FetchMerchantChannelRes responseParameter)
        {
            // A merchant not found by MerchantRefId is answered from the request's own merchant
            // data.
            Merchant merchant = MerchantDBHelper.GetMerchant(requestParameter.Merchant.MerchantRefId) ?? requestParameter.Merchant;
            responseParameter.MerchantName = merchant.MerchantName;
            // The response field takes the merchant's MerchantId.
            responseParameter.MerchantIdForSupportServices = merchant.MerchantId;
            responseParameter.Address1 = merchant.Address1;
            responseParameter.CategoryCodeId = merchant.CategoryCodeId;
            responseParameter.Lang = merchant.Lang;
            responseParameter.Lat = merchant.Lat;
            responseParameter.StateId = merchant.StateId;
            responseParameter.IsTerminalsActive = merchant.IsTerminalsActive;
            responseParameter.IsmVisa = merchant.IsmVisa;
            responseParameter.IsTahweel = merchant.IsTahweel;
            // A WalletAccountId whose account row no longer exists is left unset in the response
            // instead of being passed on.
            if (merchant.WalletAccountId.HasValue && WalletAccountDBHelper.GetWalletAccountById(merchant.WalletAccountId.Value) != null)
            {
                responseParameter.WalletAccountId = merchant.WalletAccountId;
            }
            // The same rule applies to the mVisa account id.
            if (merchant.mVisaAccountId.HasValue && mVisaAccountDBHelper.GetmVisaAccount(merchant.mVisaAccountId.Value) != null)
            {
                responseParameter.mVisaAccountId = merchant.mVisaAccountId;
            }
            responseParameter.Success = SuccessEnum.Success;
        }
    }
}
