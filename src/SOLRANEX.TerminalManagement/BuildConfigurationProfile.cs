/*
 * Builds the editor view of one configuration profile: its parameters grouped into UI tabs, each
 * carrying the stored values in a shape set by the parameter's type. Execute walks the profile's
 * parameter definitions in display order and creates each tab the first time a parameter points at
 * it. Each parameter becomes a choice list with selections, a file list grouped by category, a
 * grid of table cells or a single value. Terminal-specific parameters are left out unless the
 * request is for a terminal. A Files tab is added afterwards when it exists in the tab table but
 * no parameter created it.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Manager;
using SOLRANEX.DBHelper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRANEX.TerminalManagement
{
    /// <summary>
    /// Binds the generic operation to the concrete request and response message types.
    /// </summary>
    public class BuildConfigurationProfile : BuildConfigurationProfile<BuildConfigurationProfileReq, BuildConfigurationProfileRes>
    {
    }

    public class BuildConfigurationProfile<T, R> : TransformOperationBase<T, R> where T : BuildConfigurationProfileReq, new() where R : BuildConfigurationProfileRes, new()
    {
        protected override void ValidateRequest(T requestParameter)
        {
            // Only positive profile ids pass; zero or negative ones are rejected before Execute
            // runs.
            if (requestParameter.ConfigProfileId <= 0)
                throw new SOLRANEXSystemException(Common.Constants.MwServerConstants.InvalidRequest);
        }

        protected override void Execute(T requestParameter, R responseParameter)
        {
            ConfigurationProfile configurationProfile = ConfigurationProfilesDBHelper.GetConfigurationProfile(requestParameter.ConfigProfileId);

            responseParameter.TabParameterList = new List<ConfTabModel>();
            responseParameter.ConfigurationProfileId = configurationProfile.Id;

            // Without a bank id, 0 is passed to the host lookup used for acquirer host lists.
            Int64 bankId = requestParameter.BankId.HasValue ? requestParameter.BankId.Value : 0;
            bool isTerminal = requestParameter.IsTerminal;

            ConfTabModel configTabModel = null;

            // For a terminal every definition is kept; otherwise definitions flagged
            // terminal-specific are dropped. Sorting by DisplayOrder also decides the order in
            // which tabs are created.
            List<Parameter> parameterList = ParametersDBHelper.GetAllParameters(configurationProfile.Id)
                                                                .Where(p =>
                                                                            (isTerminal) ||
                                                                            (!isTerminal &&
                                                                            (!p.IsTerminalSpecific.HasValue || !p.IsTerminalSpecific.Value))).Distinct().OrderBy(p => p.DisplayOrder).ToList();
            // All stored values for the profile are read once and filtered per parameter below.
            List<ConfigurationProfileParamter> allConfigurationProfileParamters = ConfigurationProfileParamtersDBHelper.GetAllConfigurationProfileParamters(configurationProfile.Id);

            if (parameterList != null)
            {
                foreach (Parameter param in parameterList)
                {
                    // Reset each pass so a parameter without a tab never writes into the previous
                    // parameter's tab; such parameters are skipped entirely.
                    configTabModel = null;
                    if (param.ParamtersUiTabId != null)
                    {
                        // Tabs are looked up among those already in the response, so each tab is
                        // fetched from the database once and all its parameters share one
                        // ConfTabModel.
                        configTabModel = responseParameter.TabParameterList.FirstOrDefault(t => t.Tab.Id == param.ParamtersUiTabId);
                        if (configTabModel == null)
                        {
                            var paramterTab = ParamtersUITabsDBHelper.GetParamtersUITab(Convert.ToInt64(param.ParamtersUiTabId));
                            configTabModel = new ConfTabModel
                            {
                                Tab = paramterTab,
                                ParamtersValues = new List<ConfTabItem>()
                            };
                            responseParameter.TabParameterList.Add(configTabModel);
                        }
                    }
                    else
                    {
                        continue;
                    }

                    ConfigParametersEnum configParameterEnum = new ConfigParametersEnum();
                    // TryParse failures are ignored: the out value is then the enum's zero value,
                    // so an unrecognised Name or Type is handled as whichever member has value 0.
                    Enum.TryParse(param.Name, out configParameterEnum);
                    Common.Constants.ConfigParameterTypeEnum paramterTypeEnum = new Common.Constants.ConfigParameterTypeEnum();
                    Enum.TryParse(param.Type, out paramterTypeEnum);

                    //Multiselect component
                    if (paramterTypeEnum == ConfigParameterTypeEnum.Multi || paramterTypeEnum == ConfigParameterTypeEnum.Single)
                    {
                        List<MultiSelectItem> multiselectItemsList = null;
                        // A tab holds at most one item per parameter RefrenceId; a repeated
                        // RefrenceId is skipped here and in the file and table branches.
                        if (!configTabModel.ParamtersValues.Any(p => p.Id == param.RefrenceId))
                        {
                            if (paramterTypeEnum == ConfigParameterTypeEnum.Multi)
                            {
                                // Multi parameters draw their options from other tables chosen by
                                // the parameter's name; any other name gets an empty option list.
                                switch (configParameterEnum)
                                {
                                    case ConfigParametersEnum.AcquirerHostList:
                                        List<Host> hostList = HostsDBHelper.GetAllHostsByBank(bankId);
                                        List<Host> getways = HostsDBHelper.GetAllGetways();
                                        // A null bank host list is replaced by an empty one so
                                        // gateways still appear, and only gateway hosts whose
                                        // message format id is not 19 are added.
                                        if (hostList == null)
                                            hostList = new List<Host>();

                                        foreach (Host getway in getways)
                                        {
                                            if (getway.IsGateway && getway.CommunicationMessageFormatId != 19)
                                            {
                                                hostList.Add(getway);
                                            }
                                        }

                                        multiselectItemsList = hostList.ToList().ConvertAll(x =>
                                        {
                                            return new MultiSelectItem() { DisplayName = x.HostName, Value = x.HostId.ToString() };
                                        });
                                        break;
                                    case ConfigParametersEnum.TerminalModelList:
                                        List<TerminalModel> terminalModelList = TerminalModelDBHelper.GetAllTerminalModels();
                                        multiselectItemsList = terminalModelList.ConvertAll(x =>
                                       {
                                           return new MultiSelectItem() { DisplayName = x.ModelName, Value = x.Id.ToString() };
                                       });
                                        break;

                                    case ConfigParametersEnum.TerminalTypeList:
                                        List<TerminalType> terminalTypeList = TerminalTypeDBHelper.GetAllTerminalTypes();
                                        multiselectItemsList = terminalTypeList.ConvertAll(x =>
                                        {
                                            return new MultiSelectItem() { DisplayName = x.TypeName, Value = x.Id.ToString() };
                                        });
                                        break;
                                    case ConfigParametersEnum.CurrencyCodeList:

                                        // Currencies come from the in-memory cache rather than the
                                        // database.
                                        List<Currency> currencyList = CacheManager.Instance.CurrencyList;
                                        multiselectItemsList = currencyList.ConvertAll(x =>
                                        {
                                            return new MultiSelectItem() { DisplayName = x.Describtion, Value = x.Id.ToString() };
                                        });
                                        break;
                                    default:
                                        multiselectItemsList = new List<MultiSelectItem>();
                                        break;
                                }
                            }
                            else
                            {
                                if (!configTabModel.ParamtersValues.Any(p => p.Id == param.RefrenceId))
                                {
                                    // Single parameters use the option values defined for this
                                    // parameter's RefrenceId.
                                    List<ParamterListValue> paramtersListValuesList = ParamterListValuesDBHelper.GetAllParamterListValues();

                                    multiselectItemsList = paramtersListValuesList.Where(l => l.ParameterId == param.RefrenceId).ToList().ConvertAll(x =>
                                    {
                                        return new MultiSelectItem() { DisplayName = x.Label, Value = x.Value.ToString() };
                                    });
                                }
                            }
                            // An option is selected when a stored value for this parameter equals
                            // its Value exactly and case-sensitively, so several options can be
                            // selected at once.
                            multiselectItemsList.ForEach(i => i.Selected = allConfigurationProfileParamters.Any(p => p.ParameterId == param.RefrenceId && paramterTypeEnum != Common.Constants.ConfigParameterTypeEnum.Table && p.ParamterValue == i.Value));
                            configTabModel.ParamtersValues.Add(new ConfTabItem
                            {
                                Id = param.RefrenceId,
                                Item = new MultiSelectModel
                                {
                                    RefrenceId = param.RefrenceId,
                                    Items = multiselectItemsList,
                                    Name = param.Name,
                                    Label = param.Label,
                                    Description = param.Description,
                                    IsMultiSelect = param.IsMulti.HasValue ? param.IsMulti.Value : false
                                }
                            });
                        }
                    }
                    else if (paramterTypeEnum == ConfigParameterTypeEnum.File)
                    {
                        if (!configTabModel.ParamtersValues.Any(p => p.Id == param.RefrenceId))
                        {
                            // Every file category is listed, each starting with an empty file
                            // list, so categories without files still appear.
                            List<FileCategory> fileCatList = FileCategoriesDBHelper.GetAllFileCategories();
                            FileCatFileCategoryList fileCategoryModelList =
                            new FileCatFileCategoryList()
                            {
                                CategoryList = fileCatList.ConvertAll(x => new FileCategoryModel { CategoryId = x.Id, CategoryName = x.Name, FileList = new List<TerminalFileModel>() })
                            };

                            List<TerminalFileModel> fileList;

                            foreach (ConfigurationProfileParamter configProfileParamterItem in allConfigurationProfileParamters.Where(p => p.ParameterId == param.RefrenceId))
                            {
                                // Stored values of a File parameter are file ids, and Int32.Parse
                                // throws on a non-numeric value. Ids whose file is not found are
                                // skipped.
                                int fileId = Int32.Parse(configProfileParamterItem.ParamterValue);
                                TerminalFile terminalFile = TerminalFilesDBHelper.GetTerminalFile(fileId);
                                if (terminalFile != null)
                                {
                                    // The file goes into the category whose id equals its
                                    // TerminalFileCategoryId.
                                    fileList = fileCategoryModelList.CategoryList.FirstOrDefault(x => x.CategoryId == terminalFile.TerminalFileCategoryId).FileList;
                                    fileList.Add(new TerminalFileModel
                                    {
                                        FileId = terminalFile.ID,
                                        FileName = terminalFile.FileName,
                                        paramterId = param.ParamterId.Value,
                                        paramterRefrenceId = param.RefrenceId,
                                    });
                                }
                            }

                            configTabModel.ParamtersValues.Add(new ConfTabItem
                            {
                                Id = param.RefrenceId,
                                Item = fileCategoryModelList
                            });
                        }
                    }
                    else if (paramterTypeEnum == ConfigParameterTypeEnum.Table)
                    {
                        if (configTabModel.ParamtersValues != null && !configTabModel.ParamtersValues.Any(p => p.Id == param.RefrenceId))
                        {
                            DefinedTableModel definedTable = new DefinedTableModel();
                            definedTable.paramterRefrenceId = param.RefrenceId;
                            if (param.ParamterId != null)
                                definedTable.paramterId = param.ParamterId.Value;
                            definedTable.paramterLabel = param.Label;
                            definedTable.paramterDescription = param.Description;
                            definedTable.paramterName = param.Name;
                            // Cells are sorted by column, then stably by row, which gives
                            // row-major order. Example: cells at (col 2, row 1), (col 1, row 2)
                            // and (col 1, row 1) end up as (1,1), (2,1), (1,2). Null column or row
                            // ids become 0.
                            definedTable.CellList = allConfigurationProfileParamters.Where(x => x.ParameterId == param.RefrenceId).OrderBy(x => x.ColoumnId).ToList().ConvertAll(x =>
                             {
                                 return new DefinedTableCell { ColID = x.ColoumnId == null ? 0 : x.ColoumnId.Value, RowID = x.RowId == null ? 0 : x.RowId.Value, Value = x.ParamterValue };
                             }).ToList();

                            definedTable.CellList = definedTable.CellList.OrderBy(x => x.RowID).ToList();
                            // Distinct row ids in ascending order, one per table row.
                            definedTable.RowList = definedTable.CellList.Select(x => x.RowID).Distinct().ToList();
                            List<DefinedTable> dtCols = DefinedTableDBHelper.GetAllDefinedTables(param.RefrenceId);
                            // Column headers come from the table definition, ordered by ColId,
                            // whichever cells hold values.
                            definedTable.colList = dtCols.OrderBy(x => x.ColId).ToList().ConvertAll(x =>
                            {
                                return new Coloumns() { ColID = x.ColId == null ? 0 : x.ColId.Value, ColName = x.Name, ColLabel = x.Label };
                            });

                            configTabModel.ParamtersValues.Add(new ConfTabItem
                            {
                                Id = param.RefrenceId,
                                Item = definedTable
                            });
                        }

                    }
                    else
                    {
                        // Any other type is a single scalar value. First requires a stored value
                        // for the parameter and throws InvalidOperationException when there is
                        // none; this branch has no duplicate check.
                        var configurationProfileParamter = allConfigurationProfileParamters.First(p => p.ParameterId == param.RefrenceId);

                        configTabModel.ParamtersValues.Add(new ConfTabItem
                        {
                            Id = param.RefrenceId,
                            Item = new SingleParamModel
                            {
                                Parameter = param,
                                ParamterValue = configurationProfileParamter.ParamterValue
                            }
                        });
                    }
                }
            }

            List<ParamterUiTab> allParamterTabsList = ParamtersUITabsDBHelper.GetAllParamtersUITabs();
            if (allParamterTabsList != null)
            {
                // The tab named exactly "Files" is added even when no parameter used it.
                var fileTab = allParamterTabsList.FirstOrDefault(x => x.TabName == "Files");
                if (fileTab != null)
                {
                    configTabModel = responseParameter.TabParameterList.FirstOrDefault(t => t.Tab.Id == fileTab.Id);
                    if (configTabModel == null)
                    {
                        configTabModel = new ConfTabModel
                        {
                            Tab = fileTab,
                            ParamtersValues = new List<ConfTabItem>()
                        };
                        // Inserted as the fourth tab, or at the end when fewer than three exist:
                        // with 2 tabs it lands at index 2, with 5 at index 3.
                        responseParameter.TabParameterList.Insert(Math.Min(3, responseParameter.TabParameterList.Count), configTabModel);
                    }
                }
            }
        }
    }
}
