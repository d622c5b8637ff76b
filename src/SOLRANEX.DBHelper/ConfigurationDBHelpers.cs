/*
 * Static data-access helpers for templates, terminals, configuration profiles, parameters, files,
 * hosts and audits. Each method wraps one SQL statement run through DBManager. A configuration
 * profile's values are ConfigurationProfileParamter rows joined to Parameter through RefrenceId.
 * Cloning copies those rows, exporting turns them into an XML document, and file lookups count a
 * file as part of a profile when one of the profile's File-type parameter values equals the file's
 * ID. Search methods pass the request object itself as the parameters, so each @ name in their SQL
 * must match one of the request's property names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;

namespace SOLRANEX.DBHelper
{
    public static class TerminalTemplateDBHelper
    {
        public static TerminalTemplate GetTerminalTemplate(int id)
        {
            // Soft-deleted templates are excluded, so an id of a deleted template behaves like an
            // unknown one.
            return DBManager.First<TerminalTemplate>("SELECT * FROM TerminalTemplate WHERE Id = @id AND NOT IsDeleted", new { id });
        }

        /// <summary>The default template a terminal type names.</summary>
        public static TerminalTemplate GetTerminalDefaultTemplate(int id)
        {
            // Runs the same query as GetTerminalTemplate, so a default template that was deleted
            // is not returned.
            return GetTerminalTemplate(id);
        }

        /// <summary>The template of a configuration profile.</summary>
        public static TerminalTemplate GetTerminalTemplateByCFP(int configurationProfileId)
        {
            return DBManager.First<TerminalTemplate>("SELECT * FROM TerminalTemplate WHERE ConfigurationProfile_Id = @configurationProfileId AND NOT IsDeleted", new { configurationProfileId });
        }

        /// <summary>Another template (not id) with that name, or null.</summary>
        public static TerminalTemplate CheckTerminalTemplateName(int id, string templateName)
        {
            // Leaving out the template's own id lets a template be saved again under its current
            // name without matching itself.
            return DBManager.First<TerminalTemplate>("SELECT * FROM TerminalTemplate WHERE TemplateName = @templateName AND Id <> @id AND NOT IsDeleted", new { id, templateName });
        }

        public static int SaveTerminalTemplate(TerminalTemplate template)
        {
            return (int)DBManager.Save(template);
        }

        public static List<TerminalTemplate> SearchTerminalTemplate(SearchTerminalTemplateReq request)
        {
            // Each optional filter is skipped when its request value is null. The name filter is a
            // case-insensitive substring match (PostgreSQL ILIKE), so "pos" finds "Retail POS 2".
            // count(*) over () puts the full match count on every row, alongside whatever page of
            // rows is returned.
            return DBManager.Page<TerminalTemplate>("SELECT *, count(*) over () AS TotalCount FROM TerminalTemplate WHERE NOT IsDeleted" +
                " AND (@TemplateName IS NULL OR TemplateName ILIKE '%' || @TemplateName || '%') AND (@BankId IS NULL OR BankId = @BankId)" +
                " AND (@TerminalTypeId IS NULL OR TerminalType_Id = @TerminalTypeId) ORDER BY Id", request);
        }

        /// <summary>The terminals of a template, updated or not.</summary>
        public static List<Terminal> SearchUpdateTerminalState(SearchUpdateTerminalStateReq request)
        {
            // Ordering by NodeId keeps page boundaries stable between requests.
            return DBManager.Page<Terminal>("SELECT *, count(*) over () AS TotalCount FROM Terminal WHERE NOT IsDeleted AND TerminalTemplateId = @TerminalTemplateId ORDER BY NodeId", request);
        }
    }

    public static class TerminalAssignedTemplatesDBHelper
    {
        public static List<TerminalAssignedTemplate> GetTemplateAssignedTerminals(int templateId)
        {
            // Ordered by Id so callers walk the assignments in a fixed order.
            return DBManager.Query<TerminalAssignedTemplate>("SELECT * FROM TerminalAssignedTemplate WHERE TerminalTemplateId = @templateId ORDER BY Id", new { templateId });
        }

        public static List<TerminalAssignedTemplate> GetTerminalAssignedTemplates(int terminalNodeId)
        {
            return DBManager.Query<TerminalAssignedTemplate>("SELECT * FROM TerminalAssignedTemplate WHERE TerminalNodeId = @terminalNodeId ORDER BY Id", new { terminalNodeId });
        }

        public static int SaveTerminalAssignedTemplate(TerminalAssignedTemplate assignment)
        {
            return (int)DBManager.Save(assignment);
        }

        public static void Delete(TerminalAssignedTemplate assignment)
        {
            DBManager.Delete(assignment);
        }
    }

    public static class ConfigurationProfilesDBHelper
    {
        public static ConfigurationProfile GetConfigurationProfile(long id)
        {
            // Unlike the template queries, this one has no IsDeleted filter.
            return DBManager.First<ConfigurationProfile>("SELECT * FROM ConfigurationProfile WHERE Id = @id", new { id = (int)id });
        }

        public static int SaveConfigurationProfile(ConfigurationProfile profile)
        {
            return (int)DBManager.Save(profile);
        }

        /// <summary>Copies a profile and its parameter values; returns the new profile's id.</summary>
        public static int CloneConfigurationProfile(int id)
        {
            // An id with no profile leaves profile null, and the next line then throws
            // NullReferenceException.
            ConfigurationProfile profile = GetConfigurationProfile(id);
            profile.Id = 0;
            // The loaded object is reused as the copy; a fresh GUID gives it a
            // ConfigurationVersion different from the source's.
            profile.ConfigurationVersion = System.Guid.NewGuid().ToString();
            // The copy is saved first because the value rows below need its new id.
            int newId = SaveConfigurationProfile(profile);
            // One INSERT ... SELECT copies every value row of the source, including RowId and
            // ColoumnId, under the new profile id; ORDER BY Id feeds them in the source's order.
            DBManager.Execute("INSERT INTO ConfigurationProfileParamter (ConfigurationProfileId, ParameterId, ParamterValue, RowId, ColoumnId)" +
                " SELECT @newId, ParameterId, ParamterValue, RowId, ColoumnId FROM ConfigurationProfileParamter WHERE ConfigurationProfileId = @id ORDER BY Id", new { id, newId });
            return newId;
        }

        /// <summary>The profile's parameter values as the device's configuration document; empty when it has none.</summary>
        public static string ExportConfigurationXML(int configurationProfileId, string terminalId, string merchantId)
        {
            // Sorting by DisplayOrder and RefrenceId groups each parameter's rows together. RowId
            // then ColoumnId lays table-valued parameters out cell by cell, and v.Id breaks any
            // remaining tie.
            var values = DBManager.Query<ParameterValueRow>("SELECT p.Name, v.ParamterValue, v.RowId, v.ColoumnId FROM ConfigurationProfileParamter v" +
                " JOIN Parameter p ON p.RefrenceId = v.ParameterId WHERE v.ConfigurationProfileId = @configurationProfileId ORDER BY p.DisplayOrder, p.RefrenceId, v.RowId, v.ColoumnId, v.Id",
                new { configurationProfileId });
            // A profile with no values, or an id with no rows, gives an empty string rather than
            // an empty Configuration element.
            if (!values.Any())
            {
                return string.Empty;
            }
            // XAttribute throws ArgumentNullException on a null value, so missing ids are written
            // as empty attributes.
            var root = new XElement("Configuration", new XAttribute("TerminalId", terminalId ?? string.Empty), new XAttribute("MerchantId", merchantId ?? string.Empty));
            foreach (var value in values)
            {
                // A null ParamterValue gives an element with no text; a value of 5 for a cell
                // gives <Parameter Name="X" Row="1" Column="2">5</Parameter>, with attributes in
                // that order.
                var element = new XElement("Parameter", new XAttribute("Name", value.Name), value.ParamterValue);
                if (value.RowId.HasValue) element.Add(new XAttribute("Row", value.RowId));
                if (value.ColoumnId.HasValue) element.Add(new XAttribute("Column", value.ColoumnId));
                root.Add(element);
            }
            // XDocument.ToString writes indented XML without an XML declaration.
            return new XDocument(root).ToString();
        }

        /// <summary>
        /// Its property names must match the column names in the export query's SELECT for the rows
        /// to be filled.
        /// </summary>
        private class ParameterValueRow
        {
            public string Name { get; set; }
            public string ParamterValue { get; set; }
            public int? RowId { get; set; }
            public int? ColoumnId { get; set; }
        }
    }

    public static class ConfigurationProfileParamtersDBHelper
    {
        public static List<ConfigurationProfileParamter> GetAllConfigurationProfileParamters(int configurationProfileId)
        {
            return DBManager.Query<ConfigurationProfileParamter>("SELECT * FROM ConfigurationProfileParamter WHERE ConfigurationProfileId = @configurationProfileId ORDER BY Id", new { configurationProfileId });
        }

        public static int SaveConfigurationProfileParamter(ConfigurationProfileParamter value)
        {
            return (int)DBManager.Save(value);
        }

        public static void DeleteConfigurationProfileParamter(ConfigurationProfileParamter value)
        {
            DBManager.Delete(value);
        }
    }

    public static class ParametersDBHelper
    {
        /// <summary>The parameters that have values in the profile; without one, every parameter.</summary>
        public static List<Parameter> GetAllParameters(int? configurationProfileId = null)
        {
            // Without a profile id the filter is always true and every parameter is returned. With
            // one, EXISTS returns each parameter once, even when it has many value rows.
            return DBManager.Query<Parameter>("SELECT * FROM Parameter p WHERE @configurationProfileId IS NULL OR EXISTS" +
                " (SELECT 1 FROM ConfigurationProfileParamter v WHERE v.ParameterId = p.RefrenceId AND v.ConfigurationProfileId = @configurationProfileId)" +
                " ORDER BY DisplayOrder, RefrenceId", new { configurationProfileId });
        }
    }

    public static class ParamterListValuesDBHelper
    {
        public static List<ParamterListValue> GetAllParamterListValues()
        {
            return DBManager.Query<ParamterListValue>("SELECT * FROM ParamterListValue ORDER BY Id");
        }
    }

    public static class ParamtersUITabsDBHelper
    {
        public static List<ParamterUiTab> GetAllParamtersUITabs()
        {
            return DBManager.Query<ParamterUiTab>("SELECT * FROM ParamterUiTab ORDER BY Id");
        }

        public static ParamterUiTab GetParamtersUITab(long id)
        {
            return DBManager.First<ParamterUiTab>("SELECT * FROM ParamterUiTab WHERE Id = @id", new { id = (int)id });
        }
    }

    public static class DefinedTableDBHelper
    {
        public static List<DefinedTable> GetAllDefinedTables(int parameterId)
        {
            return DBManager.Query<DefinedTable>("SELECT * FROM DefinedTable WHERE ParameterId = @parameterId ORDER BY ColId", new { parameterId });
        }
    }

    public static class FileCategoriesDBHelper
    {
        public static List<FileCategory> GetAllFileCategories()
        {
            return DBManager.Query<FileCategory>("SELECT * FROM FileCategory ORDER BY Id");
        }
    }

    public static class HostsDBHelper
    {
        public static Host GetHost(int hostId)
        {
            return DBManager.First<Host>("SELECT * FROM Host WHERE HostId = @hostId", new { hostId });
        }

        public static List<Host> GetAllHostsByBank(long bankId)
        {
            // Only this bank's non-gateway hosts; GetAllGetways returns gateways of every bank.
            return DBManager.Query<Host>("SELECT * FROM Host WHERE BankId = @bankId AND NOT IsGateway ORDER BY HostId", new { bankId });
        }

        public static List<Host> GetAllGetways()
        {
            return DBManager.Query<Host>("SELECT * FROM Host WHERE IsGateway ORDER BY HostId");
        }
    }

    public static class TerminalModelDBHelper
    {
        public static List<TerminalModel> GetAllTerminalModels()
        {
            return DBManager.Query<TerminalModel>("SELECT * FROM TerminalModel ORDER BY Id");
        }
    }

    public static class TerminalFilesDBHelper
    {
        /// <summary>
        /// The fragment ends inside EXISTS after "IN ", so each caller must append a parenthesised
        /// list of profile ids plus one more ")" to close EXISTS. ID is cast to text because
        /// parameter values are stored as text.
        /// </summary>
        private const string InProfile = " AND EXISTS (SELECT 1 FROM ConfigurationProfileParamter v JOIN Parameter p ON p.RefrenceId = v.ParameterId" +
            " WHERE p.Type = 'File' AND v.ParamterValue = f.ID::text AND v.ConfigurationProfileId IN ";

        public static TerminalFile GetTerminalFile(int id)
        {
            // Looks the file up by ID alone, with no profile check.
            return DBManager.First<TerminalFile>("SELECT * FROM TerminalFile WHERE ID = @id", new { id });
        }

        /// <summary>The file of that name in the profile.</summary>
        public static TerminalFile GetTerminalFile(int configurationProfileId, string fileName)
        {
            return DBManager.First<TerminalFile>("SELECT f.* FROM TerminalFile f WHERE f.FileName = @fileName" + InProfile + "(@configurationProfileId))",
                new { configurationProfileId, fileName });
        }

        /// <summary>The file, when it belongs to the profile, to the terminal's profile or to the template's profile.</summary>
        public static TerminalFile GetTerminalFile(int fileId, int nodeId, int configId, int templateId)
        {
            // Three candidate profiles: the given one, the terminal's and the template's. A
            // subquery that finds no row yields NULL, which IN never matches, so an unknown nodeId
            // or templateId only drops that candidate.
            return DBManager.First<TerminalFile>("SELECT f.* FROM TerminalFile f WHERE f.ID = @fileId" + InProfile +
                "(@configId, (SELECT ConfigurationProfile_Id FROM Terminal WHERE NodeId = @nodeId), (SELECT ConfigurationProfile_Id FROM TerminalTemplate WHERE Id = @templateId)))",
                new { fileId, nodeId, configId, templateId });
        }

        public static int SaveTerminalFile(TerminalFile file)
        {
            return (int)DBManager.Save(file);
        }
    }

    public static class AuditConfigurationChangeActionDBHelper
    {
        public static int SaveAuditConfigurationChangeAction(AuditConfigurationChangeAction action)
        {
            return (int)DBManager.Save(action);
        }

        public static List<AuditConfigurationChangeAction> SearchConfigHistory(SearchConfigHistoryReq request)
        {
            // Newest first; Id DESC orders entries that share an ActionDate.
            return DBManager.Page<AuditConfigurationChangeAction>("SELECT *, count(*) over () AS TotalCount FROM AuditConfigurationChangeAction" +
                " WHERE ConfigurationProfileId = @ConfigurationProfileId ORDER BY ActionDate DESC, Id DESC", request);
        }
    }

    public static class AuditsDBHelper
    {
        public static int SaveAudit(Audit audit)
        {
            return (int)DBManager.Save(audit);
        }

        /// <summary>The first audit of the session (by that user, and by a user of that bank, when given), or null.</summary>
        public static AuditactionLog GetAuditActionsBySessionIdSelectOne(string sessionId, int userId = 0, long bankId = 0)
        {
            // A userId or bankId of 0 turns its filter off. The bank filter keeps audits whose
            // user's profile belongs to that bank. Only Id is selected, aliased to AuditId, so
            // that is the only value the result carries; ORDER BY Id LIMIT 1 picks the earliest.
            return DBManager.First<AuditactionLog>("SELECT Id AS AuditId FROM Audit WHERE SessionId = @sessionId AND (@userId = 0 OR UserId = @userId)" +
                " AND (@bankId = 0 OR UserId IN (SELECT UserId FROM UserProfile WHERE BankId = @bankId)) ORDER BY Id LIMIT 1", new { sessionId, userId, bankId });
        }
    }

    public static class TerminalActivationAuditDBHelper
    {
        public static void SaveAudit(TerminalActivationAudit audit)
        {
            // The value returned by Save is dropped; this method returns nothing, unlike the other
            // Save helpers.
            DBManager.Save(audit);
        }
    }
}
