/*
 * Creates a new POS, ATM, VPOS, WEB or POSM_POS terminal under a primary merchant.
 * FillPipelineData and FillCurrentDataForAudit set audit metadata, ValidateRequest checks the
 * request against the merchant, its channel settings and existing terminals and users,
 * BeforeExecute clears fields that do not apply to the terminal type, and Execute saves the
 * terminal through a type-specific helper. ValidateRequest stores PrimaryMerchant, merchantChannel
 * and InventoryTerminal in fields that Execute and the helpers read, so it has to run before
 * Execute. Execute maps the request into the shared terminalObj entity, and the helper for the
 * terminal's type attaches merchant links and other child records to it and commits the unit of
 * work; POS, ATM, WEB and test-environment POSM_POS terminals then get a login user. Finally the
 * terminal-ID cache is updated, an activation audit is queued as a background job, and the
 * serviceLogs trace built up by every stage is written out.
 */
using AutoMapper;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message;
using Common.Message.IntegrationMessages.PWMS;
using Common.Message.MerchantMessages;
using Common.Message.SwitchMessages;
using Common.Message.TerminalMessages;
using Common.Message.UserMessages;
using Framework.Core;
using Framework.Manager;
using Hangfire;
using SOLRANEX.DBHelper;
using SOLRANEX.HostsCommunicatorEngine;
using SOLRANEX.Security;
using SOLRANEX.UserManagement;
using SOLRANEX.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ResourceManager = Common.Constants.Resources.SOLRANEX_App_GlobalResources;
using Framework.Definitions;

namespace SOLRANEX.TerminalManagement
{
    /// <summary>
    /// Closed form for callers: it fixes the generic operation to DeployTerminalReq and
    /// DeployTerminalRes and adds nothing else.
    /// </summary>
    public class DeployTerminal : DeployTerminal<DeployTerminalReq, DeployTerminalRes>
    {
    }

