/*
 * Numbering runs under one static lock. The next number is the bank's configured range start plus
 * the number of mVisa accounts the bank already has. While that number stays within the range and
 * a BIN is configured, the BIN plus the number is saved as a new temporary account.
 */
using Common.DbPropertyLayer;
using Common.Message.SwitchMessages;
using Framework.Core;
using Framework.Definitions;
using Framework.Manager;
using SOLRANEX.DBHelper;
using SOLRANEX.Security;

namespace SOLRANEX.TerminalManagement
{
    /// <summary>
    /// Creates a temporary mVisa account numbered from the bank's mVisa BIN range, stored encrypted;
    /// NewId stays empty when the range is used up.
    /// </summary>
    public class MVisaBinMerchant : TransformOperationBase<MVisaBinMerchantReq, MVisaBinMerchantRes>
    {
        private static readonly object numberLock = new object();

        protected override void Execute(MVisaBinMerchantReq requestParameter, MVisaBinMerchantRes responseParameter)
        {
            BankConfiguration bank = CacheManager.Instance.GetBankConfiguration(requestParameter.BankId);
            lock (numberLock)
            {
                // Counting and saving inside the same lock keeps two requests in this process from
                // taking one number.
                long used = DBManager.First<long>("SELECT count(*) FROM mVisaAccount WHERE BankId = @BankId", requestParameter);
                long number = bank.mVisaRangeFrom + used;
                if (!string.IsNullOrEmpty(bank.mVisaBin) && number <= bank.mVisaRangeTo)
                {
                    // Example: a range starting at 1000 with 5 existing accounts gives 1005,
                    // padded to 0000001005 and appended to the BIN.
                    string accountNumber = bank.mVisaBin + number.ToString().PadLeft(10, '0');
                    responseParameter.NewId = mVisaAccountDBHelper.SavemVisaAccount(new mVisaAccount
                    {
                        AccountId = RC4DataEncryption.EncryptData(accountNumber),
                        MerchantAccountId = RC4DataEncryption.EncryptData((requestParameter.IsMerchant ? "M" : "T") + accountNumber),
                        MerchantRefId = requestParameter.MerchantRefId,
                        BankId = requestParameter.BankId,
                        IsTemp = true
                    });
                }
            }
            responseParameter.Success = SuccessEnum.Success;
        }
    }
}
