/*
 * Applies a JSON form submission to the parameter rows of one configuration profile and records an
 * audit entry for each addition, change or deletion. Execute reads the form, resolves a display
 * name from the terminal or template, then, inside one transaction scope, reconciles cell keys,
 * file parameters and "p_" keys against the rows loaded up front. Each write also appends an entry
 * to one of three instance lists through the small change-action helpers. When anything changed,
 * UpdateConfigrationVersion stamps a new version and saves those lists with formatted text; for
 * terminals the updated flag is cleared. After commit, a changed terminal gets its configuration
 * XML exported, hashed and returned with its serial number.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Manager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLRANEX.DBHelper;
using SOLRANEX.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Transactions;
using Framework.Definitions;

namespace SOLRANEX.TerminalManagement
{
    /// <summary>
    /// Closes the generic operation over the base request and response types.
    /// </summary>
    public class SaveConfigurationProfile : SaveConfigurationProfile<SaveConfigurationProfileReq, SaveConfigurationProfileRes>
    {
   }

    /// <summary>
    /// The instance fields below are filled during Execute and read by the private helpers, so
    /// those helpers only give meaningful results after Execute has set them.
    /// </summary>
    public class SaveConfigurationProfile<T, R> : TransformOperationBase<T, R> where T : SaveConfigurationProfileReq, new() where R : SaveConfigurationProfileRes, new()
    {
        /// <summary>
        /// Set to true when the form names a terminal; chooses the terminal or template suffix in
        /// the audit text.
        /// </summary>
        bool isTerminal = false;
        /// <summary>
        /// Holds the terminal's TerminalId as text or the template name; stays empty when neither
        /// lookup finds a record.
        /// </summary>
        string workingItemName = string.Empty;
        /// <summary>
        /// These three lists collect pending audit entries with empty ActionValue and AuditId;
        /// UpdateConfigrationVersion fills both fields and saves them.
        /// </summary>
        List<AuditConfigurationChangeAction> AddedConfParams { get; set; }
        List<AuditConfigurationChangeAction> ChangedConfParams { get; set; }
        List<AuditConfigurationChangeAction> DeletedConfParams { get; set; }
        /// <summary>
        /// Parameter definitions for the profile, matched to rows by RefrenceId equal to the row's
        /// ParameterId; Distinct uses the type's default equality.
        /// </summary>
        List<Parameter> paramters { get; set; }
        /// <summary>
        /// Rejects blank form data and any missing session identifier, IP address or user name, and
        /// requires a positive user id.
        /// </summary>
        protected override void ValidateRequest(T requestParameter)
        {
            if (String.IsNullOrWhiteSpace(requestParameter.FormData))
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            if (String.IsNullOrWhiteSpace(requestParameter.SessionIdentifier) || String.IsNullOrWhiteSpace(requestParameter.IPAddress) || String.IsNullOrWhiteSpace(requestParameter.UserName) || requestParameter.UserId <= 0)
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
        }

        protected override void Execute(T requestParameter, R responseParameter)
        {
            AddedConfParams = new List<AuditConfigurationChangeAction>();
            ChangedConfParams = new List<AuditConfigurationChangeAction>();
            DeletedConfParams = new List<AuditConfigurationChangeAction>();
            // Values come back as plain objects, and JSON arrays as JArray, so the code below
            // reads them through ToString or a JArray check.
            var formData = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestParameter.FormData);
            bool isChanged = false;
            // int.Parse throws when either key is absent or its value is not numeric, which aborts
            // the save before any write.
            int configurationProfileId = int.Parse(formData[TerminalConstants.ConfigurationProfileId].ToString());
            int terminalNodeId = int.Parse(formData[TerminalConstants.TerminalId].ToString());
            Terminal terminal = null;
            #region Getting Name
            // A positive terminal id selects the terminal path; zero or negative means the profile
            // belongs to a template.
            if(terminalNodeId > 0)
            {
                isTerminal = true;
                terminal = TerminalDBHelper.GetTerminal(terminalNodeId);
                if(terminal != null)
                    workingItemName = Convert.ToString(terminal.TerminalId);
            }
            else
            {
                // The template is found through the profile id, not through the form.
                TerminalTemplate template = TerminalTemplateDBHelper.GetTerminalTemplateByCFP(configurationProfileId);
                if(template != null)
                    workingItemName = template.TemplateName;
            }
            #endregion
            // The value's text form must be a JSON array of strings; it lists the file values that
            // should stay assigned.
            List<string> terminalFileList = JsonConvert.DeserializeObject<List<string>>(formData[TerminalConstants.TerminalFileList].ToString());
            // Loaded once before any write; deletions and additions below do not update this list,
            // so later sections still see the rows as they were at load time.
            List<ConfigurationProfileParamter> ConfParams = ConfigurationProfileParamtersDBHelper.GetAllConfigurationProfileParamters(configurationProfileId);
            paramters = SOLRANEX.DBHelper.ParametersDBHelper.GetAllParameters(configurationProfileId).Distinct().ToList();
            // Every write inside commits only if Complete is reached; an exception leaves the
            // scope without Complete and the transaction is rolled back.
            using (var scope = new TransactionScope())
            {
                #region Comboboxes and Textboxes
                // Cell keys have the form TC_{parameterId}_{rowId}_{columnId}; for example
                // "TC_12_3_1" gives parameter 12, row 3, column 1.
                foreach (var id in formData.Keys.Where(f => f.StartsWith("TC_")))
                {
                    var data = id.Replace("TC_", string.Empty);
                    var idParts = data.Split('_').ToList();
                    int paramterID = int.Parse(idParts[0]);
                    int rowID = int.Parse(idParts[1]);
                    int coloumnID = int.Parse(idParts[2]);
                    var cellParams = ConfParams.Where(x =>
                     x.ParameterId == paramterID && x.RowId == rowID && x.ColoumnId == coloumnID).ToList();
                    // When several rows occupy the same cell, only the first is kept; these extra
                    // deletions set no change flag and write no audit entry.
                    if (cellParams.Count() > 1)
                    {
                        foreach (var x in cellParams.Skip(1))
                        {
                            ConfigurationProfileParamtersDBHelper.DeleteConfigurationProfileParamter(x);
                        }
                    }
                    // This is the same first row that survived the duplicate cleanup above.
                    var confParam = ConfParams.FirstOrDefault(x => x.ParameterId == paramterID &&
                    x.RowId == rowID && x.ColoumnId == coloumnID);
                    if (confParam != null)
                    {
                        // An empty submitted value leaves an existing cell untouched rather than
                        // deleting it.
                        if (!string.IsNullOrEmpty(formData[id].ToString()))
                        {
                            // The comparison is ordinal and case-sensitive, so a change in letter
                            // case alone is saved and audited.
                            if (confParam.ParamterValue != formData[id].ToString())
                            {
                                //Code for Audit Trail storage
                                var OldValue = confParam.ParamterValue;

                                confParam.ParamterValue = formData[id].ToString();
                                ConfigurationProfileParamtersDBHelper.SaveConfigurationProfileParamter(confParam);
                                isChanged = true;

                                ChangedParamsChangeAction(confParam, OldValue);
                            }
                        }
                    }
                    else
                    {
                        // Empty values for cells that have no row are ignored, so no blank rows
                        // are created.
                        if (!string.IsNullOrEmpty(formData[id].ToString()))
                        {
                            var newConfParam = new ConfigurationProfileParamter { RowId = rowID, ColoumnId = coloumnID, ParameterId = paramterID, ParamterValue = formData[id].ToString(), ConfigurationProfileId = configurationProfileId };
                            ConfigurationProfileParamtersDBHelper.SaveConfigurationProfileParamter(newConfParam);
                            isChanged = true;

                            AddedParamsChangeAction(newConfParam);
                        }
                    }
                }
                #endregion
                #region For Comboboxes with files
                // Selects existing rows whose parameter definition has the File type, whatever key
                // they were submitted under.
                var AllFileParams = ConfParams.Where(x => paramters.Any(p => x.ParameterId == p.RefrenceId && p.Type == TerminalConstants.File)).ToList();
                foreach (var fileParam in AllFileParams)
                {
                    // A file row survives only if its value appears exactly in the submitted file
                    // list; otherwise it is deleted.
                    var listedFile = terminalFileList.Where(x => x == fileParam.ParamterValue).FirstOrDefault();
                    if (listedFile == null)
                    {
                        int fileId;
                        TerminalFile deletedFile = null;
                        // The row value is read as a file id to fetch the file name for the audit;
                        // a non-numeric value or a missing file leaves deletedFile null, and the
                        // deletion is then not audited.
                        if (int.TryParse(fileParam.ParamterValue, out fileId))
                        {
                            deletedFile = TerminalFilesDBHelper.GetTerminalFile(fileId);
                        }
                        ConfigurationProfileParamtersDBHelper.DeleteConfigurationProfileParamter(fileParam);
                        isChanged = true;

                        DeletedFileChangeAction(fileParam, deletedFile);
                    }
                }
                #endregion
                #region For Other Multi Parameters
                // The parameter id is the last underscore-separated segment, so "p_list_45" yields
                // 45.
                foreach (var id in formData.Keys.Where(f => f.StartsWith("p_"))) // p for parameter for both single, list and multi type
                {
                    int paramID = int.Parse(id.Split('_').Last());
                    var selectedVAlues = formData[id];
                    var parameter = paramters.FirstOrDefault(p => p.RefrenceId == paramID);

                    // Only a definition whose nullable IsMulti is true takes the multi path; an
                    // unknown id or a null or false flag falls through to the single-value path.
                    if (parameter != null && parameter.IsMulti != null && (bool)parameter.IsMulti)
                    {
                        string[] values = null;
                        // An array submission becomes its string elements; any scalar becomes a
                        // one-element array.
                        if (selectedVAlues is JArray)
                        {
                            values = JsonConvert.DeserializeObject<string[]>(selectedVAlues.ToString());
                        }
                        else
                            values = new string[] { selectedVAlues.ToString() };

                        // Rows are matched by parameter id only, ignoring row and column.
                        List<ConfigurationProfileParamter> selectedConfParams = ConfParams.Where(p => p.ParameterId == paramID).ToList();
                        foreach (var confParam in selectedConfParams)
                        {
                            // Existing rows whose value is not among the submitted values are
                            // deleted, compared ordinally.
                            if (!values.Contains(confParam.ParamterValue))
                            {
                                ConfigurationProfileParamtersDBHelper.DeleteConfigurationProfileParamter(confParam);
                                isChanged = true;

                                DeletedParamChangeAction(confParam);
                            }
                        }
                        // Each submitted value with no existing row gets a new row;
                        // selectedConfParams is not refreshed, so a value repeated in the
                        // submission is added once per occurrence.
                        foreach (var value in values)
                        {
                            if (selectedConfParams.Where(p => p.ParamterValue == value.ToString()).Count() == 0)
                            {
                                var confParam = new ConfigurationProfileParamter
                                {
                                    ConfigurationProfileId = configurationProfileId,
                                    ParameterId = paramID,
                                    ParamterValue = value.ToString()
                                };
                                ConfigurationProfileParamtersDBHelper.SaveConfigurationProfileParamter(confParam);
                                isChanged = true;

                                AddedParamsChangeAction(confParam);
                            }
                        }

                    }
                    else
                    {
                        var val = selectedVAlues.ToString();
                        // If any existing row already matches, ignoring case under the current
                        // culture, nothing is written for this key, even when duplicate rows
                        // exist.
                        if (ConfParams.FirstOrDefault(p => p.ParameterId == paramID && p.ParamterValue.Equals(val, StringComparison.CurrentCultureIgnoreCase)) != null)
                        {
                            //No need to change the file
                        }
                        else
                        {
                            // Sorting by Id keeps the lowest-Id row and deletes the others without
                            // audit entries.
                            var allConfigForThisParamSorted = ConfParams.Where(p => p.ParameterId == paramID).OrderBy(p => p.Id);
                            if (allConfigForThisParamSorted.Count() > 1)
                            {
                                foreach (var confParTo_Delete in allConfigForThisParamSorted.Skip(1))
                                { //Delete All other than first
                                    ConfigurationProfileParamtersDBHelper.DeleteConfigurationProfileParamter(confParTo_Delete);
                                }
                            }
                            var confParam = allConfigForThisParamSorted.FirstOrDefault();
                            // With no row at all, a new row is created and audited as an addition,
                            // and the key is finished.
                            if (confParam == null)
                            {
                                confParam = new ConfigurationProfileParamter { ConfigurationProfileId = configurationProfileId, ParameterId = paramID, ParamterValue = val };
                                ConfigurationProfileParamtersDBHelper.SaveConfigurationProfileParamter(confParam);
                                isChanged = true;
                                AddedParamsChangeAction(confParam);
                                continue;
                            }

                            // Code for Audit Trail storage
                            var OldValue = confParam.ParamterValue;

                            // The kept row is overwritten and the change is audited with its
                            // previous value.
                            confParam.ParamterValue = val;
                            ConfigurationProfileParamtersDBHelper.SaveConfigurationProfileParamter(confParam);
                            isChanged = true;

                            ChangedParamsChangeAction(confParam, OldValue);

                        }
                    }
                } 
                #endregion

                if (isTerminal)
                {
                    // The terminal's update schedule is saved whenever the terminal exists, even
                    // when no parameter changed. IsUpdateNow clears the start date and time
                    // window; otherwise only the supplied values overwrite, and absent ones keep
                    // their stored values.
                    if(terminal != null)
                    {
                        //Code for Auto Update Of Terminals
                        
                        if(requestParameter.IsUpdateNow == true)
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

                        TerminalDBHelper.SaveTerminal(terminal);
                    }
                }
                // The version stamp and audit writes happen only when at least one tracked write
                // set isChanged.
                if (isChanged)
                {
                    UpdateConfigrationVersion(configurationProfileId, requestParameter);
                    if (isTerminal)
                    {
                        UpdateTerminalConfigurationUpdates(terminalNodeId);
                    }
                }
                // Without this call, every parameter, terminal and audit write above is rolled
                // back when the scope is disposed.
                scope.Complete();
            }
            // Runs after the transaction has committed, so the export reads the saved rows and the
            // hash update below is written outside that transaction.
            if(isTerminal && isChanged)
            {
                string terminalMerchantID = string.Empty;
                var associatedMerchants = MerchantDBHelper.GetTerminalAllowedMerchants(terminalNodeId);
                if(associatedMerchants != null && associatedMerchants.Count > 0)
                {
                    // The first allowed merchant with IsTerminalsActive supplies the merchant id;
                    // with none, an empty id is passed to the export.
                    var TerminalMerchant = associatedMerchants.FirstOrDefault(tm => tm.IsTerminalsActive);
                    if (TerminalMerchant != null)
                    {
                        terminalMerchantID = Convert.ToString(TerminalMerchant.MerchantId);
                    }
                }

                string configurationXml = ConfigurationProfilesDBHelper.ExportConfigurationXML(configurationProfileId, workingItemName, terminalMerchantID);
                // A blank export leaves the hashes unchanged and the response without content or
                // serial number.
                if (!String.IsNullOrWhiteSpace(configurationXml))
                {
                    // The XML is encoded as ASCII, which turns any non-ASCII character into '?',
                    // and hashes are taken of both the raw bytes and the compressed bytes.
                    var hash = DataUtility.GetHashFromFile(Encoding.ASCII.GetBytes(configurationXml));
                    var compressedConfigFileContent = DataUtility.Compressdata(Encoding.ASCII.GetBytes(configurationXml));
                    var compressedmd5 = DataUtility.GetHashFromFile(compressedConfigFileContent);

                    var SelectedConfigurationProfile = ConfigurationProfilesDBHelper.GetConfigurationProfile(configurationProfileId);
                    if (SelectedConfigurationProfile != null)
                    {
                        SelectedConfigurationProfile.VersionMd5 = hash;
                        SelectedConfigurationProfile.CompressedVersionMd5 = compressedmd5;
                        ConfigurationProfilesDBHelper.SaveConfigurationProfile(SelectedConfigurationProfile);
                    }
                    // The content is returned even when the profile lookup fails and no hash is
                    // stored.
                    responseParameter.ConfigurationContent = configurationXml;

                    var inventoryTerminal = InventoryTerminalDBHelper.GetInventoryTerminalByNodeId(terminalNodeId);
                    if (inventoryTerminal != null)
                    {
                        // The serial number is filled only when an inventory record is linked to
                        // the terminal node.
                        responseParameter.SerialNumber = inventoryTerminal.SerialNumber;
                    }
                }
            }
        }

        /// <summary>
        /// Records a file deletion with the file name as the old value; when the file record was
        /// not found, nothing is added.
        /// </summary>
        private void DeletedFileChangeAction(ConfigurationProfileParamter confParam,TerminalFile deletedFile)
        {
            if(deletedFile != null)
            {
                DeletedConfParams.Add(new AuditConfigurationChangeAction
                {
                    ActionDate = DateTime.Now,
                    ConfigurationProfileId = confParam.ConfigurationProfileId,
                    ParameterId = confParam.ParameterId,
                    ActionName = TerminalConstants.FileDelete,
                    ActionValue = string.Empty,
                    OldValue = deletedFile.FileName,
                    NewValue = string.Empty
                });
            }
        }

        /// <summary>
        /// Queues an addition with the new value; ActionValue is left empty until
        /// UpdateConfigrationVersion formats it. ActionDate uses local time.
        /// </summary>
        private void AddedParamsChangeAction(ConfigurationProfileParamter confParam)
        {
            AddedConfParams.Add(new AuditConfigurationChangeAction
            {
                ActionDate = DateTime.Now,
                ConfigurationProfileId = confParam.ConfigurationProfileId,
                ParameterId = confParam.ParameterId,
                ActionName = TerminalConstants.ParameterAdd,
                ActionValue = string.Empty,
                OldValue = string.Empty,
                NewValue = confParam.ParamterValue
            });
        }

        /// <summary>
        /// Queues a change carrying both the previous and the new value; the caller must read the
        /// old value before overwriting the row.
        /// </summary>
        private void ChangedParamsChangeAction(ConfigurationProfileParamter confParam, string oldValue)
        {
            ChangedConfParams.Add(new AuditConfigurationChangeAction
            {
                ActionDate = DateTime.Now,
                ConfigurationProfileId = confParam.ConfigurationProfileId,
                ParameterId = confParam.ParameterId,
                ActionName = TerminalConstants.ParameterChange,
                ActionValue = string.Empty,
                OldValue = oldValue,
                NewValue = confParam.ParamterValue
            });
        }

        /// <summary>
        /// Queues a deletion with the row's value as the old value and an empty new value.
        /// </summary>
        private void DeletedParamChangeAction(ConfigurationProfileParamter confParam)
        {
            DeletedConfParams.Add(new AuditConfigurationChangeAction
            {
                ActionDate = DateTime.Now,
                ConfigurationProfileId = confParam.ConfigurationProfileId,
                ParameterId = confParam.ParameterId,
                ActionName = TerminalConstants.ParameterDelete,
                ActionValue = string.Empty,
                OldValue = confParam.ParamterValue,
                NewValue = string.Empty
            });
        }
        /// <summary>
        /// Gives the profile a fresh GUID version and a local-time modification date, then saves
        /// the queued entries under one audit id, additions first, then changes, then deletions.
        /// </summary>
        private void UpdateConfigrationVersion(int configId, T requestParameter)
        {
            ConfigurationProfile conf = ConfigurationProfilesDBHelper.GetConfigurationProfile(configId);
            conf.LastModifiedDate = DateTime.Now;
            conf.ConfigurationVersion = Guid.NewGuid().ToString();
            ConfigurationProfilesDBHelper.SaveConfigurationProfile(conf);

            //Save Data in Audit Tables
            var newAuditId = CreateNewAuditAction(requestParameter.SessionIdentifier, requestParameter.IPAddress, requestParameter.UserId, requestParameter.UserName);
            Parameter parameter = null;
            string parameterLabel = string.Empty;
            if (AddedConfParams != null && AddedConfParams.Any())
            {
                foreach (var item in AddedConfParams)
                {
                    // The label comes from the matching definition; without one the formatted text
                    // uses an empty label.
                    parameter = paramters.FirstOrDefault(p => p.RefrenceId == item.ParameterId);
                    parameterLabel = string.Empty;
                    if (parameter != null)
                    {
                        parameterLabel = parameter.Label;
                    }
                    item.AuditId = newAuditId;
                    item.ActionValue = FormatActionValue(item.OldValue,item.NewValue,parameterLabel,workingItemName,isTerminal);
                    AuditConfigurationChangeActionDBHelper.SaveAuditConfigurationChangeAction(item);
                }
            }
            if (ChangedConfParams != null && ChangedConfParams.Any())
            {
                foreach (var item in ChangedConfParams)
                {
                    parameter = paramters.FirstOrDefault(p => p.RefrenceId == item.ParameterId);
                    parameterLabel = string.Empty;
                    if (parameter != null)
                    {
                        parameterLabel = parameter.Label;
                    }
                    item.AuditId = newAuditId;
                    item.ActionValue = FormatActionValue(item.OldValue, item.NewValue, parameterLabel, workingItemName, isTerminal); 
                    AuditConfigurationChangeActionDBHelper.SaveAuditConfigurationChangeAction(item);
                }
            }
            if (DeletedConfParams != null && DeletedConfParams.Any())
            {
                foreach (var item in DeletedConfParams)
                {
                    parameter = paramters.FirstOrDefault(p => p.RefrenceId == item.ParameterId);
                    parameterLabel = string.Empty;
                    if (parameter != null)
                    {
                        parameterLabel = parameter.Label;
                    }
                    item.AuditId = newAuditId;
                    item.ActionValue = FormatActionValue(item.OldValue, item.NewValue, parameterLabel, workingItemName, isTerminal);
                    AuditConfigurationChangeActionDBHelper.SaveAuditConfigurationChangeAction(item);
                }
            }
        }

        /// <summary>
        /// Clears the terminal's IsUpdated flag; the terminal is saved only when the flag was true,
        /// so other values need no write.
        /// </summary>
        private void UpdateTerminalConfigurationUpdates(int terminalNodeId)
        {
            var terminal = TerminalDBHelper.GetTerminal(terminalNodeId);
            if (terminal != null && terminal.IsUpdated == true)
            {
                terminal.IsUpdated = false;
                TerminalDBHelper.SaveTerminal(terminal);
            }
        }

        /// <summary>
        /// If the lookup by session finds an audit, its id is reused, so repeated saves in one
        /// session attach their entries to the same audit; otherwise a new audit with empty Data is
        /// saved and the id returned by SaveAudit is used.
        /// </summary>
        private int CreateNewAuditAction(string sessionIdentifier, string iPAddress, int UserId, string userName)
        {
            var currentAction = AuditsDBHelper.GetAuditActionsBySessionIdSelectOne(sessionIdentifier, 0, 0L);
            if (currentAction != null)
                return currentAction.AuditId;
            var newAudit = new Audit
            {
                SessionId = sessionIdentifier,
                IpAddress = iPAddress,
                UserName = userName,
                Data = string.Empty,
                UserId = UserId
            };

            return AuditsDBHelper.SaveAudit(newAudit);
        }

        /// <summary>
        /// Builds the audit text: with old "5" and new "10" it formats the label, 5 and 10 with the
        /// two-value format; with only one non-blank value it uses the one-value format; with both
        /// blank the text holds only the suffix.
        /// </summary>
        private string FormatActionValue(string oldValue, string newValue, string parameterLabel, string name, bool isTerminal)
        {
            string ActionValue = string.Empty;
            if (string.IsNullOrWhiteSpace(oldValue) || string.IsNullOrWhiteSpace(newValue))
            {
                if (!string.IsNullOrWhiteSpace(oldValue))
                {
                    ActionValue = string.Format(TerminalConstants.ActionOneValueFormat, parameterLabel, oldValue);
                }else if (!string.IsNullOrWhiteSpace(newValue))
                {
                    ActionValue = string.Format(TerminalConstants.ActionOneValueFormat, parameterLabel, newValue);
                }
            }
            else
            {
                ActionValue = string.Format(TerminalConstants.ActionTwoValueFormat, parameterLabel, oldValue, newValue);
            }

            // The suffix names where the change happened, followed by the terminal id or template
            // name captured in Execute.
            if (isTerminal)
            {
                ActionValue += TerminalConstants.OnTerminal + name;
            }
            else
            {
                ActionValue += TerminalConstants.OnTemplate + name;
            }

            return ActionValue;
        }
    }
}