    /// <summary>
    /// T and R may be any subclasses of the deploy messages; the new() constraint on T is needed by
    /// FillCurrentDataForAudit, which builds its audit snapshot with new T().
    /// </summary>
    public class DeployTerminal<T, R> : Framework.Core.TransformOperationBase<T, R>
       where T : Common.Message.TerminalMessages.DeployTerminalReq, new()
       where R : Common.Message.TerminalMessages.DeployTerminalRes, new()
    {
        /// <summary>
        /// Loaded in ValidateRequest from PrimaryMerchantRefId, and ValidateRequest throws when it
        /// comes back null, so Execute and the helpers read it without null checks.
        /// </summary>
        protected Merchant PrimaryMerchant = null;
        /// <summary>
        /// Set only for POS and ATM terminals, where ValidateRequest requires InventoryId to
        /// resolve; it stays null for the other types, whose Execute branches never read it.
        /// </summary>
        protected InventoryTerminal InventoryTerminal = null;
        /// <summary>
        /// Maps a merchant reference id, as text, to a branch id. Execute fills it from
        /// MerchantsBranch entries of the form "ref-branch" when not running as a background task;
        /// the helpers look up each linked merchant here, and in background mode it stays empty and
        /// they read MerchantsBranch[0] instead.
        /// </summary>
        protected Dictionary<string, long> merchantsBranch = null;
        /// <summary>
        /// Channel settings of the primary merchant, fetched in ValidateRequest. Its account ids
        /// and IsmVisa/IsTahweel flags gate web terminals there, and its MID, name, address,
        /// category, coordinates, state and wallet id feed RegisterTerminalForTahweel.
        /// </summary>
        protected FetchMerchantChannelRes merchantChannel = null;
        /// <summary>
        /// Timing trace for one run of the operation: each stage appends Start/End lines with the
        /// terminal and node ids. Execute hands the whole buffer to LogManager once, at its end or
        /// in its catch block, so the earlier stages' lines are written only then.
        /// </summary>
        private StringBuilder serviceLogs = new StringBuilder();
        /// <summary>
        /// Shared AutoMapper instance that turns the message-layer objects (Terminal,
        /// TerminalMerchant, InventoryTerminal and others) into the EntityDBHelper entity types the
        /// unit of work stores.
        /// </summary>
        private readonly IMapper mapper = SOLRANEX.EntityDBHelper.AutoMapperConfig.Mapper;
        /// <summary>
        /// Entity being created. Execute replaces this initial instance with the mapped request
        /// terminal, the helpers add merchant links, inventory, template, wallet or config children
        /// to it and insert it, and NodeId is read back from it after CurrentUow.Commit.
        /// </summary>
        private SOLRANEX.EntityDBHelper.Terminal terminalObj = new SOLRANEX.EntityDBHelper.Terminal();
        private static readonly object objDQRTerminalSave = new object();
        private static readonly object objWebTerminalSave = new object();
        private static readonly object objPosmPosTerminalSave = new object();
        private static bool isTahweelRegistar = false;

        #region Validate
        /// <summary>
        /// Fills pipeline and audit metadata from the request: the node id as PipelineMagicField
        /// (null unless positive), the bank id, and an action chosen from NodeId and IsDeleted.
        /// NodeId 0 gives Add, NodeId 57 with IsDeleted false gives Edit, and NodeId 57 with
        /// IsDeleted true gives Delete; when Terminal is null, only the operation, permission and
        /// audit flag are set.
        /// </summary>
        public override void FillPipelineData(T requestParameter)
        {
            // Null-conditional access keeps this log line from failing on a null Terminal, which
            // ValidateRequest rejects.
            serviceLogs.AppendLine(string.Format("--- Start FillPipelineData TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal?.TerminalId, requestParameter.Terminal?.NodeId, DateTime.Now));
            base.IsAllowAudit = true;
            base.PipelineMagicField = (requestParameter.Terminal != null && requestParameter.Terminal.NodeId > 0) ? requestParameter.Terminal.NodeId.ToString() : null;
            // Add, Edit and Delete all run under the EditTerminal operation and approval
            // permission; only PipelineAction tells them apart.
            base.PipelineOperation = Common.Constants.PipelineOperations.EditTerminal;
            base.PermisionForApproved = Common.Constants.PipelineOperations.EditTerminal;
            if (requestParameter.Terminal != null)
            {
                base.BankIdForAudit = requestParameter.Terminal.BankId;
                if ((requestParameter.Terminal.NodeId > 0) && (!requestParameter.Terminal.IsDeleted))
                {
                    base.PipelineAction = Common.Constants.PipelineActions.Edit;
                }
                else if ((requestParameter.Terminal.NodeId > 0) && (requestParameter.Terminal.IsDeleted))
                {
                    base.PipelineAction = Common.Constants.PipelineActions.Delete;
                }
                else
                {
                    base.PipelineAction = Common.Constants.PipelineActions.Add;
                }
            }
            serviceLogs.AppendLine(string.Format("--- End FillPipelineData TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal?.TerminalId, requestParameter.Terminal?.NodeId, DateTime.Now));
        }

        /// <summary>
        /// Stores the audit "before" image. For a new terminal (NodeId not positive, or no row
        /// found), it is an empty Terminal with empty merchant arrays rather than null. For an
        /// existing terminal, it is the stored row plus its linked account when mVisaAccountId is
        /// set. The merchant and branch arrays are empty in both cases.
        /// </summary>
        public override void FillCurrentDataForAudit(T request)
        {
            serviceLogs.AppendLine(string.Format("--- Start FillCurrentDataForAudit TerminalId:{0} - NodeId: {1} - Date {2}", request.Terminal?.TerminalId, request.Terminal?.NodeId, DateTime.Now));
            T terminalData = new T();
            Terminal terminal = null;
            // With a null Terminal the lifted comparison null > 0 is false, so no lookup is made
            // and the empty snapshot is used.
            if (request.Terminal?.NodeId > 0)
            {
                terminal = TerminalDBHelper.GetTerminal(request.Terminal.NodeId);
            }

            if (terminal == null)
            {
                terminalData.Terminal = new Terminal();
                terminalData.TerminalmVisaAccount = null;
                terminalData.AllowedMerchants = new string[] { };
                terminalData.MerchantsBranch = new string[] { };
            }
            else
            {
                terminalData.Terminal = terminal;
                if (terminal.mVisaAccountId.HasValue)
                {
                    serviceLogs.AppendLine(string.Format("--- Start GetmVisaAccount TerminalId:{0} - NodeId: {1} - Date {2}", request.Terminal.TerminalId, request.Terminal.NodeId, DateTime.Now));
                    terminalData.TerminalmVisaAccount = mVisaAccountDBHelper.GetmVisaAccount(terminal.mVisaAccountId.GetValueOrDefault());
                    serviceLogs.AppendLine(string.Format("--- End GetmVisaAccount TerminalId:{0} - NodeId: {1} - Date {2}", request.Terminal.TerminalId, request.Terminal.NodeId, DateTime.Now));
                }
                terminalData.AllowedMerchants = new string[] { };
                terminalData.MerchantsBranch = new string[] { };

            }
            base.CurrentDataForAudit = terminalData;
            serviceLogs.AppendLine(string.Format("--- End FillCurrentDataForAudit TerminalId:{0} - NodeId: {1} - Date {2}", request.Terminal?.TerminalId, request.Terminal?.NodeId, DateTime.Now));
        }

        /// <summary>
        /// Rejects the request with business exceptions before anything is written. As side effects
        /// it loads PrimaryMerchant, merchantChannel and, for POS and ATM, InventoryTerminal for
        /// Execute to use. Checks run in order and the first failure wins, so a request with no
        /// primary merchant and also a bad TerminalId reports the merchant.
        /// </summary>
        protected override void ValidateRequest(T requestParameter)
        {
            serviceLogs.AppendLine(string.Format("--- Start ValidateRequest TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal?.TerminalId, requestParameter.Terminal?.NodeId, DateTime.Now));
            // Every later check, and the BeforeExecute and Execute stages, dereference Terminal
            // without null checks, so this guard comes first.
            if (requestParameter.Terminal == null)
            {
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }
            serviceLogs.AppendLine(string.Format("--- Start GetMerchant TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
            PrimaryMerchant = MerchantDBHelper.GetMerchant(requestParameter.PrimaryMerchantRefId, false);
            serviceLogs.AppendLine(string.Format("--- End GetMerchant TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
            if (PrimaryMerchant == null)
            {
                throw new SOLRANEXBusinessException("Please select primary merchant");
            }
            // Zero or negative terminal ids are refused here, before the channel lookup.
            if (requestParameter.Terminal.TerminalId <= 0)
            {
                throw new SOLRANEXBusinessException("Terminal ID is not valid");
            }
            serviceLogs.AppendLine(string.Format("--- Start FetchMerchantChannel TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
            // The channel response is kept in merchantChannel for the web-channel checks below and
            // for RegisterTerminalForTahweel.
            FetchMerchantChannel fetchMerchantChannel = new FetchMerchantChannel() { AllowAnonymous = true };
            merchantChannel = fetchMerchantChannel.ExecuteOperation(new FetchMerchantChannelReq()
            {
                Merchant = PrimaryMerchant
            });
            serviceLogs.AppendLine(string.Format("--- End FetchMerchantChannel TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
            // Only POS and ATM deploy a device from inventory, so only they need InventoryId to
            // resolve.
            if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.POS || requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.ATM)
            {
                serviceLogs.AppendLine(string.Format("--- Start GetInventoryTerminal TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                InventoryTerminal = InventoryTerminalDBHelper.GetInventoryTerminal(requestParameter.InventoryId);
                serviceLogs.AppendLine(string.Format("--- End GetInventoryTerminal TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                if (InventoryTerminal == null)
                {
                    throw new SOLRANEXBusinessException("Please select terminal serial");
                }
            }
            // For WEB terminals, each requested channel needs the matching account on the primary
            // merchant: IsTahweel needs WalletAccountId and IsMVisa needs mVisaAccountId.
            if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.WEB && requestParameter.Terminal.IsTahweel && !merchantChannel.WalletAccountId.HasValue)
            {
                throw new SOLRANEXBusinessException("Primary merchant isn't enabled for Meeza Digital");
            }
            if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.WEB && requestParameter.Terminal.IsMVisa && !merchantChannel.mVisaAccountId.HasValue)
            {
                throw new SOLRANEXBusinessException("Primary merchant isn't enabled for mVisa");
            }
            // If the merchant's channel is switched off (IsmVisa or IsTahweel false), a web
            // terminal may still request that channel, but only in suspended state. For example,
            // IsMVisa true with merchant IsmVisa false and SuspendmVisa false throws; the same
            // request with SuspendmVisa true passes.
            if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.WEB && requestParameter.Terminal.IsMVisa && !merchantChannel.IsmVisa && !requestParameter.Terminal.SuspendmVisa)
            {
                throw new SOLRANEXBusinessException("Primary merchant has Suspended mVisa , must Suspend Terminal mVisa");
            }
            if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.WEB && requestParameter.Terminal.IsTahweel && !merchantChannel.IsTahweel && !requestParameter.Terminal.SuspendTahweel)
            {
                throw new SOLRANEXBusinessException("Primary merchant has Suspended Meeza Digital , must Suspend terminal Tahweel");
            }

            // POS, ATM and VPOS terminals reach the QR channels through a separate digital QR
            // terminal, so enabling IsTahweel or IsMVisa on them requires DigQRNodeId.
            if ((requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.POS || requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.ATM || requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.VPOS)
                && (requestParameter.Terminal.IsTahweel || requestParameter.Terminal.IsMVisa) && !requestParameter.Terminal.DigQRNodeId.HasValue)
            {
                throw new SOLRANEXBusinessException("Please select digital QR terminal");
            }

            // At least one of IsCard, IsTahweel and IsMVisa must be set. IsPayOnDelivery alone is
            // still refused, only with a different message.
            if ((requestParameter.Terminal.IsCard == false
              && requestParameter.Terminal.IsTahweel == false
              && requestParameter.Terminal.IsMVisa == false))
            {
                if (requestParameter.Terminal.IsPayOnDelivery) throw new SOLRANEXBusinessException("Please choose terminal payment type");

                throw new SOLRANEXBusinessException("Please choose terminal channel");
            }
            // Counts the decimal digits of the id: 12345 has five and is refused, while 123456
            // passes.
            if (requestParameter.Terminal.TerminalId > 0 && requestParameter.Terminal.TerminalId.ToString().Length < 6)
            {
                throw new SOLRANEXBusinessException("Terminal Id shouldn't be less than 6 digits");
            }
            // AcquirerTerminalId must be unique within the terminal's bank, though a match on the
            // same NodeId is accepted. BankId must have a value here, since .Value throws
            // InvalidOperationException on null.
            if (!String.IsNullOrWhiteSpace(requestParameter.Terminal.AcquirerTerminalId))
            {
                Terminal term = TerminalDBHelper.GetTerminalByAcquirerTerminalId(requestParameter.Terminal.AcquirerTerminalId, requestParameter.Terminal.BankId.Value);
                if ((term != null) && (term.NodeId != requestParameter.Terminal.NodeId))
                {
                    throw new SOLRANEXBusinessException(MwServerConstants.InvalidTerminalAquirerId);
                }
            }
            serviceLogs.AppendLine(string.Format("--- Start GetTerminalByTerminalId TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
            // Any existing terminal with this TerminalId is refused, whatever its NodeId, so the
            // operation can only create terminals and never re-save one.
            Terminal terminalByTerminalId = TerminalDBHelper.GetTerminalByTerminalId(requestParameter.Terminal.TerminalId);
            serviceLogs.AppendLine(string.Format("--- End GetTerminalByTerminalId TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
            if (terminalByTerminalId != null)
            {
                throw new SOLRANEXBusinessException(TerminalConstants.TerminalIdAlreadyExist);
            }

            // Web terminals get a login, so the name CreateTerminalUser will use must be free.
            // That name is the phone with every "+2" removed when RegisterUserByMobile is set
            // ("+20123" becomes "0123"), otherwise the TerminalId.
            if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.WEB)
            {
                string UserName = string.Empty;
                if (requestParameter.RegisterUserByMobile)
                {
                    UserName = requestParameter.Phone.Replace("+2", string.Empty);
                }
                else
                {
                    UserName = requestParameter.Terminal.TerminalId.ToString();
                }

                if (WebMatrix.WebData.WebSecurity.UserExists(UserName))
                {
                    throw new SOLRANEXBusinessException("The Username is already used before");
                }
            }
        }

        /// <summary>
        /// Normalizes the request in place so the stored terminal carries only fields that apply to
        /// its type; it relies on ValidateRequest having rejected a null Terminal. For example, a
        /// WEB request with IsCard true, DigQRNodeId 9 and a template id leaves here with IsCard
        /// false, DigQRNodeId null, all WT_ fields null, TerminalTemplateId null and
        /// AllowedMerchants empty.
        /// </summary>
        protected override void BeforeExecute(T requestParameter, R responseParameter)
        {
            serviceLogs.AppendLine(string.Format("--- Start BeforeExecute TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
            if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.WEB)
            {
                requestParameter.Terminal.IsCard = false;
                requestParameter.Terminal.DigQRNodeId = null;
            }
            else
            {
                // Suspension flags and the account id only apply to WEB terminals, so they are
                // reset for every other type.
                requestParameter.Terminal.SuspendmVisa = false;
                requestParameter.Terminal.SuspendTahweel = false;
                requestParameter.Terminal.mVisaAccountId = null;
            }

            // VPOS always keeps WT_Domain, and keeps WT_PublicKey and WT_HostRefId only while
            // IsCard is set; every other type loses all three.
            if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.VPOS )
            {
                if (!requestParameter.Terminal.IsTahweel && !requestParameter.Terminal.IsMVisa)
                {
                    requestParameter.Terminal.DigQRNodeId = null;
                }
                if (!requestParameter.Terminal.IsCard)
                {
                    requestParameter.Terminal.WT_PublicKey = null;
                    requestParameter.Terminal.WT_HostRefId = null;
                }
            }
            else
            {
                requestParameter.Terminal.WT_Domain = null;
                requestParameter.Terminal.WT_PublicKey = null;
                requestParameter.Terminal.WT_HostRefId = null;
            }
            
            // Only POS and ATM keep allowed child merchants, a terminal template and an
            // application version. A DigQRNodeId is kept only when a QR channel is enabled,
            // matching the ValidateRequest rule.
            if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.POS || requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.ATM)
            {
                if (!requestParameter.Terminal.IsTahweel && !requestParameter.Terminal.IsMVisa)
                {
                    requestParameter.Terminal.DigQRNodeId = null;
                }
            }
            else
            {
                requestParameter.AllowedMerchants = new string[] { };
                requestParameter.Terminal.TerminalTemplateId = null;
                requestParameter.Terminal.ApplicationVersionId = null;
            }

            // Empty arrays replace nulls so Execute and AddNewTerminalNode can call Any, Length
            // and foreach on them without null checks.
            if (requestParameter.AllowedMerchants == null)
            {
                requestParameter.AllowedMerchants = new string[] { };
            }
            if (requestParameter.MerchantsBranch == null)
            {
                requestParameter.MerchantsBranch = new string[] { };
            }
            serviceLogs.AppendLine(string.Format("--- End BeforeExecute TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
        }
        #endregion

        /// <summary>
        /// Saves the terminal through the helper for its type, then updates the response, the
        /// terminal-ID cache and the activation audit. Any exception is logged with the trace
        /// gathered so far and rethrown.
        /// </summary>
        protected override void Execute(T requestParameter, R responseParameter)
        {
            try
            {
                serviceLogs.AppendLine(string.Format("--- Start Execute TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));

                // Rebuilt on every call, so branch mappings from an earlier use of the instance
                // are dropped.
                merchantsBranch = new Dictionary<string, long>();
                // In background-task mode MerchantsBranch holds bare branch ids and the helpers
                // read its first entry directly, so no parsing happens here.
                if (!IsBackgroundTask)
                {
                    if (requestParameter.MerchantsBranch != null && requestParameter.MerchantsBranch.Any())
                    {
                        foreach (string merchantBranchKey in requestParameter.MerchantsBranch)
                        {
                            if (!String.IsNullOrWhiteSpace(merchantBranchKey))
                            {
                                // Entries have the form "merchantRef-branchId". For example,
                                // "105-7" maps key "105" to 7, a later "105-9" is ignored because
                                // the first mapping wins, "105-7-3" still maps to 7, and an entry
                                // without '-' is skipped. A non-numeric branch part makes
                                // Convert.ToInt64 throw FormatException, which reaches the catch
                                // below.
                                var ResArr = merchantBranchKey.Split('-');
                                if (ResArr.Length > 1)
                                {
                                    if (!merchantsBranch.ContainsKey(ResArr[0]))
                                    {
                                        merchantsBranch.Add(ResArr[0], Convert.ToInt64(ResArr[1]));
                                    }
                                }
                            }
                        }
                    }
                }

                // The request terminal is mapped fresh into terminalObj here and stamped with the
                // deploy time and IsUpdated. Whichever helper matches TerminalTypeId then adds to
                // it.
                terminalObj = mapper.Map<SOLRANEX.EntityDBHelper.Terminal>(requestParameter.Terminal);
                terminalObj.DeployDate = DateTime.Now;
                terminalObj.IsUpdated = true;

                if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.POS || requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.ATM)
                {
                    serviceLogs.AppendLine(string.Format("--- Start AddNewTerminalNode TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    // AddNewTerminalNode commits before returning, so CreateTerminalUser below
                    // sees the saved NodeId in the response and passes it as TerminalNodeId of the
                    // new user.
                    responseParameter.NodeId = AddNewTerminalNode(InventoryTerminal, requestParameter, responseParameter);
                    serviceLogs.AppendLine(string.Format("--- End AddNewTerminalNode TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    responseParameter.SerialNumber = InventoryTerminal.SerialNumber;
                    serviceLogs.AppendLine(string.Format("--- Start CreateTerminalUser TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    CreateTerminalUser(requestParameter, responseParameter);
                    serviceLogs.AppendLine(string.Format("--- End CreateTerminalUser TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                }
                else if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.VPOS)
                {
                    // VPOS terminals are saved by AddWebTerminal and get no login user. Instead,
                    // the response carries the name of the host in WT_HostRefId; a null id is
                    // looked up as 0, and an unmatched host leaves HostName unset.
                    serviceLogs.AppendLine(string.Format("--- Start AddWebTerminal TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    this.AddWebTerminal(requestParameter, responseParameter, PrimaryMerchant);
                    serviceLogs.AppendLine(string.Format("--- End AddWebTerminal TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    serviceLogs.AppendLine(string.Format("--- Start GetHost TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    var host = HostsDBHelper.GetHost(requestParameter.Terminal.WT_HostRefId.GetValueOrDefault());
                    serviceLogs.AppendLine(string.Format("--- End GetHost TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    if (host != null)
                    {
                        responseParameter.HostName = host.HostName;
                    }
                }else if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.WEB)
                {
                    // WEB terminals go through AddDigitalQrTerminal, which may register with the
                    // PWMS service and allocate an account before committing; the login user is
                    // created only after that commit.
                    serviceLogs.AppendLine(string.Format("--- Start AddDigitalQrTerminal TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    this.AddDigitalQrTerminal(requestParameter, responseParameter, PrimaryMerchant);
                    serviceLogs.AppendLine(string.Format("--- End AddDigitalQrTerminal TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    serviceLogs.AppendLine(string.Format("--- Start CreateTerminalUser TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    CreateTerminalUser(requestParameter, responseParameter);
                    serviceLogs.AppendLine(string.Format("--- End CreateTerminalUser TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                }
                else if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.POSM_POS)
                {
                    // POSM_POS deploys are accepted only when the configured EnvironmentName is
                    // Test; elsewhere the request fails with InvalidRequest before anything is
                    // saved.
                    if (ResourceManager.EnvironmentName.Equals(EnvironmentName.Test.ToString()))
                    {
                        responseParameter.NodeId = AddVPOSNewTerminalNode(requestParameter, responseParameter);
                        serviceLogs.AppendLine(string.Format("--- Start CreateTerminalUser TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                        CreateTerminalUser(requestParameter, responseParameter);
                        serviceLogs.AppendLine(string.Format("--- End CreateTerminalUser TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                    }
                    else
                    {
                        throw new SOLRANEXBusinessException(MwServerConstants.InvalidRequest);
                    }
                }
                // PrimaryMerchant is non-null here because ValidateRequest throws otherwise.
                responseParameter.PrimaryMerchantId = PrimaryMerchant.MerchantId;
                responseParameter.PrimaryMerchantName = PrimaryMerchant.MerchantName;
                // The TerminalId leaves the cached booked-id list and joins the cached new-id list
                // only after the type branch has committed, so a failed save leaves the cache
                // untouched.
                CacheManager.Instance.DeleteBookedTerminalId(requestParameter.Terminal.TerminalId);
                CacheManager.Instance.AddNewTerminalId(requestParameter.Terminal.TerminalId);

                serviceLogs.AppendLine(string.Format("--- Start TerminalSaveAudit TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                // Hangfire serializes the enqueued call with its arguments now. The audit record
                // is therefore built with the current time and the NodeId already in the response,
                // and a worker saves it later, outside this operation's unit of work.
                BackgroundJob.Enqueue(() => TerminalActivationAuditDBHelper.SaveAudit(new TerminalActivationAudit
                {
                    AuditDate = DateTime.Now,
                    IsActive = true,
                    NodeId = responseParameter.NodeId,
                }));
                serviceLogs.AppendLine(string.Format("--- Start TerminalSaveAudit TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));

                serviceLogs.AppendLine(string.Format("--- End Execute TerminalId:{0} - NodeId: {1} - Date {2}", requestParameter.Terminal.TerminalId, requestParameter.Terminal.NodeId, DateTime.Now));
                // The accumulated trace, including the lines from the validation stages, is logged
                // once under the DeployTerminal name.
                LogManager.LogMessage(serviceLogs, "DeployTerminal");
            }
            catch (Exception ex)
            {
                // On failure, the message is added to the trace and logged before the exception is
                // rethrown to the caller.
                serviceLogs.AppendLine(string.Format("--- Exception:{0} - Date {1}", ex.Message, DateTime.Now));
                LogManager.LogMessage(serviceLogs, "DeployTerminal");
                throw ex;
            }
        }

        /// <summary>
        /// Saves a VPOS terminal. It inserts terminalObj, adds the primary merchant link with its
        /// branch, commits, and copies the committed NodeId back into both request and response.
        /// </summary>
        protected void AddWebTerminal(T requestParameter, R responseParameter, Merchant parentMerchant)
        {
            CurrentUow.Terminal.Insert(terminalObj);
            TerminalMerchant parentTerminalMerchant = new TerminalMerchant();
            parentTerminalMerchant.MerchantRefId = requestParameter.PrimaryMerchantRefId;
            parentTerminalMerchant.NodeId = requestParameter.Terminal.NodeId;
            parentTerminalMerchant.IsPrimary = true;
            // Interactive calls take the branch from merchantsBranch, keyed by the primary
            // merchant reference as text. Background tasks take MerchantsBranch[0] as a bare
            // number, so "42" becomes branch 42 and a non-numeric entry throws FormatException.
            if (!IsBackgroundTask)
            {
                if (merchantsBranch.ContainsKey(requestParameter.PrimaryMerchantRefId.ToString()))
                {
                    var branchId = merchantsBranch[requestParameter.PrimaryMerchantRefId.ToString()];
                    parentTerminalMerchant.MerchantBranchId = branchId;
                }
            }
            else
            {
                if (requestParameter.MerchantsBranch.Length > 0)
                {
                    parentTerminalMerchant.MerchantBranchId = Convert.ToInt32(requestParameter.MerchantsBranch[0]);
                }
            }
            terminalObj.TerminalMerchants.Add(mapper.Map<SOLRANEX.EntityDBHelper.TerminalMerchant>(parentTerminalMerchant));
            CurrentUow.Commit().Wait();
            // The request and the response both get the NodeId only after Commit has run.
            responseParameter.NodeId = requestParameter.Terminal.NodeId = terminalObj.NodeId;
        }

        /// <summary>
        /// Saves a WEB terminal. It may register the terminal with the PWMS service, allocates an
        /// account for IsMVisa, adds the primary merchant link, inserts the terminal, binds the
        /// allocated account to this merchant and terminal, and commits once. Any throw before the
        /// insert, such as a failed registration or no free account, means the terminal is not
        /// inserted.
        /// </summary>
        protected void AddDigitalQrTerminal(T requestParameter, R responseParameter, Merchant parentMerchant)
        {
            int primaryMerchantRefId = requestParameter.PrimaryMerchantRefId;
            // Registration runs only outside the Test environment; in Test, IsTahweel stays set
            // but no WalletAccount is attached to the terminal.
            if (terminalObj.IsTahweel && ResourceManager.EnvironmentName != EnvironmentName.Test.ToString())
            {
                serviceLogs.AppendLine(string.Format("--- Start RegisterTerminalForTahweel TerminalId:{0} - NodeId: {1} - Date {2}", terminalObj.TerminalID, terminalObj.NodeId, DateTime.Now));
                RegisterTerminalForTahweel(requestParameter, responseParameter, parentMerchant);
                serviceLogs.AppendLine(string.Format("--- End RegisterTerminalForTahweel TerminalId:{0} - NodeId: {1} - Date {2}", terminalObj.TerminalID, terminalObj.NodeId, DateTime.Now));
            }
            // MVisaBinMerchant runs for the terminal's bank and primary merchant with IsMerchant
            // false. A missing or non-positive NewId means no account was available, and the
            // deploy fails with NoAvailableMVisaDataExceedRange.
            if (terminalObj.IsMVisa)
            {
                MVisaBinMerchant mVisaBinMerchant = new MVisaBinMerchant();
                mVisaBinMerchant.AllowAnonymous = true;
                MVisaBinMerchantReq mVisaBinMerchantReq = new MVisaBinMerchantReq()
                {
                    BankId = terminalObj.BankId.Value,
                    IsMerchant = false,
                    MerchantRefId = primaryMerchantRefId
                };

                MVisaBinMerchantRes res = mVisaBinMerchant.ExecuteOperation(mVisaBinMerchantReq);
                if (!res.NewId.HasValue || res.NewId.GetValueOrDefault() <= 0)
                {
                    throw new SOLRANEXBusinessException(MwServerConstants.NoAvailableMVisaDataExceedRange);
                }
                terminalObj.mVisaAccountId = res.NewId;
            }
            else
            {
                // Without IsMVisa, all related fields are cleared so the stored terminal has no
                // account id or suspend flag. SuspendTahweel is cleared the same way below when
                // IsTahweel is off.
                terminalObj.IsMVisa = false;
                terminalObj.mVisaAccountId = null;
                terminalObj.SuspendmVisa = false;
            }
            if (!terminalObj.IsTahweel)
            {
                terminalObj.SuspendTahweel = false;
            }
            // The primary link and its branch are chosen exactly as in AddWebTerminal.
            TerminalMerchant parentTerminalMerchant = new TerminalMerchant();
            parentTerminalMerchant.MerchantRefId = primaryMerchantRefId;
            parentTerminalMerchant.NodeId = terminalObj.NodeId;
            parentTerminalMerchant.IsPrimary = true;
            if (!IsBackgroundTask)
            {
                if (merchantsBranch.ContainsKey(requestParameter.PrimaryMerchantRefId.ToString()))
                {
                    var branchId = merchantsBranch[requestParameter.PrimaryMerchantRefId.ToString()];
                    parentTerminalMerchant.MerchantBranchId = branchId;
                }
            }
            else
            {
                if (requestParameter.MerchantsBranch.Length > 0)
                {
                    parentTerminalMerchant.MerchantBranchId = Convert.ToInt32(requestParameter.MerchantsBranch[0]);
                }
            }
            terminalObj.TerminalMerchants.Add(mapper.Map<SOLRANEX.EntityDBHelper.TerminalMerchant>(parentTerminalMerchant));
            // Inserted after its children are attached, so the merchant link and any wallet
            // account go in with it.
            CurrentUow.Terminal.Insert(terminalObj);
            // The allocated account row is updated in the same unit of work: it gets the merchant
            // and terminal node and IsTemp false, and its MerchantAccountId and AccountId are
            // returned in the response. If the row is not found, the terminal is still saved,
            // without those response values.
            if (terminalObj.IsMVisa)
            {
                var mVisaAccountTerminal = CurrentUow.mVisaAccount.GetFirstOrDefault(s => s.Id == terminalObj.mVisaAccountId);
                if (mVisaAccountTerminal != null)
                {
                    mVisaAccountTerminal.MerchantRefId = primaryMerchantRefId;
                    mVisaAccountTerminal.TerminalNodeId = terminalObj.NodeId;
                    mVisaAccountTerminal.IsTemp = false;
                    CurrentUow.mVisaAccount.Update(mVisaAccountTerminal);
                }
                if (mVisaAccountTerminal != null)
                {
                    responseParameter.MVisaMerchantAccountId = mVisaAccountTerminal.MerchantAccountId;
                    responseParameter.MVisaAccountId = mVisaAccountTerminal.AccountId;
                }
            }

            // One commit covers the terminal, its merchant link, the wallet account and the
            // account update.
            CurrentUow.Commit().Wait();
            responseParameter.NodeId = terminalObj.NodeId;

        }

        /// <summary>
        /// Builds a registration request for the terminal from the primary merchant's channel data,
        /// signs it, and sends it through PWMSCommunicator. On success, a WalletAccount carrying
        /// the returned MerchantIdTahweel is attached to terminalObj and the id is put in the
        /// response. On a null or unsuccessful reply it throws, using the service's message when
        /// there is one.
        /// </summary>
        protected void RegisterTerminalForTahweel(T requestParameter, R responseParameter, Merchant parentMerchant)
        {
            int primaryMerchantRefId = requestParameter.PrimaryMerchantRefId;
            string errorMsg = string.Empty;
            // The scheme is chosen by the primary merchant's bank, so the merchant must have a
            // BankId; the scheme and bank ids go into the request.
            var tahweelScheme = CurrentUow.TahweelScheme.GetFirstOrDefault(s => s.CubeBankId == parentMerchant.BankId.Value);
            long cubeBankId = parentMerchant.BankId.Value;
            decimal cubeTerminalId = terminalObj.TerminalID;
            string merchantCategory = Convert.ToString(merchantChannel.CategoryCodeId);
            decimal merchantLong = Convert.ToDecimal(merchantChannel.Lang);
            decimal merchantLat = Convert.ToDecimal(merchantChannel.Lat);

            string IdentificationNumber = string.Empty;
            string nationalId = string.Empty;
            string parentMerchantIdTahweel = string.Empty;
            int? IssuancePlaceOfficeId = null;

            // Identity fields resolve in layers. The request phone, with "+2" removed, is the
            // fallback mobile. The primary merchant's wallet account replaces mobile,
            // identification, governorate, issuance office and parent id. A parent merchant's
            // wallet then replaces identification, national id, parent id and issuance office
            // again.
            var walletAccount = new WalletAccount()
            {
                MobileNumber = requestParameter.Phone.Replace("+2", string.Empty)
            };

            var walletAccountMerchant = CurrentUow.WalletAccount.GetFirstOrDefault(s => s.Id == merchantChannel.WalletAccountId);
            if (walletAccountMerchant != null)
            {
                walletAccount.ParentMsisdn = walletAccountMerchant.MerchantIdTahweel;
                IdentificationNumber = walletAccount.IdentificationNumber = walletAccountMerchant.IdentificationNumber;
                walletAccount.IdentificationType = walletAccountMerchant.IdentificationType;
                nationalId = walletAccount.NationalId = walletAccountMerchant.NationalId;
                walletAccount.MobileNumber = walletAccountMerchant.MobileNumber;
                walletAccount.IssuancePlaceOfficeId = walletAccountMerchant.IssuancePlaceOfficeId;
                parentMerchantIdTahweel = walletAccount.ParentMsisdn;
                walletAccount.GovernorateId = walletAccountMerchant.GovernorateId;
                IssuancePlaceOfficeId = walletAccount.IssuancePlaceOfficeId = walletAccountMerchant.IssuancePlaceOfficeId;
            }
            // When the primary merchant has a parent, the category and coordinates also come from
            // that parent instead of the channel data.
            if (parentMerchant.MerchantParentId.HasValue)
            {
                var merchantParent = CurrentUow.Merchant.GetFirstOrDefault(s => s.MerchantRefID == parentMerchant.MerchantParentId);
                if (merchantParent != null)
                {
                    merchantCategory = Convert.ToString(merchantParent.CategoryCodeID);
                    merchantLong = Convert.ToDecimal(merchantParent.Lang);
                    merchantLat = Convert.ToDecimal(merchantParent.Lat);
                    if (merchantParent.WalletAccountId.HasValue)
                    {
                        var walletAccountMerchantParent = CurrentUow.WalletAccount.GetFirstOrDefault(s => s.Id == merchantParent.WalletAccountId);
                        if (walletAccountMerchantParent != null)
                        {
                            IdentificationNumber = walletAccountMerchantParent.IdentificationNumber;
                            nationalId = walletAccountMerchantParent.NationalId;
                            parentMerchantIdTahweel = walletAccountMerchantParent.MerchantIdTahweel;
                            IssuancePlaceOfficeId = walletAccountMerchantParent.IssuancePlaceOfficeId;
                        }
                    }
                }
            }

            // MID comes from MerchantIdForSupportServices, and the wallet terminal id is the
            // TerminalID as a long. The parent type is 4 for aggregator merchants and 1 otherwise.
            RegisterMerchantReq registerMerchantReq = new RegisterMerchantReq()
            {
                MID = merchantChannel.MerchantIdForSupportServices.ToString(),
                Name = merchantChannel.MerchantName,
                Address = merchantChannel.Address1,
                MerchantCategoryCode = merchantCategory,
                CoordinatesLatitude = merchantLat,
                CoordinatesLongitude = merchantLong,
                TerminalIDForWallet = Convert.ToInt64(cubeTerminalId),
                TahweelSchemeID = tahweelScheme.TahweelSchemeId,
                TahweelBankId = tahweelScheme.TahweelBankId,
                CubeBankId = cubeBankId,
                TahweelIsParentMerchant = walletAccount.IsParent,
                TahweelParentMerchantIdTahweel = parentMerchantIdTahweel,
                IssuancePlaceOfficeId = IssuancePlaceOfficeId,
                IdentificationNumber = IdentificationNumber,
                NationalId = nationalId,
                IdentificationType = walletAccount.IdentificationType,
                MobileNumber = walletAccount.MobileNumber,
                ChannelId = CubePwmsChannelId,
                Suspend = terminalObj.SuspendTahweel,
                IsMerchantActive = merchantChannel.IsTerminalsActive,
                TerminalStatus = terminalObj.Status,
                MerchantType = 5,
                ParentMerchantType = parentMerchant.IsAggregator ? 4 : 1
            };
            // City is filled from the cached state list only when the channel has a StateId that
            // the cache contains.
            if (merchantChannel.StateId.HasValue)
            {
                var tahweelSchemeState = CacheManager.Instance.StateList.Where(s => s.Id == merchantChannel.StateId.GetValueOrDefault()).FirstOrDefault();
                if (tahweelSchemeState != null)
                {
                    registerMerchantReq.City = tahweelSchemeState.Name;
                }
            }

            // Only these five values are signed, in this order: mobile number, MID, merchant name,
            // identification number and channel id. Any change to those values or to the signed
            // set has to be made here, before GenerateSecureHash runs.
            var requestDictionary = new Dictionary<string, string>();
            requestDictionary.Add(SecureHashKeys.MobileNumber.ToString(), registerMerchantReq.MobileNumber);
            requestDictionary.Add(SecureHashKeys.MID.ToString(), registerMerchantReq.MID);
            requestDictionary.Add(SecureHashKeys.Merchant_Name.ToString(), registerMerchantReq.Name);
            requestDictionary.Add(SecureHashKeys.IdentificationNumber.ToString(), registerMerchantReq.IdentificationNumber);
            requestDictionary.Add(SecureHashKeys.ChannelId.ToString(), registerMerchantReq.ChannelId.ToString());

            // ComposeData joins the signed values, and GenerateSecureHash signs the result with
            // CubePwmsSecretKey; the hash travels inside the request itself.
            var compositeStr = SecureHashGenerator.ComposeData(requestDictionary);
            registerMerchantReq.SecureHash = SecureHash.GenerateSecureHash(compositeStr, CubePwmsSecretKey);

            // The call is synchronous, and it happens before the terminal is inserted or
            // committed.
            var responseTahweel = PWMSCommunicator.Instance.SendRequest<RegisterMerchantRes>(registerMerchantReq);

            // The reply's Message is used when it is non-blank; otherwise, including for a null
            // reply, the fixed text is used.
            if (responseTahweel == null || !responseTahweel.Success)
            {
                if (responseTahweel != null && !String.IsNullOrWhiteSpace(responseTahweel.Message))
                {
                    errorMsg = responseTahweel.Message;
                }
                if (String.IsNullOrWhiteSpace(errorMsg))
                {
                    errorMsg = "An error occurred while registering Meeza Digital account";
                }
                throw new SOLRANEXBusinessException(errorMsg);
            }
            walletAccount.MerchantIdTahweel = responseTahweel.MerchantIdTahweel;
            responseParameter.MerchantIdTahweel = responseTahweel.MerchantIdTahweel;
            // The mapped wallet account is attached to terminalObj, which AddDigitalQrTerminal
            // inserts afterwards.
            terminalObj.WalletAccount = mapper.Map<SOLRANEX.EntityDBHelper.WalletAccount>(walletAccount);
            isTahweelRegistar = true;
        }

        /// <summary>
        /// Saves a POS or ATM terminal and returns its NodeId. It clones the template's
        /// configuration profile for this terminal, activates the inventory device, links the
        /// primary and allowed merchants, and records the template assignment and an inventory
        /// history entry. It then exports the configuration XML into the response, stores its
        /// hashes on the profile, and commits.
        /// </summary>
        protected int AddNewTerminalNode(InventoryTerminal invTerminal, T requestParameter, R responseParameter)
        {
            // A missing TerminalTemplateId is looked up as 0. Only when a template is found does
            // the terminal get its own copy of the template's configuration profile and, further
            // down, a template assignment.
            TerminalTemplate objTempData = TerminalTemplateDBHelper.GetTerminalTemplate(terminalObj.TerminalTemplateId.GetValueOrDefault());
            if (objTempData != null)
            {
                var configrationProfileId = ConfigurationProfilesDBHelper.CloneConfigurationProfile(objTempData.ConfigurationProfile_Id);
                terminalObj.ConfigurationProfile_Id = configrationProfileId;
            }

            // The inventory device is marked Active, stamped with the deploy time and linked to
            // the terminal as a child entity.
            invTerminal.TerminalNodeId = terminalObj.NodeId;
            invTerminal.StatusId = (int)InventoryStatusEnum.Active;
            invTerminal.DeployDate = DateTime.Now;
            terminalObj.InventoryItems_InventoryTerminal.Add(mapper.Map<SOLRANEX.EntityDBHelper.InventoryItems_InventoryTerminal>(invTerminal));

            TerminalMerchant parentTerminalMerchant = new TerminalMerchant();
            parentTerminalMerchant.IsPrimary = true;
            parentTerminalMerchant.MerchantRefId = requestParameter.PrimaryMerchantRefId;
            parentTerminalMerchant.NodeId = terminalObj.NodeId;
            if (!IsBackgroundTask)
            {
                if (merchantsBranch.ContainsKey(requestParameter.PrimaryMerchantRefId.ToString()))
                {
                    var branchId = merchantsBranch[requestParameter.PrimaryMerchantRefId.ToString()];
                    parentTerminalMerchant.MerchantBranchId = branchId;
                }
            }
            else
            {
                if (requestParameter.MerchantsBranch.Length > 0)
                {
                    parentTerminalMerchant.MerchantBranchId = Convert.ToInt32(requestParameter.MerchantsBranch[0]);
                }
            }
            terminalObj.TerminalMerchants.Add(mapper.Map<SOLRANEX.EntityDBHelper.TerminalMerchant>(parentTerminalMerchant));

            // Each allowed merchant becomes a non-primary link, and Convert.ToInt32 throws
            // FormatException on a non-numeric entry. Interactive branches are looked up by the
            // raw string: for example, AllowedMerchants "201","202" with MerchantsBranch "201-5"
            // gives 201 branch 5 and 202 none. In background mode every link gets
            // MerchantsBranch[0].
            foreach (var childMerchant in requestParameter.AllowedMerchants)
            {
                var childMerchantId = Convert.ToInt32(childMerchant);
                var terminalMerchant = new TerminalMerchant();
                terminalMerchant.MerchantRefId = childMerchantId;
                terminalMerchant.NodeId = terminalObj.NodeId;

                if (!IsBackgroundTask)
                {
                    if (merchantsBranch.ContainsKey(childMerchant))
                    {
                        var branchId = merchantsBranch[childMerchant];
                        terminalMerchant.MerchantBranchId = branchId;
                    }
                }
                else
                {
                    if (requestParameter.MerchantsBranch.Length > 0)
                    {
                        terminalMerchant.MerchantBranchId = Convert.ToInt32(requestParameter.MerchantsBranch[0]);
                    }
                }
                terminalObj.TerminalMerchants.Add(mapper.Map<SOLRANEX.EntityDBHelper.TerminalMerchant>(terminalMerchant));
            }

            if (objTempData != null)
            {
                TerminalAssignedTemplate objAssignTemplate = new TerminalAssignedTemplate();
                objAssignTemplate.TerminalNodeId = terminalObj.NodeId;
                objAssignTemplate.TerminalTemplateId = objTempData.Id;
                terminalObj.TerminalAssignedTemplates.Add(mapper.Map<SOLRANEX.EntityDBHelper.TerminalAssignedTemplate>(objAssignTemplate));
            }

            CurrentUow.Terminal.Insert(terminalObj);

            // History row recording the deployment, with the acting UserId and the device's new
            // Active status.
            InventoryTerminalHistory inventoryTerminalHistory = new InventoryTerminalHistory();
            inventoryTerminalHistory.InventoryId = invTerminal.Id;
            inventoryTerminalHistory.Action = TerminalConstants.TerminalDeployed;
            inventoryTerminalHistory.ActionDate = DateTime.Now;
            inventoryTerminalHistory.UserId = requestParameter.UserId;
            inventoryTerminalHistory.TerminalStatusId = invTerminal.StatusId;
            var invntortHisData = mapper.Map<SOLRANEX.EntityDBHelper.InventoryTerminal_History>(inventoryTerminalHistory);
            CurrentUow.InventoryTerminal_History.Insert(invntortHisData);

            // Runs only when a configuration profile was cloned above. The exported XML uses the
            // TerminalID and the primary merchant's MerchantId from the cache, which is empty when
            // the merchant is not cached.
            if (terminalObj.ConfigurationProfile_Id.HasValue)
            {
                var merchantCached = CacheManager.Instance.MerchantList.FirstOrDefault(s => s.MerchantRefId == requestParameter.PrimaryMerchantRefId);

                string merchantId = string.Empty;
                if (merchantCached != null)
                {
                    merchantId = Convert.ToString(merchantCached.MerchantId);
                }
                responseParameter.ConfigurationContent = ConfigurationProfilesDBHelper.ExportConfigurationXML(terminalObj.ConfigurationProfile_Id.Value, Convert.ToString(terminalObj.TerminalID), merchantId);
                if (!string.IsNullOrWhiteSpace(responseParameter.ConfigurationContent))
                {
                    // Two hashes are stored on the profile: one of the XML's ASCII bytes and one
                    // of their compressed form. Anything that checks them must hash the same ASCII
                    // bytes, in which non-ASCII characters become '?'.
                    var hashValue = DataUtility.GetHashFromFile(System.Text.Encoding.ASCII.GetBytes(responseParameter.ConfigurationContent));
                    var xmlByte = DataUtility.Compressdata(System.Text.Encoding.ASCII.GetBytes(responseParameter.ConfigurationContent));
                    var compressedHashValue = DataUtility.GetHashFromFile(xmlByte);
                    var configProfile = CurrentUow.ConfigurationProfile.GetFirstOrDefault(s => s.Id == terminalObj.ConfigurationProfile_Id);
                    if (configProfile != null)
                    {
                        configProfile.VersionMD5 = hashValue;
                        configProfile.CompressedVersionMD5 = compressedHashValue;
                        CurrentUow.ConfigurationProfile.Update(configProfile);

                    }
                }
            }
            // Terminal, children, history and profile hashes are committed together before NodeId
            // is returned.
            CurrentUow.Commit().Wait();

            return terminalObj.NodeId;
        }

        /// <summary>
        /// Creates the login user for a newly saved terminal and puts its name in TerminalUserName
        /// on success. An existing user with that name (even a deleted one), the
        /// CreateTerminalWithoutUser setting, or an unsuccessful RegisterUser each leave
        /// TerminalUserName unset without an error.
        /// </summary>
        protected void CreateTerminalUser(T requestParameter, R responseParameter)
        {
            string UserName = string.Empty;
            if (requestParameter.Terminal.TerminalTypeId == (int)TerminalTypes.WEB)
            {
                if (requestParameter.RegisterUserByMobile)
                {
                    // With RegisterUserByMobile, Test strips every "+" and other environments
                    // strip every "+2": "+20123" becomes "20123" in Test and "0123" elsewhere.
                    if (ResourceManager.EnvironmentName == (EnvironmentName.Test.ToString()))
                    {
                        UserName = requestParameter.Phone.Replace("+", string.Empty);
                    }
                    else
                    {
                        UserName = requestParameter.Phone.Replace("+2", string.Empty);
                    }
                }
                else
                {
                    UserName = requestParameter.Terminal.TerminalId.ToString();
                }
            }
            else
            {
                // Non-WEB terminals get a random numeric name within the bank's configured range.
                UserName = GetTerminalUserName(requestParameter.Terminal.BankId);
            }

            // A six-character password from GeneratePasswordWithNotRepeat is passed to
            // RegisterUser.
            string Password = GeneratePassword.GeneratePasswordWithNotRepeat(6);
            var userDB = UserProfileDBHelper.GetUserProfileWithDeletedByUserName(UserName);
            if (userDB == null)
            {
                if (!ResourceManager.CreateTerminalWithoutUser)
                {
                    // TerminalNodeId comes from the response, so each caller invokes this method
                    // only after the terminal has been committed.
                    var userReq = new RegisterUserReq()
                    {
                        BankId = requestParameter.Terminal.BankId,
                        Email = requestParameter.Email,
                        FullName = requestParameter.FullName,
                        Phone = requestParameter.Phone,
                        TerminalNodeId = responseParameter.NodeId,
                        UserName = UserName,
                        UserRole = SystemUserType.Terminal.ToString(),
                        Password = Password,
                        NotificationMethod = requestParameter.NotificationMethod,
                        CurrentUserId = requestParameter.CurrentUserId
                    };

                    RegisterUser registerUser = new RegisterUser();
                    registerUser.AllowAnonymous = true;
                    RegisterUserRes rUser = registerUser.ExecuteOperation(userReq);
                    if (rUser.Success == Framework.Definitions.SuccessEnum.Success)
                    {
                        responseParameter.TerminalUserName = UserName;
                    }
                }
            }
        }

        /// <summary>
        /// Saves a POSM_POS terminal with its primary merchant link and its VposTerminalConfig,
        /// then commits and returns the NodeId. The request's vposTerminalConfig must be non-null,
        /// since its NodeId is set before it is mapped.
        /// </summary>
        protected int AddVPOSNewTerminalNode(T requestParameter, R responseParameter)
        {
            CurrentUow.Terminal.Insert(terminalObj);
            TerminalMerchant parentTerminalMerchant = new TerminalMerchant();
            parentTerminalMerchant.IsPrimary = true;
            parentTerminalMerchant.MerchantRefId = requestParameter.PrimaryMerchantRefId;
            parentTerminalMerchant.NodeId = terminalObj.NodeId;
            if (!IsBackgroundTask)
            {
                if (merchantsBranch.ContainsKey(requestParameter.PrimaryMerchantRefId.ToString()))
                {
                    var branchId = merchantsBranch[requestParameter.PrimaryMerchantRefId.ToString()];
                    parentTerminalMerchant.MerchantBranchId = branchId;
                }
            }
            else
            {
                if (requestParameter.MerchantsBranch.Length > 0)
                {
                    parentTerminalMerchant.MerchantBranchId = Convert.ToInt32(requestParameter.MerchantsBranch[0]);
                }
            }

            terminalObj.TerminalMerchants.Add(mapper.Map<SOLRANEX.EntityDBHelper.TerminalMerchant>(parentTerminalMerchant));

            requestParameter.vposTerminalConfig.NodeId = terminalObj.NodeId;
            serviceLogs.AppendLine(string.Format("--- Start SaveVposTerminalConfig TerminalId:{0} - NodeId: {1} - Date {2}", terminalObj.TerminalID, terminalObj.NodeId, DateTime.Now));
            terminalObj.VposTerminalConfig = mapper.Map<SOLRANEX.EntityDBHelper.VposTerminalConfig>(requestParameter.vposTerminalConfig);
            serviceLogs.AppendLine(string.Format("--- End SaveVposTerminalConfig TerminalId:{0} - NodeId: {1} - Date {2}", terminalObj.TerminalID, terminalObj.NodeId, DateTime.Now));

            CurrentUow.Commit().Wait();
            return terminalObj.NodeId;
        }

        /// <summary>
        /// Draws a random user name between the bank's MinTerminalUserIds and MaxTerminalUserIds
        /// settings; each falls back to the UserModuleConstants default when missing, unparsable or
        /// not positive. It redraws while the name belongs to any profile, deleted or not, up to
        /// max minus min times, and returns the last draw when every try was taken.
        /// </summary>
        protected string GetTerminalUserName(long? bankId)
        {
            // Seeded with the current millisecond, so only 1000 distinct sequences are possible.
            Random ran = new Random(DateTime.Now.Millisecond);
            int TerminalUserMinNumber;
            int.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.MinTerminalUserIds, bankId), out TerminalUserMinNumber);
            TerminalUserMinNumber = TerminalUserMinNumber > 0 ? TerminalUserMinNumber : UserModuleConstants.MinUserIds;

            int TerminalUserMaxNumber;
            int.TryParse(SysConfigurationManager.GetConfParameterValue(ConfParameterConstants.MaxTerminalUserIds, bankId), out TerminalUserMaxNumber);
            TerminalUserMaxNumber = TerminalUserMaxNumber > 0 ? TerminalUserMaxNumber : UserModuleConstants.MaxUserIds;

            // Random.Next excludes the upper bound, so with min 100000 and max 999999, names run
            // from 100000 to 999998. A max equal to min always yields min, and a max below min
            // makes Next throw ArgumentOutOfRangeException.
            var userName = ran.Next(TerminalUserMinNumber, TerminalUserMaxNumber).ToString();
            var endLoop = TerminalUserMaxNumber - TerminalUserMinNumber;

            var userProfile = UserProfileDBHelper.GetUserProfileByUserNameDeletedORNot(userName);
            int incriment = 0;
            while (userProfile != null && incriment < endLoop)
            {
                incriment++;
                userName = ran.Next(TerminalUserMinNumber, TerminalUserMaxNumber).ToString();
                userProfile = UserProfileDBHelper.GetUserProfileByUserNameDeletedORNot(userName);
            }


            return userName;
        }


        public bool CheckAcquirerTerminalIdCheckExists(string acquirerTerminalId)
        {
            return true;
        }

    }
}
