/*
 * Saves a batch of terminal files into a configuration profile, either for a terminal (NodeId > 0)
 * or for a template, and audits each change. Execute first looks up a display name for the
 * terminal or template. Inside one transaction it then updates stored files whose content or
 * category differ, or inserts new files and links them to the profile through the file-type
 * parameter. Each change is queued in ChangedConfParams, and when anything changed,
 * UpdateConfigrationVersion stamps a new version and saves the queued actions under one audit.
 * After commit, terminal saves also export the profile XML, hash it and return it with the
 * terminal's serial number.
 */
using SOLRANEX.DBHelper;
using Common.Message;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using System.Collections.Generic;
using System.Linq;
using Common.DbPropertyLayer;
using Common.Constants;
using System.Text;
using System;
using System.Transactions;
using Common.Exceptions;
using SOLRANEX.Utilities;

namespace SOLRANEX.TerminalManagement
{
    public class SaveTerminalFile : SaveTerminalFile<SaveTerminalFileReq, SaveTerminalFileRes>
    {
    }

    public class SaveTerminalFile<T, R> : TransformOperationBase<T, R>
        where T : SaveTerminalFileReq, new()
        where R : SaveTerminalFileRes, new()
    {
        /// <summary>
        /// Audit actions collected during the file loop. They get their audit id and text only when
        /// UpdateConfigrationVersion saves them, so every entry must be queued before that call.
        /// </summary>
        private List<AuditConfigurationChangeAction> ChangedConfParams { get; set; }
        /// <summary>
        /// Set in Execute when the request targets a terminal. It picks the terminal or template
        /// suffix in FormatActionValue and gates the terminal-only steps.
        /// </summary>
        bool isTerminal = false;
        /// <summary>
        /// Terminal id or template name used in the audit text and in the XML export. It stays
        /// empty if the lookup finds nothing.
        /// </summary>
        private string workingItemName = string.Empty;

        /// <summary>
        /// Rejects a request with no files or a non-positive profile id. It also rejects a missing
        /// session, IP address, user name or user id, because these are needed later to create or
        /// reuse the audit record.
        /// </summary>
        protected override void ValidateRequest(T requestParameter)
        {
            if (requestParameter.Files == null || requestParameter.Files.Count == 0 || requestParameter.ConfigurationProfileId <= 0)
            {
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }

            if (string.IsNullOrWhiteSpace(requestParameter.SessionIdentifier) ||
                string.IsNullOrWhiteSpace(requestParameter.IPAddress) ||
                string.IsNullOrWhiteSpace(requestParameter.UserName) ||
                requestParameter.UserId <= 0)
            {
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }
        }

        protected override void Execute(T requestParameter, R responseParameter)
        {
            // A fresh list on each call, so actions queued by an earlier Execute on the same
            // instance are not saved again.
            this.ChangedConfParams = new List<AuditConfigurationChangeAction>();

            var configurationProfileId = requestParameter.ConfigurationProfileId;
            var terminalNodeId = requestParameter.NodeId;

            // A positive NodeId means a terminal. Otherwise TemplateId names the template being
            // edited.
            if (terminalNodeId > 0)
            {
                isTerminal = true;
                var terminal = TerminalDBHelper.GetTerminal(terminalNodeId);
                if (terminal != null)
                {
                    this.workingItemName = Convert.ToString(terminal.TerminalId);
                }
            }
            else
            {
                var template = TerminalTemplateDBHelper.GetTerminalTemplate(requestParameter.TemplateId);
                if (template != null)
                {
                    this.workingItemName = template.TemplateName;
                }
            }

            var parameters = ParametersDBHelper.GetAllParameters();
            // The first parameter of file type. Its RefrenceId links files to the profile and its
            // Label heads the audit text.
            var parameter = parameters.FirstOrDefault(p => p.Type == TerminalConstants.File);

            var isConfChanged = false;

            // File writes, profile links, the version update and the audit rows all commit
            // together. An exception, such as the duplicate-name error below, disposes the scope
            // without Complete and rolls all of them back.
            using (var sessionScope = new TransactionScope())
            {
                foreach (var file in requestParameter.Files)
                {
                    // An ID that matches a stored file means an update; otherwise the file is
                    // inserted as new.
                    TerminalFile terminalFile = TerminalFilesDBHelper.GetTerminalFile(file.ID);
                    if (terminalFile != null)
                    {
                        var isFileChanged = false;
                        // Both byte arrays are turned into strings, so content is compared by
                        // value rather than by array reference.
                        var oldfileContent = HexConverter.ByteArrayToString(terminalFile.FileContent);
                        var newfileContent = HexConverter.ByteArrayToString(file.FileContent);

                        if (oldfileContent != newfileContent)
                        {
                            terminalFile.FileContent = file.FileContent;
                            isFileChanged = true;
                        }

                        //Save new category in case of category update
                        if (terminalFile.TerminalFileCategoryId != file.TerminalFileCategoryId)
                        {
                            terminalFile.TerminalFileCategoryId = file.TerminalFileCategoryId;
                            isFileChanged = true;
                        }

                        // A file is saved and audited only when its content or category actually
                        // changed, so resending an unchanged file does not bump the profile
                        // version.
                        if (isFileChanged)
                        {
                            TerminalFilesDBHelper.SaveTerminalFile(terminalFile);
                            FileChangeAction(configurationProfileId, parameter.RefrenceId, terminalFile);
                            isConfChanged = true;
                        }
                    }
                    else
                    {
                        // A new file may not reuse a name already stored for this profile. The
                        // exception aborts the whole batch.
                        var exsitingFile = TerminalFilesDBHelper.GetTerminalFile(requestParameter.ConfigurationProfileId, file.FileName);
                        if (exsitingFile != null)
                        {
                            throw new SOLRANEXBusinessException(string.Format(TerminalConstants.FileExistsError, file.FileName));
                        }

                        var fileID = TerminalFilesDBHelper.SaveTerminalFile(file);
                        // The new file's returned id becomes the value of a profile parameter, and
                        // that row is what ties the file to the configuration profile.
                        ConfigurationProfileParamter confParam = new ConfigurationProfileParamter
                        {
                            ParamterValue = fileID.ToString(),
                            ParameterId = parameter.RefrenceId,
                            ConfigurationProfileId = configurationProfileId
                        };
                        ConfigurationProfileParamtersDBHelper.SaveConfigurationProfileParamter(confParam);
                        FileAddAction(confParam, file);
                        isConfChanged = true;
                    }
                }
                // The version bump and the audit writes run once per batch, after every file is
                // handled, so all queued actions share one audit id.
                if (isConfChanged)
                {
                    UpdateConfigrationVersion(configurationProfileId, requestParameter, parameter.Label);
                    if (isTerminal)
                    {
                        // Clears the terminal's IsUpdated flag if it is set.
                        UpdateTerminalConfigurationUpdates(terminalNodeId);
                    }
                }
                sessionScope.Complete();
            }

            // Runs after the transaction completes, so the export reads the committed files.
            // Template saves skip this step.
            if (isTerminal && isConfChanged)
            {
                string merchantNBR = string.Empty;
                var allowedMerchants = MerchantDBHelper.GetTerminalAllowedMerchants(terminalNodeId);
                if (allowedMerchants != null && allowedMerchants.Count > 0)
                {
                    // Uses the first allowed merchant with active terminals. If there is none, the
                    // merchant number stays empty.
                    var allowedMerchant = allowedMerchants.FirstOrDefault(tm => tm.IsTerminalsActive);
                    if (allowedMerchant != null)
                    {
                        merchantNBR = Convert.ToString(allowedMerchant.MerchantId);
                    }
                }

                var xml = ConfigurationProfilesDBHelper.ExportConfigurationXML(configurationProfileId, this.workingItemName, merchantNBR);
                if (!string.IsNullOrWhiteSpace(xml))
                {
                    // Two hashes are stored: one over the raw XML bytes and one over the
                    // compressed bytes. Encoding.ASCII turns any non-ASCII character into '?'
                    // before hashing and compressing.
                    string confHash = DataUtility.GetHashFromFile(Encoding.ASCII.GetBytes(xml));
                    byte[] compressedConf = DataUtility.Compressdata(Encoding.ASCII.GetBytes(xml));
                    string compressedConfHash = DataUtility.GetHashFromFile(compressedConf);

                    var configurationProfile = ConfigurationProfilesDBHelper.GetConfigurationProfile(configurationProfileId);
                    if (configurationProfile != null)
                    {
                        configurationProfile.VersionMd5 = confHash;
                        configurationProfile.CompressedVersionMd5 = compressedConfHash;
                        ConfigurationProfilesDBHelper.SaveConfigurationProfile(configurationProfile);
                    }
                    // The XML and serial number are returned only when the export is not blank;
                    // otherwise they stay unset.
                    responseParameter.ConfigurationContent = xml;

                    var inventoryTerminal = InventoryTerminalDBHelper.GetInventoryTerminalByNodeId(terminalNodeId);
                    if (inventoryTerminal != null)
                    {
                        responseParameter.SerialNumber = inventoryTerminal.SerialNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Queues a change entry whose old and new values are both the file name, so
        /// FormatActionValue uses the two-value format for it.
        /// </summary>
        private void FileChangeAction(int configurationProfileId, int parameterId, TerminalFile file)
        {
            if (file != null)
            {
                this.ChangedConfParams.Add(new AuditConfigurationChangeAction
                {
                    ActionDate = DateTime.Now,
                    ConfigurationProfileId = configurationProfileId,
                    ParameterId = parameterId,
                    ActionName = TerminalConstants.FileChange,
                    ActionValue = string.Empty,
                    OldValue = file.FileName,
                    NewValue = file.FileName
                });
            }
        }

        /// <summary>
        /// Queues an add entry with an empty old value, so FormatActionValue uses the one-value
        /// format with the new file name.
        /// </summary>
        private void FileAddAction(ConfigurationProfileParamter confParam, TerminalFile file)
        {
            if (file != null)
            {
                this.ChangedConfParams.Add(new AuditConfigurationChangeAction
                {
                    ActionDate = DateTime.Now,
                    ConfigurationProfileId = confParam.ConfigurationProfileId,
                    ParameterId = confParam.ParameterId,
                    ActionName = TerminalConstants.FileAdd,
                    ActionValue = string.Empty,
                    OldValue = string.Empty,
                    NewValue = file.FileName
                });
            }
        }

        /// <summary>
        /// Gives the profile a new random GUID version and modification time. It then stamps each
        /// queued action with the session's audit id and formatted text and saves it.
        /// </summary>
        private void UpdateConfigrationVersion(int configId, T requestParameter, string paramLabel)
        {
            ConfigurationProfile configuration = ConfigurationProfilesDBHelper.GetConfigurationProfile(configId);
            configuration.LastModifiedDate = DateTime.Now;
            configuration.ConfigurationVersion = Guid.NewGuid().ToString();
            ConfigurationProfilesDBHelper.SaveConfigurationProfile(configuration);

            var auditId = CreateNewAuditAction(requestParameter.SessionIdentifier, requestParameter.IPAddress, requestParameter.UserId, requestParameter.UserName);

            if (this.ChangedConfParams != null && this.ChangedConfParams.Any())
            {
                foreach (var auditAction in this.ChangedConfParams)
                {
                    auditAction.AuditId = auditId;
                    auditAction.ActionValue = this.FormatActionValue(auditAction.OldValue, auditAction.NewValue, paramLabel,
                        this.workingItemName, this.isTerminal);
                    AuditConfigurationChangeActionDBHelper.SaveAuditConfigurationChangeAction(auditAction);
                }
            }
        }
        private void UpdateTerminalConfigurationUpdates(int terminalNodeId)
        {
            var terminal = TerminalDBHelper.GetTerminal(terminalNodeId);
            if (terminal != null && terminal.IsUpdated)
            {
                terminal.IsUpdated = false;
                TerminalDBHelper.SaveTerminal(terminal);
            }
        }

        /// <summary>
        /// Returns the id of an audit already recorded for this session. Otherwise it saves a new
        /// audit with empty Data and returns the id from SaveAudit, so repeated saves in one
        /// session share one audit.
        /// </summary>
        private int CreateNewAuditAction(string sessionIdentifier, string iPAddress, int UserId, string userName)
        {

            var audtActionCreate = AuditsDBHelper.GetAuditActionsBySessionIdSelectOne(sessionIdentifier);
            if (audtActionCreate != null)
                return audtActionCreate.AuditId;
            var audit = new Audit
            {
                SessionId = sessionIdentifier,
                IpAddress = iPAddress,
                UserName = userName,
                Data = string.Empty,
                UserId = UserId
            };
            return AuditsDBHelper.SaveAudit(audit);
        }

        /// <summary>
        /// With both values present, the two-value format gets the label, old value and new value.
        /// With only one value, the one-value format gets the label and that value. With neither,
        /// the text is empty. The terminal or template suffix and the item name are always
        /// appended. Example: adding "a.bin" on terminal 42 gives the one-value text for the label
        /// and "a.bin", then OnTerminal and "42".
        /// </summary>
        private string FormatActionValue(string oldValue, string newValue, string parameterLabel, string name, bool isTerminal)
        {
            string formatedString = string.Empty;

            if (string.IsNullOrWhiteSpace(oldValue) || string.IsNullOrWhiteSpace(newValue))
            {
                if (!string.IsNullOrWhiteSpace(oldValue))
                {
                    formatedString = string.Format(TerminalConstants.ActionOneValueFormat, parameterLabel, oldValue);
                }
                else if (!string.IsNullOrWhiteSpace(newValue))
                {
                    formatedString = string.Format(TerminalConstants.ActionOneValueFormat, parameterLabel, newValue);
                }
            }
            else
            {
                formatedString = string.Format(TerminalConstants.ActionTwoValueFormat, parameterLabel, oldValue, newValue);
            }

            if (isTerminal)
            {
                formatedString = formatedString + TerminalConstants.OnTerminal + name;
            }
            else
            {
                formatedString = formatedString + TerminalConstants.OnTemplate + name;
            }

            return formatedString;
        }
    }
}
