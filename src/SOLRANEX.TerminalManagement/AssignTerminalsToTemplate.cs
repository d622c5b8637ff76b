/*
 * Assigns a terminal template to the terminals named in a request and copies the template's
 * configuration onto each terminal's own configuration profile. ValidateRequest loads the template
 * into CurrentTemplate, and Execute relies on it, so validation must run first. Execute works
 * inside one transaction. It drops assignments for terminals no longer listed, then calls
 * AssignTemplateToTerminal for each listed terminal. That method copies parameters through
 * UpdateConfigurationProfile, reschedules the terminal, bumps the profile version, writes audit
 * rows and exports the new configuration. Audit entries collect in ChangedConfParams, which is
 * reset per terminal, and each terminal whose export produced data is returned in the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Framework.Core;
using Common.Message.TerminalMessages;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Constants;
using System.Transactions;
using SOLRANEX.DBHelper;
using System.Data;
using SOLRANEX.Utilities;
using SOLRANEX.Security;
using System.Text;

namespace SOLRANEX.TerminalManagement
{
    /// <summary>
    /// Binds the generic operation to the concrete request and response message types.
    /// </summary>
    public class AssignTerminalsToTemplate : AssignTerminalsToTemplate<AssignTerminalsToTemplateReq, AssignTerminalsToTemplateRes>
    {
    }

    public class AssignTerminalsToTemplate<T, R> : TransformOperationBase<T, R>
        where T : AssignTerminalsToTemplateReq, new()
        where R : AssignTerminalsToTemplateRes, new()
    {

        /// <summary>
        /// Template loaded in ValidateRequest; Execute and AssignTemplateToTerminal use it without
        /// a null check, relying on validation having thrown for an unknown id.
        /// </summary>
        private TerminalTemplate CurrentTemplate
        {
            get;
            set;
        }

        /// <summary>
        /// Assignments that already linked terminals to the requested template, read once before
        /// any deletion. AssignTemplateToTerminal uses it to tell new assignments from existing
        /// ones, so it still lists rows that Execute deletes.
        /// </summary>
        private List<TerminalAssignedTemplate> TemplateAssignedTerminals
        {
            get;
            set;
        }

        /// <summary>
        /// Audit rows for parameter additions and changes gathered while one terminal is processed.
        /// UpdateConfigrationVersion stamps them with an audit id and saves them, and Execute
        /// clears the list before each terminal.
        /// </summary>
        private List<AuditConfigurationChangeAction> ChangedConfParams
        {
            get;
            set;
        }

        protected override void ValidateRequest(T requestParameter)
        {
            // An unknown template id yields null here and is turned into an invalid-request error
            // below, stopping the operation before Execute runs.
            CurrentTemplate = TerminalTemplateDBHelper.GetTerminalTemplate(requestParameter.TemplateId);

            if (CurrentTemplate == null)
            {
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }
        }

        protected override void Execute(T requestParameter, R responseParameter)
        {
            ChangedConfParams = new List<AuditConfigurationChangeAction>();
            responseParameter.UpdatedTerminals = new List<TerminalNodesModel>();

            // Read before the transaction opens and before anything is deleted, so it reflects the
            // template's assignments as they stood when the request arrived.
            TemplateAssignedTerminals = TerminalAssignedTemplatesDBHelper.GetTemplateAssignedTerminals(requestParameter.TemplateId);

            // The deletions, saves and audit writes below commit together only when Complete is
            // reached; an exception from any helper leaves the scope uncompleted, and work
            // enlisted in it is rolled back.
            using (var ts = new TransactionScope())
            {
                // A non-empty list is taken as the full set of the template's terminals: unlisted
                // ones are unassigned, and listed ones are assigned or refreshed. A null or empty
                // list removes the template from every terminal that has it.
                if (requestParameter.AssignedTerminals != null && requestParameter.AssignedTerminals.Any())
                {
                    // Example: the template is on terminals 1, 2 and 3 and the request lists 2 and
                    // 4. The assignments of 1 and 3 are deleted here, then the loop refreshes 2
                    // and assigns 4.
                    TemplateAssignedTerminals.Where(p => !requestParameter.AssignedTerminals.Contains(p.TerminalNodeId)).ToList().ForEach(p => TerminalAssignedTemplatesDBHelper.Delete(p));
                    foreach (int terminalNodeId in requestParameter.AssignedTerminals)
                    {
                        // Cleared per terminal so the audit rows saved for one terminal never
                        // include changes made to another terminal's profile.
                        ChangedConfParams.Clear();
                        var terminal = TerminalDBHelper.GetTerminal(terminalNodeId);

                        // An unknown terminal id gives a null terminal, for which
                        // AssignTemplateToTerminal returns null, so such ids are skipped without
                        // error.
                        var model = AssignTemplateToTerminal(CurrentTemplate, terminal, requestParameter);

                        // Only terminals whose parameters changed and whose export returned
                        // non-blank data produce a model.
                        if (model != null)
                        {
                            responseParameter.UpdatedTerminals.Add(model);
                        }
                    }
                }
                else
                {
                    if (TemplateAssignedTerminals != null && TemplateAssignedTerminals.Any())
                    {
                        TemplateAssignedTerminals.ForEach(p => TerminalAssignedTemplatesDBHelper.Delete(p));
                    }
                }

                // Without this call the scope is disposed as rolled back and every change above is
                // discarded.
                ts.Complete();
            }
        }

        /// <summary>
        /// Links one terminal to the template and syncs its profile, returning the exported
        /// configuration only when parameters changed. A terminal new to this template loses its
        /// other template assignments and always has its schedule and template id saved. A terminal
        /// that already has the template is only touched when the copy changes something.
        /// </summary>
        private TerminalNodesModel AssignTemplateToTerminal(TerminalTemplate TerminalTemplate, Terminal node, T requestParameter)
        {
            bool isUpdated = false;
            TerminalNodesModel model = null;

            if (node == null)
            {
                return model;
            }

            // New to this template: the terminal's existing assignments to any template are
            // deleted first, so it ends up linked to this template alone.
            if (!TemplateAssignedTerminals.Any(a => a.TerminalNodeId == node.NodeId))
            {
                List<TerminalAssignedTemplate> templates = TerminalAssignedTemplatesDBHelper.GetTerminalAssignedTemplates(node.NodeId);

                if (templates != null && templates.Any())
                {
                    templates.ForEach(p => TerminalAssignedTemplatesDBHelper.Delete(p));
                }

                TerminalAssignedTemplate template = new TerminalAssignedTemplate()
                {
                    TerminalNodeId = node.NodeId,
                    TerminalTemplateId = TerminalTemplate.Id
                };

                TerminalAssignedTemplatesDBHelper.SaveTerminalAssignedTemplate(template);

                // A terminal without a configuration profile gets the assignment but no parameter
                // copy, so isUpdated stays false.
                if (node.ConfigurationProfile_Id.HasValue)
                {
                    isUpdated = UpdateConfigurationProfile(TerminalTemplate.ConfigurationProfile_Id, node.ConfigurationProfile_Id.Value, Convert.ToString(node.TerminalId));
                }
                // Even with no parameter change, the terminal record is saved so its template id
                // and update schedule reflect the new assignment.
                if (!isUpdated)
                {
                    UpdateTerminalConfigurationUpdates(node, TerminalTemplate.Id, requestParameter);
                }
            }
            else if (node.ConfigurationProfile_Id.HasValue)
            {
                // Already assigned: only the parameter copy runs. If it changes nothing, the
                // method returns null and the terminal record is not saved.
                isUpdated = UpdateConfigurationProfile(TerminalTemplate.ConfigurationProfile_Id, node.ConfigurationProfile_Id.Value, Convert.ToString(node.TerminalId));
            }

            // isUpdated can only become true inside branches where ConfigurationProfile_Id has a
            // value, so the .Value reads below always find one.
            if (isUpdated)
            {
                // Runs for both new and existing assignments whose profile changed; for new ones
                // it stands in for the save skipped above because isUpdated was true.
                UpdateTerminalConfigurationUpdates(node, TerminalTemplate.Id, requestParameter);

                // Gives the profile a new version and writes the audit rows collected in
                // ChangedConfParams for this terminal.
                UpdateConfigrationVersion(node.ConfigurationProfile_Id.Value, requestParameter);

                string merchantId = string.Empty;
                // The merchant id passed to the export is that of the first allowed merchant
                // flagged IsTerminalsActive; when there is none, an empty string is passed.
                var merchants = MerchantDBHelper.GetTerminalAllowedMerchants(node.NodeId);

                if(merchants != null && merchants.Count > 0)
                {
                    var activeMerchant = merchants.FirstOrDefault(tm => tm.IsTerminalsActive);

                    if(activeMerchant != null)
                    {
                        merchantId = Convert.ToString(activeMerchant.MerchantId);
                    }
                }

                // An empty or whitespace export skips hashing, the profile update and the model,
                // so the method then returns null.
                string data = ConfigurationProfilesDBHelper.ExportConfigurationXML(node.ConfigurationProfile_Id.Value, Convert.ToString(node.TerminalId), merchantId);

                if (!string.IsNullOrWhiteSpace(data))
                {
                    // One hash covers the uncompressed ASCII bytes and another covers the
                    // compressed bytes; both are stored on the profile, which is fetched again
                    // after the version bump.
                    string versionMd5 = DataUtility.GetHashFromFile(Encoding.ASCII.GetBytes(data));

                    byte[] compressedContent = DataUtility.Compressdata(Encoding.ASCII.GetBytes(data));

                    var compVersionMd5 = DataUtility.GetHashFromFile(compressedContent);

                    var configurationProfile = ConfigurationProfilesDBHelper.GetConfigurationProfile(node.ConfigurationProfile_Id.Value);

                    if (configurationProfile != null)
                    {
                        configurationProfile.VersionMd5 = versionMd5;
                        configurationProfile.CompressedVersionMd5 = compVersionMd5;
                        ConfigurationProfilesDBHelper.SaveConfigurationProfile(configurationProfile);
                    }

                    model = new TerminalNodesModel();
                    model.ConfigurationContent = data;

                    // The serial number is left unset when the terminal has no inventory record.
                    InventoryTerminal terminalInventory = InventoryTerminalDBHelper.GetInventoryTerminalByNodeId(node.NodeId);

                    if (terminalInventory != null)
                    {
                        model.SerialNumber = terminalInventory.SerialNumber;
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// Copies the source profile's parameter values into the destination profile, adding or
        /// overwriting but never removing rows. It records an audit entry for each addition or
        /// change and returns true when at least one row was written. A null result from any of the
        /// four lookups makes it return false without writing.
        /// </summary>
        private bool UpdateConfigurationProfile(int srcConfigurationProfileId, int dstConfigurationProfileId, string terminalId)
        {
            bool isUpdated = false;

            List<ConfigurationProfileParamter> srcConfParams = ConfigurationProfileParamtersDBHelper.GetAllConfigurationProfileParamters(srcConfigurationProfileId);
            var srcParamters = ParametersDBHelper.GetAllParameters(srcConfigurationProfileId);

            List<ConfigurationProfileParamter> dstConfParams = ConfigurationProfileParamtersDBHelper.GetAllConfigurationProfileParamters(dstConfigurationProfileId);
            List<Parameter> dstParamters = ParametersDBHelper.GetAllParameters(dstConfigurationProfileId);

            if (srcConfParams == null || srcParamters == null || dstConfParams == null || dstParamters == null)
            {
                return isUpdated;
            }

            // Keeps only source values whose definition matches by RefrenceId, whose Type is not
            // the String enum name and whose IsTerminalSpecific is null or false.
            var srcParams = srcConfParams.Where(p => srcParamters.Any(x => p.ParameterId == x.RefrenceId && x.Type != ConfigParameterTypeEnum.String.ToString() && (!x.IsTerminalSpecific.HasValue || !x.IsTerminalSpecific.Value)));

            foreach (ConfigurationProfileParamter item in srcParams)
            {
                ConfigurationProfileParamter itemFound = dstConfParams.FirstOrDefault(c => c.ParameterId == item.ParameterId);
                // The filter above guarantees a definition with this RefrenceId exists, so
                // paramFound is never null here.
                Parameter paramFound = srcParamters.FirstOrDefault(p => p.RefrenceId == item.ParameterId);

                if (itemFound != null)
                {
                    // Multi-valued parameters hold one row per value, so a source value is added
                    // unless the destination already has it, compared case-insensitively. Example:
                    // source values 'A' and 'B' with destination 'a' means 'A' is skipped and 'B'
                    // added; extra destination values stay.
                    if (paramFound.IsMulti.HasValue && paramFound.IsMulti.Value)
                    {
                        ConfigurationProfileParamter itemFoundValue = dstConfParams.FirstOrDefault(c => c.ParameterId == item.ParameterId && c.ParamterValue.Equals(item.ParamterValue, StringComparison.InvariantCultureIgnoreCase));

                        if (itemFoundValue == null)
                        {
                            ConfigurationProfileParamter ConfigurationProfileParamter = new ConfigurationProfileParamter()
                            {
                                ParameterId = item.ParameterId,
                                ParamterValue = item.ParamterValue,
                                ConfigurationProfileId = dstConfigurationProfileId,
                                ColoumnId = item.ColoumnId,
                                RowId = item.RowId
                            };

                            ConfigurationProfileParamtersDBHelper.SaveConfigurationProfileParamter(ConfigurationProfileParamter);
                            isUpdated = true;

                            AddedParamsChangeAction(ConfigurationProfileParamter, paramFound.Label, terminalId);
                        }
                    }
                    else
                    {
                        ConfigurationProfileParamter _itemFound = dstConfParams.FirstOrDefault(c => c.ParameterId == item.ParameterId);

                        if (_itemFound == null)
                        {
                            ConfigurationProfileParamter ConfigurationProfileParamter = new ConfigurationProfileParamter()
                            {
                                ParameterId = item.ParameterId,
                                ParamterValue = item.ParamterValue,
                                ConfigurationProfileId = dstConfigurationProfileId
                            };

                            ConfigurationProfileParamtersDBHelper.SaveConfigurationProfileParamter(ConfigurationProfileParamter);
                            isUpdated = true;

                            AddedParamsChangeAction(ConfigurationProfileParamter, paramFound.Label, terminalId);
                        }
                        else
                        {
                            // Single-valued: the destination row is overwritten when its value
                            // differs ignoring case, and the previous value goes into the change
                            // audit entry.
                            if (!_itemFound.ParamterValue.Equals(item.ParamterValue, StringComparison.InvariantCultureIgnoreCase))
                            {
                                string oldValue = _itemFound.ParamterValue;

                                _itemFound.ParamterValue = item.ParamterValue;
                                ConfigurationProfileParamtersDBHelper.SaveConfigurationProfileParamter(_itemFound);
                                isUpdated = true;

                                ChangedParamsChangeAction(_itemFound, oldValue, paramFound.Label, terminalId);
                            }                            
                        }
                    }
                }
                else
                {
                    // No destination row for this parameter yet, so a new row is added; unlike the
                    // multi-value branch, it carries no column or row ids.
                    ConfigurationProfileParamter ConfigurationProfileParamter = new ConfigurationProfileParamter()
                    {
                        ParameterId = item.ParameterId,
                        ParamterValue = item.ParamterValue,
                        ConfigurationProfileId = dstConfigurationProfileId
                    };

                    ConfigurationProfileParamtersDBHelper.SaveConfigurationProfileParamter(ConfigurationProfileParamter);
                    isUpdated = true;

                    AddedParamsChangeAction(ConfigurationProfileParamter, paramFound.Label, terminalId);
                }
            }

            return isUpdated;
        }

        /// <summary>
        /// Saves the terminal's update schedule and template link. Choosing update now clears any
        /// schedule; otherwise only the schedule fields present in the request overwrite the stored
        /// ones.
        /// </summary>
        private void UpdateTerminalConfigurationUpdates(Terminal terminal, int templateId, T requestParameter)
        {
            if (terminal != null)
            {
                if (requestParameter.IsUpdateNow)
                {
                    terminal.IsUpdateNow = true;
                    terminal.UpdateStartDate = null;
                    terminal.UpdateTimeFrom = null;
                    terminal.UpdateTimeTo = null;
                }
                else
                {
                    terminal.IsUpdateNow = false;

                    if (requestParameter.UpdateStartDate.HasValue)
                        terminal.UpdateStartDate = requestParameter.UpdateStartDate;

                    if (requestParameter.TimeFrom.HasValue)
                        terminal.UpdateTimeFrom = requestParameter.TimeFrom.Value.TimeOfDay;

                    if (requestParameter.TimeTo.HasValue)
                        terminal.UpdateTimeTo = requestParameter.TimeTo.Value.TimeOfDay;
                }

                // IsUpdated is reset on every save here, in both scheduling branches.
                terminal.IsUpdated = false;
                terminal.TerminalTemplateId = templateId;
                TerminalDBHelper.SaveTerminal(terminal);
            }
        }

        /// <summary>
        /// Marks the profile as changed with a fresh GUID version and the current time, then
        /// attaches all pending audit rows to one audit id.
        /// </summary>
        private void UpdateConfigrationVersion(int configId, T requestParameter)
        {
            ConfigurationProfile configProfile = ConfigurationProfilesDBHelper.GetConfigurationProfile(configId);
            configProfile.LastModifiedDate = DateTime.Now;
            configProfile.ConfigurationVersion = Guid.NewGuid().ToString();
            ConfigurationProfilesDBHelper.SaveConfigurationProfile(configProfile);

            // Called for each changed terminal; because CreateNewAuditAction reuses an audit
            // action found for the session, several terminals can share one audit id.
            int auditId = CreateNewAuditAction(requestParameter.SessionIdentifier, requestParameter.IPAddress, requestParameter.UserId, requestParameter.UserName);

            if (ChangedConfParams != null && ChangedConfParams.Any())
            {
                foreach (var item in ChangedConfParams)
                {
                    item.AuditId = auditId;
                    AuditConfigurationChangeActionDBHelper.SaveAuditConfigurationChangeAction(item);
                }
            }
        }

        /// <summary>
        /// Returns the audit id of the action found for the session id when the lookup finds one.
        /// Otherwise it saves a new Audit row with empty Data and returns the id that SaveAudit
        /// gives back.
        /// </summary>
        private int CreateNewAuditAction(string sessionIdentifier, string iPAddress, int UserId, string userName)
        {
            AuditactionLog auditAction = AuditsDBHelper.GetAuditActionsBySessionIdSelectOne(sessionIdentifier, 0);

            if (auditAction != null)
                return auditAction.AuditId;

            Audit audit = new Audit()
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
        /// Queues an audit entry for a newly added value; its old value is empty, so
        /// FormatActionValue uses the one-value format with the new value.
        /// </summary>
        private void AddedParamsChangeAction(ConfigurationProfileParamter confParam, string paramLabel, string terminalId)
        {
            ChangedConfParams.Add(new AuditConfigurationChangeAction()
            {
                ActionDate = DateTime.Now,
                ConfigurationProfileId = confParam.ConfigurationProfileId,
                ParameterId = confParam.ParameterId,
                ActionName = TerminalConstants.ParameterAdd,
                OldValue = string.Empty,
                NewValue = confParam.ParamterValue,
                ActionValue = FormatActionValue(string.Empty, confParam.ParamterValue, paramLabel, terminalId)
            });
        }

        /// <summary>
        /// Queues an audit entry for a value overwritten in place, keeping both the old and the new
        /// value.
        /// </summary>
        private void ChangedParamsChangeAction(ConfigurationProfileParamter confParam, string oldValue, string paramLabel, string terminalId)
        {
            ChangedConfParams.Add(new AuditConfigurationChangeAction()
            {
                ActionDate = DateTime.Now,
                ConfigurationProfileId = confParam.ConfigurationProfileId,
                ParameterId = confParam.ParameterId,
                ActionName = TerminalConstants.ParameterChange,
                OldValue = oldValue,
                NewValue = confParam.ParamterValue,
                ActionValue = FormatActionValue(oldValue, confParam.ParamterValue, paramLabel, terminalId)
            });
        }

        /// <summary>
        /// Builds the audit text. Two non-blank values use the two-value format, and one blank
        /// value uses the one-value format with the other, preferring the old value. Two blank
        /// values leave an empty prefix. The terminal id is appended after
        /// TerminalConstants.OnTerminal in every case.
        /// </summary>
        private string FormatActionValue(string oldValue, string newValue, string parameterLabel, string name)
        {
            string result = string.Empty;

            if (string.IsNullOrWhiteSpace(oldValue) || string.IsNullOrWhiteSpace(newValue))
            {
                if (!string.IsNullOrWhiteSpace(oldValue))
                {
                    result = string.Format(TerminalConstants.ActionOneValueFormat, parameterLabel, oldValue);
                }
                else if (!string.IsNullOrWhiteSpace(newValue))
                {
                    result = string.Format(TerminalConstants.ActionOneValueFormat, parameterLabel, newValue);
                }
            }
            else
            {
                result = string.Format(TerminalConstants.ActionTwoValueFormat, parameterLabel, oldValue, newValue);
            }

            result = result + TerminalConstants.OnTerminal + name;

            return result;
        }
    }
}
