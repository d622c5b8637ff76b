/*
 * Builds the detail view of one terminal by node id. It starts from the terminal row and, when
 * allowed merchants are requested, adds data looked up from many other tables. Which extra lookups
 * run depends on the terminal type: POS and ATM add the inventory serial and template name, while
 * WEB adds wallet and mVisa account data. A details flag further adds the application version, a
 * status label, and comma-joined merchant and branch names. When no terminal is found, nothing but
 * Success is set.
 */
using Common.Constants;
using Common.Constants.Resources;
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using SOLRANEX.DBHelper;
using SOLRANEX.Security;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRANEX.TerminalManagement
{
    public class FetchTerminal : FetchTerminal<FetchTerminalReq, FetchTerminalRes>
    {
    }
    public class FetchTerminal<T, R> : TransformOperationBase<T, R>
        where T : FetchTerminalReq, new() where R : FetchTerminalRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            // A missing node yields a null Terminal. Every later step is guarded on it, so the
            // response still reports success.
            responseParameter.Terminal = TerminalDBHelper.GetTerminal(requestParameter.NodeId);
            if (responseParameter.Terminal != null)
                responseParameter.BankId = responseParameter.Terminal.BankId;
            // Everything below needs both a found terminal and IncludeAllowedMerchants. Without
            // the flag, only Terminal and BankId are filled.
            if (responseParameter.Terminal != null && requestParameter.IncludeAllowedMerchants)
            {
                responseParameter.TerminalMerchants = TerminalMerchantDBHelper.GetTerminalMerchantByNodeId(responseParameter.Terminal.NodeId);
                // The VPOS configuration is loaded only when the global environment name equals
                // the Production enum name and the terminal is of the VirtualPOS type.
                if (SOLRANEX_App_GlobalResources.EnvironmentName.Equals(EnvironmentName.Production.ToString()) && responseParameter.Terminal != null && responseParameter.Terminal.TerminalTypeId == ((int)TerminalTypes.VirtualPOS))
                {
                    responseParameter.vposTerminalConfig = VposTerminalConfigDBHelper.GetVposTerminalConfig(responseParameter.Terminal.NodeId);
                }

                // Picks the first merchant flagged primary. If none is flagged, merchant is null
                // and the terminal counts as deletable.
                TerminalMerchantDetails merchant = responseParameter.TerminalMerchants.FirstOrDefault(m => m.IsPrimary);
                // Deletion is restricted only for a QRInstallment terminal whose primary merchant
                // is a pay-link merchant. Every other combination is deletable without counting
                // anything.
                if (merchant == null || !merchant.IsPayLink || responseParameter.Terminal.TerminalTypeId != ((int)TerminalTypes.QRInstallment))
                {
                    responseParameter.CanBeDeleted = true;
                }
                else
                {
                    // Counts transaction requests for the primary merchant's reference id,
                    // converted to int and limited to the QRInstallment type. Zeros and nulls are
                    // passed for the remaining parameters.
                    EntityCount count = CountDBHelper.GetEntityCount(CountEntities.TransactionRequestsByTerminalMerchant, 0, 0, 0, Convert.ToInt32(merchant.MerchantRefId), null, null, null, ((int)TerminalTypes.QRInstallment));
                    // Deletable only when more than one such request exists. A count of 2 allows
                    // deletion, while 0, 1 or a null result blocks it.
                    if (count != null && count.Count > 1)
                    {
                        responseParameter.CanBeDeleted = true;
                    }
                    else
                    {
                        responseParameter.CanBeDeleted = false;
                    }
                }
                // A null BankId is looked up as id 0 through GetValueOrDefault. BankName stays
                // unset if no bank comes back.
                var bank = BankDBHelper.GetBank(responseParameter.Terminal.BankId.GetValueOrDefault());
                if (bank != null)
                {
                    responseParameter.BankName = bank.Name;
                }
                // Whitespace-only emails are not copied over.
                if (!String.IsNullOrWhiteSpace(responseParameter.Terminal.TerminalEmail))
                {
                    responseParameter.TerminalEmail = responseParameter.Terminal.TerminalEmail;
                }
                // Type-specific data: POS and ATM read inventory and template data, WEB reads
                // payment accounts, and other types get neither.
                if (responseParameter.Terminal.TerminalTypeId == (int)TerminalTypes.POS || responseParameter.Terminal.TerminalTypeId == (int)TerminalTypes.ATM)
                {
                    var inventoryTerminal = InventoryTerminalDBHelper.GetInventoryTerminalByNodeId(responseParameter.Terminal.NodeId);
                    if (inventoryTerminal != null)
                    {
                        responseParameter.TerminalSerial = inventoryTerminal.SerialNumber;
                    }
                    // A missing template id becomes 0 here, and the name is filled only if a
                    // template is returned.
                    var terminalTemplate = TerminalTemplateDBHelper.GetTerminalTemplate(responseParameter.Terminal.TerminalTemplateId.GetValueOrDefault());
                    if (terminalTemplate != null)
                    {
                        responseParameter.TerminalTemplateName = terminalTemplate.TemplateName;
                    }
                }
                else if (responseParameter.Terminal.TerminalTypeId == (int)TerminalTypes.WEB)
                {
                    // The wallet's MobileNumber and MerchantIdTahweel are exposed as
                    // NotificationNumber and MeezaId.
                    if (responseParameter.Terminal.WalletAccountId.HasValue)
                    {
                        var walletAccount = WalletAccountDBHelper.GetWalletAccountById(responseParameter.Terminal.WalletAccountId.Value);
                        if (walletAccount != null)
                        {
                            responseParameter.NotificationNumber = walletAccount.MobileNumber;
                            responseParameter.MeezaId = walletAccount.MerchantIdTahweel;
                        }
                    }

                    if (responseParameter.Terminal.mVisaAccountId.HasValue)
                    {
                        var mVisaAccount = mVisaAccountDBHelper.GetmVisaAccount(responseParameter.Terminal.mVisaAccountId.Value);
                        if (mVisaAccount != null)
                        {
                            // Stored account ids are decrypted with RC4DataEncryption before the
                            // account object goes into the response. Blank values become null
                            // instead of being decrypted.
                            mVisaAccount.AccountId = String.IsNullOrWhiteSpace(mVisaAccount.AccountId) ? null : RC4DataEncryption.DecryptData(mVisaAccount.AccountId);
                            mVisaAccount.MerchantAccountId = String.IsNullOrWhiteSpace(mVisaAccount.MerchantAccountId) ? null : RC4DataEncryption.DecryptData(mVisaAccount.MerchantAccountId);
                            responseParameter.TerminalmVisaAccount = mVisaAccount;
                        }
                    }
                }
                // Display-only fields for a details screen, built only when IsFromDetails is set.
                if (requestParameter.IsFromDetails)
                {
                    if (responseParameter.Terminal != null && responseParameter.Terminal.ApplicationVersionId.HasValue)
                    {
                        var app = ApplicationVersionsDBHelper.GetApplicationVersion(responseParameter.Terminal.ApplicationVersionId.Value);
                        if (app != null)
                        {
                            responseParameter.AppName = app.VersionNo;
                        }
                    }
                    // Status label: Available and DeActive keep their own names, and any other
                    // status value is shown as Active.
                    if (responseParameter.Terminal.Status == Convert.ToInt32(TerminalStatus.Available))
                    {
                        responseParameter.TerminalStatusName = TerminalStatus.Available.ToString();
                    }
                    else
                    {
                        responseParameter.TerminalStatusName = responseParameter.Terminal.Status != Convert.ToInt32(TerminalStatus.DeActive) ? TerminalStatus.Active.ToString() : TerminalStatus.DeActive.ToString();
                    }
                    // Merchant and branch names are built only when at least one merchant is
                    // attached. The DigiQR terminal lookup sits inside this check too.
                    if (responseParameter.TerminalMerchants != null && responseParameter.TerminalMerchants.Count > 0)
                    {
                        foreach (TerminalMerchantDetails s in responseParameter.TerminalMerchants)
                        {
                            var merch = MerchantDBHelper.GetMerchant(s.MerchantRefId);
                            if (merch != null)
                            {
                                // Every attached merchant's name, not just the primary one's, is
                                // appended with a trailing comma. Appending to a null string
                                // starts from empty.
                                responseParameter.PrimaryMerchantName += merch.MerchantName + ",";
                            }
                            // Branch names build up the same way, only for merchants with a branch
                            // id whose branch is found.
                            if (s.MerchantBranchId.HasValue)
                            {
                                var branch = MerchantBranchDBHelper.GetMerchantBranch(s.MerchantBranchId.Value);
                                if (branch != null)
                                {
                                    responseParameter.MerchantBranchsName += branch.Name + ",";
                                }
                            }
                        }
                        if (responseParameter.Terminal.DigQRNodeId.HasValue)
                        {
                            var digTerminal = TerminalDBHelper.GetTerminal(responseParameter.Terminal.DigQRNodeId.Value);
                            if (digTerminal != null)
                            {
                                // Shown as the linked terminal's TerminalId and Name joined by a
                                // hyphen.
                                responseParameter.DigiQRTerminalName = digTerminal.TerminalId + "-" + digTerminal.Name;
                            }
                        }
                        // Strips the final comma, so "A,B," becomes "A,B".
                        if (responseParameter.PrimaryMerchantName != null)
                        {
                            responseParameter.PrimaryMerchantName = responseParameter.PrimaryMerchantName.Remove(responseParameter.PrimaryMerchantName.Length - 1);
                        }
                        if (responseParameter.MerchantBranchsName != null)
                        {
                            responseParameter.MerchantBranchsName = responseParameter.MerchantBranchsName.Remove(responseParameter.MerchantBranchsName.Length - 1);
                        }


                    }
                }

            }
            // Success is set even when no terminal was found.
            responseParameter.Success = SuccessEnum.True;
        }
    }
}
