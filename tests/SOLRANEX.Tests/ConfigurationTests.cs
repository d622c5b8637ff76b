/*
 * Exercises the configuration profile operations against the shared database: building the tabbed
 * parameter model, saving form data with audit history and XML export, adding and changing
 * terminal files, template lifecycle, and assigning terminals to a template. NewProfile seeds a
 * profile with five parameters of its own, one each of the String, Single, Multi, Table and File
 * types, plus their list values, table column, file and one stored value each. NewTerminal ties a
 * type 101 terminal on bank 1 to a profile. Tests pass a one-letter tag so parameter and category
 * names don't clash across tests. The hosts parameter always uses the name AcquirerHostList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Framework.Definitions;
using Newtonsoft.Json;
using SOLRANEX.DBHelper;
using SOLRANEX.TerminalManagement;
using SOLRANEX.Utilities;
using Xunit;

namespace SOLRANEX.Tests
{
    /// <summary>
    /// Same "db" collection as BulkTerminalTests, so the two classes share one Database and run one
    /// after the other.
    /// </summary>
    [Collection("db")]
    public class ConfigurationTests
    {
        private readonly Database db;

        public ConfigurationTests(Database db)
        {
            this.db = db;
        }

        /// <summary>A profile with a string, a list (single), a multi, a table and a file parameter of its own.</summary>
        private class Profile
        {
            /// <summary>
            /// Holds the profile Id plus each parameter's RefrenceId, not names or values; for
            /// example, Name is the TerminalName parameter's id. FileId is the seeded
            /// TerminalFile's ID.
            /// </summary>
            public int Id, Name, Language, Hosts, Table, File, FileId;
        }

        private static Profile NewProfile(string tag)
        {
            var p = new Profile { Id = Database.Insert(new ConfigurationProfile { Name = tag }).Id };
            // Local helper that adds a parameter. All five share DisplayOrder 1 and ParamterId 1.
            // Only the file parameter sits on tab 2.
            Parameter Param(string name, string type, bool multi, int tab) =>
                Database.Insert(new Parameter { Name = name, Label = name + " label", Type = type, IsMulti = multi, ParamtersUiTabId = tab, DisplayOrder = 1, ParamterId = 1 });
            // RefrenceId is the id that stored values, list values and table columns point at
            // through ParameterId.
            p.Name = Param("TerminalName" + tag, "String", false, 1).RefrenceId;
            p.Language = Param("Language" + tag, "Single", false, 1).RefrenceId;
            p.Hosts = Param("AcquirerHostList", "Multi", true, 1).RefrenceId;
            p.Table = Param("Emv" + tag, "Table", false, 1).RefrenceId;
            p.File = Param("Files" + tag, "File", true, 2).RefrenceId;
            // Two list options for the Single parameter. The stored value "en" selects English.
            Database.Insert(new ParamterListValue { ParameterId = p.Language, Label = "English", Value = "en" });
            Database.Insert(new ParamterListValue { ParameterId = p.Language, Label = "Arabic", Value = "ar" });
            // Column 1 of the table parameter. The stored cell below is row 1, column 1.
            Database.Insert(new DefinedTable { ParameterId = p.Table, ColId = 1, Name = "Aid", Label = "AID" });
            var category = Database.Insert(new FileCategory { Name = "Images" + tag });
            // A two-byte file in a tagged category, so each profile has its own file.
            p.FileId = Database.Insert(new TerminalFile { FileName = "logo.bmp", TerminalFileCategoryId = category.Id, FileContent = new byte[] { 1, 2 } }).ID;
            // Local helper that stores a value for this profile. Row and column are given only for
            // table cells.
            void Value(int parameter, string value, int? row = null, int? col = null) =>
                Database.Insert(new ConfigurationProfileParamter { ConfigurationProfileId = p.Id, ParameterId = parameter, ParamterValue = value, RowId = row, ColoumnId = col });
            Value(p.Name, "Shop " + tag);
            Value(p.Language, "en");
            Value(p.Hosts, "1");
            Value(p.Table, "A000000003", 1, 1);
            // The file parameter stores the file's ID as text, which is how the profile points at
            // its file.
            Value(p.File, p.FileId.ToString());
            return p;
        }

        /// <summary>
        /// IsUpdated starts true so the save test can see it turn false.
        /// </summary>
        private Terminal NewTerminal(decimal terminalId, int profileId, int? templateId = null)
        {
            return Database.Insert(new Terminal { TerminalId = terminalId, TerminalTypeId = 101, BankId = 1, ConfigurationProfile_Id = profileId, TerminalTemplateId = templateId, IsUpdated = true });
        }

        [Fact]
        public void BuildConfigurationProfile_FillsEachKindOfParameterAndTheFilesTab()
        {
            var p = NewProfile("B");
            // A gateway host, expected to appear among the AcquirerHostList options.
            Database.Insert(new Host { HostName = "Gateway", IsGateway = true, CommunicationMessageFormatId = 1 });
            // A parameter with no tab and a stored value. Its value must not add a third tab, so
            // the result still has only General and Files.
            var untabbed = Database.Insert(new Parameter { Name = "Untabbed", Type = "String", DisplayOrder = 1 });
            Database.Insert(new ConfigurationProfileParamter { ConfigurationProfileId = p.Id, ParameterId = untabbed.RefrenceId, ParamterValue = "u" });

            var res = new BuildConfigurationProfile().ExecuteOperation(new BuildConfigurationProfileReq { ConfigProfileId = p.Id, IsTerminal = true, CurrentUserId = db.UserId });

            // On failure, the assertion message joins the operation's errors.
            Assert.True(res.Success == SuccessEnum.Success, string.Join(";", res.Errors ?? new List<string>()));
            Assert.Equal(new[] { "General", "Files" }, res.TabParameterList.Select(t => t.Tab.TabName));
            // Flattens all tabs into a map from parameter RefrenceId to its typed model. This
            // works because the test's parameters have distinct ids.
            var items = res.TabParameterList.SelectMany(t => t.ParamtersValues).ToDictionary(i => i.Id, i => i.Item);
            Assert.Equal("Shop B", ((SingleParamModel)items[p.Name]).ParamterValue);
            var language = (MultiSelectModel)items[p.Language];
            // Of the two list options, only the stored "en" is marked selected.
            Assert.Equal(new[] { "en" }, language.Items.Where(i => i.Selected).Select(i => i.Value));
            Assert.Contains(((MultiSelectModel)items[p.Hosts]).Items, i => i.DisplayName == "Gateway");
            // The table model holds exactly the one seeded cell.
            Assert.Equal("A000000003", ((DefinedTableModel)items[p.Table]).CellList.Single().Value);
            // The file parameter lists its file through the categories. There is exactly one file
            // across them.
            Assert.Equal("logo.bmp", ((FileCatFileCategoryList)items[p.File]).CategoryList.SelectMany(c => c.FileList).Single().FileName);
        }

        [Fact]
        public void SaveConfigurationProfile_SavesFormKeysRemovesFilesAuditsAndExportsXml()
        {
            var p = NewProfile("S");
            var terminal = NewTerminal(31000001, p.Id);
            // Inventory serial linked to the terminal's node. The save reports it back as
            // SerialNumber.
            Database.Insert(new InventoryTerminal { SerialNumber = "CFG-1", TerminalTypeId = 101, StatusId = 1, PurchasedDate = DateTime.Today, TerminalNodeId = terminal.NodeId });
            for (int i = 0; i < 2; i++)
            {
                Database.Insert(new ConfigurationProfileParamter { ConfigurationProfileId = p.Id, ParameterId = p.Table, ParamterValue = "A000000009", RowId = 3, ColoumnId = 1 });
            }
            // A tab-1 parameter with no stored value, so the save has to add it.
            var timeout = Database.Insert(new Parameter { Name = "Timeout", Type = "String", ParamtersUiTabId = 1 });
            // Form keys follow "TC_{parameter}_{row}_{column}" for table cells and "p_{parameter}"
            // for other values, and a multi value is an array. The empty TerminalFileList removes
            // the profile's file value.
            var form = new Dictionary<string, object>
            {
                ["ConfigurationProfileId"] = p.Id,
                ["TerminalId"] = terminal.NodeId,
                ["TerminalFileList"] = "[]",
                ["TC_" + p.Table + "_1_1"] = "A000000004",
                ["TC_" + p.Table + "_2_1"] = "A000000005",
                ["TC_" + p.Table + "_3_1"] = "A000000009",
                ["p_" + timeout.RefrenceId] = "30",
                ["p_" + p.Language] = "ar",
                ["p_" + p.Hosts] = new[] { "2", "3" }
            };

            // FormData is sent as one JSON string, as the operation expects.
            var res = new SaveConfigurationProfile().ExecuteOperation(new SaveConfigurationProfileReq
            {
                FormData = JsonConvert.SerializeObject(form), IsUpdateNow = true, SessionIdentifier = "cfg-s", IPAddress = "127.0.0.1", UserName = "tester", UserId = db.UserId, CurrentUserId = db.UserId
            });

            Assert.Equal(SuccessEnum.Success, res.Success);
            var values = ConfigurationProfileParamtersDBHelper.GetAllConfigurationProfileParamters(p.Id);
            // Row 1 changed to 004, row 2 added as 005, and row 3 reduced to a single 009.
            Assert.Equal(new[] { "A000000004", "A000000005", "A000000009" }, values.Where(v => v.ParameterId == p.Table).OrderBy(v => v.RowId).Select(v => v.ParamterValue));
            Assert.Equal("30", values.Single(v => v.ParameterId == timeout.RefrenceId).ParamterValue);
            Assert.Equal("ar", values.Single(v => v.ParameterId == p.Language).ParamterValue);
            // The multi parameter now holds exactly "2" and "3".
            Assert.Equal(new[] { "2", "3" }, values.Where(v => v.ParameterId == p.Hosts).Select(v => v.ParamterValue).OrderBy(v => v));
            Assert.DoesNotContain(values, v => v.ParameterId == p.File);
            // IsUpdateNow from the request is stored on the terminal, and IsUpdated is cleared.
            Assert.True(TerminalDBHelper.GetTerminal(terminal.NodeId).IsUpdateNow);
            Assert.False(TerminalDBHelper.GetTerminal(terminal.NodeId).IsUpdated);

            // With PageSize 0 the test expects all eight actions of this save, compared after
            // sorting by name.
            var history = new SearchConfigHistory().ExecuteOperation(new SearchConfigHistoryReq { ConfigurationProfileId = p.Id, PageSize = 0, CurrentUserId = db.UserId });
            Assert.Equal(new[] { "File Delete", "Parameter Add", "Parameter Add", "Parameter Add", "Parameter Add", "Parameter Change", "Parameter Change", "Parameter Delete" },
                history.ChangeActions.Select(a => a.ActionName).OrderBy(a => a));
            // A change record reads "{parameter label}: from {old} to {new} on terminal
            // {TerminalId}".
            Assert.Contains(history.ChangeActions, a => a.ActionValue == "Language" + "S label: from en to ar on terminal 31000001");

            // The exported XML names each parameter element by parameter Name, not label.
            Assert.Contains("<Parameter Name=\"LanguageS\">ar</Parameter>", res.ConfigurationContent);
            Assert.Equal("CFG-1", res.SerialNumber);
            // The profile's VersionMd5 is the hash of the ASCII bytes of the exported content.
            Assert.Equal(DataUtility.GetHashFromFile(Encoding.ASCII.GetBytes(res.ConfigurationContent)), ConfigurationProfilesDBHelper.GetConfigurationProfile(p.Id).VersionMd5);
        }

        [Fact]
        public void SaveTerminalFile_AddsAndChangesFilesAndFetchesThem()
        {
            var p = NewProfile("F");
            var terminal = NewTerminal(31000002, p.Id);
            // The first file reuses the seeded file's ID and so replaces its content. The second
            // has no ID and so is added.
            var request = new SaveTerminalFileReq
            {
                ConfigurationProfileId = p.Id, NodeId = terminal.NodeId, SessionIdentifier = "file-f", IPAddress = "127.0.0.1", UserName = "tester", UserId = db.UserId, CurrentUserId = db.UserId,
                Files = new List<TerminalFile>
                {
                    new TerminalFile { ID = p.FileId, FileName = "logo.bmp", TerminalFileCategoryId = 1, FileContent = new byte[] { 9 } },
                    new TerminalFile { FileName = "font.ttf", TerminalFileCategoryId = 1, FileContent = new byte[] { 7, 7 } }
                }
            };

            var res = new SaveTerminalFile().ExecuteOperation(request);

            Assert.Equal(SuccessEnum.Success, res.Success);
            // Looked up by profile and file name, since the test does not know the new ID.
            var added = TerminalFilesDBHelper.GetTerminalFile(p.Id, "font.ttf");
            Assert.Equal(new byte[] { 9 }, TerminalFilesDBHelper.GetTerminalFile(p.FileId).FileContent);
            // The export mentions the added file's ID.
            Assert.Contains(added.ID.ToString(), res.ConfigurationContent);
            Assert.Equal("font.ttf", new FetchTerminalFile().ExecuteOperation(new FetchTerminalFileReq { FileId = added.ID, NodeId = terminal.NodeId, CurrentUserId = db.UserId }).File.FileName);
            // Fetching the same file through an unrelated profile (tag G) returns no file.
            Assert.Null(new FetchTerminalFile().ExecuteOperation(new FetchTerminalFileReq { FileId = added.ID, ConfigId = NewProfile("G").Id, CurrentUserId = db.UserId }).File);
            var actions = new SearchConfigHistory().ExecuteOperation(new SearchConfigHistoryReq { ConfigurationProfileId = p.Id, CurrentUserId = db.UserId }).ChangeActions;
            // One add and one change are audited, sorted by name.
            Assert.Equal(new[] { "File Add", "File Change" }, actions.Select(a => a.ActionName).OrderBy(a => a));
        }

        [Fact]
        public void SaveTerminalFile_DuplicateNameRollsBackTheWholeRequest()
        {
            var p = NewProfile("D");
            // Total TerminalFile rows before the request, used to show nothing was kept.
            int filesBefore = DBManager.First<int>("SELECT count(*) FROM TerminalFile");

            // TemplateId 0 and no NodeId, so the save goes through the profile alone.
            var res = new SaveTerminalFile().ExecuteOperation(new SaveTerminalFileReq
            {
                ConfigurationProfileId = p.Id, TemplateId = 0, SessionIdentifier = "file-d", IPAddress = "127.0.0.1", UserName = "tester", UserId = db.UserId, CurrentUserId = db.UserId,
                Files = new List<TerminalFile>
                {
                    new TerminalFile { FileName = "new.bin", TerminalFileCategoryId = 1, FileContent = new byte[] { 1 } },
                    new TerminalFile { FileName = "logo.bmp", TerminalFileCategoryId = 1, FileContent = new byte[] { 2 } }
                }
            });

            // The second file reuses the profile's existing name logo.bmp and gets exactly this
            // one error.
            Assert.Equal("A file named logo.bmp already exists", res.Errors.Single());
            // new.bin, which came first in the list, was not kept either, so the whole request was
            // undone.
            Assert.Equal(filesBefore, DBManager.First<int>("SELECT count(*) FROM TerminalFile"));
            // The profile still has its five seeded values.
            Assert.Equal(5, ConfigurationProfileParamtersDBHelper.GetAllConfigurationProfileParamters(p.Id).Count);
        }

        [Fact]
        public void TerminalTemplates_SaveCloneEditSearchAndDeleteWithAssignments()
        {
            var p = NewProfile("T");
            // The default template for type 102. The UPDATE below records it on TerminalType.
            var defaultTemplate = Database.Insert(new TerminalTemplate { TemplateName = "Default ATM", TerminalType_Id = 102, ConfigurationProfile_Id = p.Id });
            DBManager.Execute("UPDATE TerminalType SET TerminalTemplate_Id = @Id WHERE Id = 102", defaultTemplate);

            var saved = new SaveTerminalTemplate().ExecuteOperation(new SaveTerminalTemplateReq { Template = new TerminalTemplate { TemplateName = "Branch ATM", TerminalType_Id = 102, BankId = 2 }, CurrentUserId = db.UserId });
            // The same name is refused even without a BankId.
            var taken = new SaveTerminalTemplate().ExecuteOperation(new SaveTerminalTemplateReq { Template = new TerminalTemplate { TemplateName = "Branch ATM", TerminalType_Id = 102 }, CurrentUserId = db.UserId });

            Assert.Equal(SuccessEnum.Success, saved.Success);
            Assert.Equal("A template with the same name already exists", taken.Errors.Single());
            // Type 103 has no default template, so no template can be saved for it.
            var noDefault = new SaveTerminalTemplate().ExecuteOperation(new SaveTerminalTemplateReq { Template = new TerminalTemplate { TemplateName = "Web", TerminalType_Id = 103 }, CurrentUserId = db.UserId });
            Assert.Equal("Please select a terminal type that has a default template", noDefault.Errors.Single());
            // Id 0 with a name looks up the saved template by name alone.
            var template = TerminalTemplateDBHelper.CheckTerminalTemplateName(0, "Branch ATM");
            // The new template gets its own profile, not the default's, holding copies of the
            // default profile's five values.
            Assert.NotEqual(p.Id, template.ConfigurationProfile_Id);
            Assert.Equal(5, ConfigurationProfileParamtersDBHelper.GetAllConfigurationProfileParamters(template.ConfigurationProfile_Id).Count);

            // Saving an existing template with a new name renames it in place.
            template.TemplateName = "Branch ATM 2";
            new SaveTerminalTemplate().ExecuteOperation(new SaveTerminalTemplateReq { Template = template, CurrentUserId = db.UserId });
            var terminal = NewTerminal(31000003, p.Id, template.Id);
            Database.Insert(new TerminalAssignedTemplate { TerminalNodeId = terminal.NodeId, TerminalTemplateId = template.Id });
            var fetched = new FetchTerminalTemplate().ExecuteOperation(new FetchTerminalTemplateReq { TemplateId = template.Id, IncludeAssignedTerminals = true, CurrentUserId = db.UserId });
            // Type 102 reports the name "ATM", and the one assignment added above is returned.
            Assert.Equal(("Branch ATM 2", "ATM", 1), (fetched.Template.TemplateName, fetched.TerminalTypeName, fetched.AssignedTerminals.Count));
            // "Branch" matches only the renamed template, not "Default ATM".
            Assert.Equal(1, new SearchTerminalTemplate().ExecuteOperation(new SearchTerminalTemplateReq { TemplateName = "Branch", CurrentUserId = db.UserId }).TotalCount);

            // Saving with IsDeleted set removes the template from lookups and drops its terminal
            // assignments.
            template.IsDeleted = true;
            new SaveTerminalTemplate().ExecuteOperation(new SaveTerminalTemplateReq { Template = template, CurrentUserId = db.UserId });
            Assert.Null(TerminalTemplateDBHelper.GetTerminalTemplate(template.Id));
            Assert.Empty(TerminalAssignedTemplatesDBHelper.GetTemplateAssignedTerminals(template.Id));
        }

        [Fact]
        public void AssignTerminalsToTemplate_CopiesValuesAuditsVersionsAndUnassigns()
        {
            var source = NewProfile("A");
            var target = NewProfile("Z");
            var second = NewProfile("Y");
            // The source profile's language becomes "fr", so copying it to a terminal is visible.
            DBManager.Execute("UPDATE ConfigurationProfileParamter SET ParamterValue = 'fr' WHERE ConfigurationProfileId = @Id AND ParameterId = @Language", new { source.Id, source.Language });
            var template = Database.Insert(new TerminalTemplate { TemplateName = "Assign", TerminalType_Id = 101, ConfigurationProfile_Id = source.Id });
            var terminal = NewTerminal(31000004, target.Id);
            var other = NewTerminal(31000005, second.Id);
            Database.Insert(new Merchant { MerchantId = 660001, MerchantName = "Assign Shop", IsTerminalsActive = true });
            // Makes merchant 660001 the terminal's primary merchant. Its id shows up in the
            // exported content.
            DBManager.Execute("INSERT INTO TerminalMerchant (NodeId, MerchantRefId, IsPrimary) SELECT @NodeId, MerchantRefId, true FROM Merchant WHERE MerchantId = 660001", terminal);

            var res = new AssignTerminalsToTemplate().ExecuteOperation(new AssignTerminalsToTemplateReq
            {
                TemplateId = template.Id, AssignedTerminals = new List<int> { terminal.NodeId, other.NodeId }, SessionIdentifier = "assign-1", IPAddress = "127.0.0.1", UserName = "tester", UserId = db.UserId, CurrentUserId = db.UserId
            });

            Assert.Equal(SuccessEnum.Success, res.Success);
            // The test expects the first updated terminal to be the one with the merchant.
            var model = res.UpdatedTerminals.First();
            Assert.Contains("MerchantId=\"660001\"", model.ConfigurationContent);
            var values = ConfigurationProfileParamtersDBHelper.GetAllConfigurationProfileParamters(target.Id);
            // Assigning copies the template profile's values into the terminal's own profile.
            Assert.Contains(values, v => v.ParameterId == source.Language && v.ParamterValue == "fr");
            var state = new SearchUpdateTerminalState().ExecuteOperation(new SearchUpdateTerminalStateReq { TerminalTemplateId = template.Id, CurrentUserId = db.UserId });
            // Both assigned terminals are counted, and both are still marked not updated.
            Assert.Equal((2, 2, 0), (state.TotalCount, state.NotUpdatedCount, state.UpdatedCount));
            Assert.NotNull(ConfigurationProfilesDBHelper.GetConfigurationProfile(target.Id).CompressedVersionMd5);
            int Actions(Profile p) => DBManager.First<int>("SELECT COUNT(*) FROM AuditConfigurationChangeAction WHERE ConfigurationProfileId = @Id", new { p.Id });
            // Each terminal's profile gets four audit actions from the assignment.
            Assert.Equal((4, 4), (Actions(target), Actions(second)));

            // Assigning with only one node unassigns the other one.
            new AssignTerminalsToTemplate().ExecuteOperation(new AssignTerminalsToTemplateReq { TemplateId = template.Id, AssignedTerminals = new List<int> { terminal.NodeId }, CurrentUserId = db.UserId });
            Assert.Equal(new[] { terminal.NodeId }, TerminalAssignedTemplatesDBHelper.GetTemplateAssignedTerminals(template.Id).Select(a => a.TerminalNodeId));
            // An empty list removes every assignment of the template.
            new AssignTerminalsToTemplate().ExecuteOperation(new AssignTerminalsToTemplateReq { TemplateId = template.Id, AssignedTerminals = new List<int>(), CurrentUserId = db.UserId });
            Assert.Empty(TerminalAssignedTemplatesDBHelper.GetTemplateAssignedTerminals(template.Id));
        }
    }
}
