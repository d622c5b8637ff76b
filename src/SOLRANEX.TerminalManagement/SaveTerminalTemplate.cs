/*
 * Creates, updates or soft-deletes a terminal template from a request. ValidateRequest rejects a
 * request with no template. BeforeExecute rejects the save when the name check returns a match.
 * Execute then branches on whether the request's id loads a stored template. Deleting removes the
 * template's terminal assignments and marks it deleted in one transaction. Creating needs a
 * terminal type with a default template, whose configuration profile is cloned for the new
 * template.
 */
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;
using System.Linq;
using System.Transactions;
using Framework.Definitions;
using Framework.Manager;

namespace SOLRANEX.TerminalManagement
{
    /// <summary>
    /// Non-generic form that binds the operation to the concrete request and response types.
    /// </summary>
    public class SaveTerminalTemplate : SaveTerminalTemplate<SaveTerminalTemplateReq, SaveTerminalTemplateRes>
    { }

    public class SaveTerminalTemplate<T, R> : TransformOperationBase<T, R>
            where T : SaveTerminalTemplateReq, new()
        where R : SaveTerminalTemplateRes, new()
    {
        protected override void ValidateRequest(T requestParameter)
        {
            if (requestParameter.Template == null)
            {
                throw new SOLRANEXSystemException(MwServerConstants.InvalidRequest);
            }
        }
        /// <summary>
        /// Any non-null result from the name check aborts with a business error before Execute
        /// writes anything.
        /// </summary>
        protected override void BeforeExecute(T requestParameter, R responseParameter)
        {
            var existsTemplate = TerminalTemplateDBHelper.CheckTerminalTemplateName(requestParameter.Template.Id, requestParameter.Template.TemplateName);
            if (existsTemplate != null)
            {
                throw new SOLRANEXBusinessException(TerminalConstants.TemplateWithSameName);
            }
        }
        protected override void Execute(T requestParameter, R responseParameter)
        {
            TerminalTemplate @template = null;
            // An id of zero or less skips the lookup, so the template stays null and the create
            // branch runs; a positive id with no stored row also goes to the create branch.
            if (requestParameter.Template.Id > 0)
            {
                @template = TerminalTemplateDBHelper.GetTerminalTemplate(requestParameter.Template.Id);
            }
            if (@template != null)
            {
                // Only an explicit true deletes; any other value updates the stored template.
                if (requestParameter.Template.IsDeleted==true)
                {
                    // The assignment deletions and the soft-delete save share one scope, so if any
                    // step throws before Complete, none of them commit.
                    using (var scope = new TransactionScope())
                    {
                        var assignments = TerminalAssignedTemplatesDBHelper.GetTemplateAssignedTerminals(requestParameter.Template.Id);
                        if (assignments != null && assignments.Any())
                        {
                            assignments.ForEach(p => TerminalAssignedTemplatesDBHelper.Delete(p));
                        }
                        @template.IsDeleted = true;
                        TerminalTemplateDBHelper.SaveTerminalTemplate(@template);
                        scope.Complete();
                    }
                }
                else
                {
                    @template.TemplateName = requestParameter.Template.TemplateName;
                    @template.BankId = requestParameter.Template.BankId;
                    // The terminal type is filled in only when the stored template has none, so an
                    // update never replaces an existing type.
                    if (!@template.TerminalType_Id.HasValue && requestParameter.Template.TerminalType_Id.HasValue)
                    {
                        @template.TerminalType_Id = requestParameter.Template.TerminalType_Id;
                    }
                    TerminalTemplateDBHelper.SaveTerminalTemplate(@template);
                }
            }
            else
            {
                if (requestParameter.Template.TerminalType_Id.HasValue)
                {
                    TerminalType terminalType = null;
                    if (requestParameter.Template.TerminalType_Id.Value > 0)
                    {
                        terminalType = TerminalTypeDBHelper.GetTerminalType(requestParameter.Template.TerminalType_Id.Value);
                    }
                    if (terminalType != null && terminalType.TerminalTemplate_Id.HasValue)
                    {
                        var defaultTemplate = TerminalTemplateDBHelper.GetTerminalDefaultTemplate(terminalType.TerminalTemplate_Id.Value);
                        if (defaultTemplate != null)
                        {
                            using (var scope = new TransactionScope())
                            {
                                // The new template gets its own copy of the default template's
                                // configuration profile instead of sharing it, and the clone and
                                // the save commit together.
                                var configurationProfileId = ConfigurationProfilesDBHelper.CloneConfigurationProfile(defaultTemplate.ConfigurationProfile_Id);
                                requestParameter.Template.ConfigurationProfile_Id = configurationProfileId;
                                // Saves the request's template object itself, now carrying the
                                // cloned profile id.
                                TerminalTemplateDBHelper.SaveTerminalTemplate(requestParameter.Template);
                                scope.Complete();
                            }
                            // Returning here skips the error below; every other create path ends
                            // in it, including a missing type id, an id of zero, a type with no
                            // default template id, or no default template found.
                            return;
                        }
                    }
                }
                throw new SOLRANEXBusinessException(TerminalConstants.TerminalTypeWithoutDefaultTemplate);
            }
        }
    }
}
