/*
 * Loads the terminal template with the requested id and fills the response with it, its terminal
 * type name and, if asked, the terminals assigned to it. The non-generic class fixes the request
 * and response types for the generic Execute override.
 */
using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class FetchTerminalTemplate : FetchTerminalTemplate<FetchTerminalTemplateReq, FetchTerminalTemplateRes>
    {

    }
    public class FetchTerminalTemplate<T, R> : TransformOperationBase<T, R> where T : FetchTerminalTemplateReq, new() where R : FetchTerminalTemplateRes, new()
    {
        protected override void Execute(T requestParameter, R responseParameter)
        {
            responseParameter.Template = TerminalTemplateDBHelper.GetTerminalTemplate(requestParameter.TemplateId);
            // TerminalTypeName starts empty, so it stays empty when the template is missing, has
            // no type id, or the type lookup returns null.
            responseParameter.TerminalTypeName = string.Empty;
            if (responseParameter.Template != null && responseParameter.Template.TerminalType_Id.HasValue)
            {
                var terminalType = TerminalTypeDBHelper.GetTerminalType(responseParameter.Template.TerminalType_Id.Value);
                if (terminalType != null)
                {
                    responseParameter.TerminalTypeName = terminalType.TypeName;
                }
            }
            // Assigned terminals are fetched only when the request asks for them and the template
            // was found; otherwise AssignedTerminals keeps its default.
            if (requestParameter.IncludeAssignedTerminals && responseParameter.Template != null)
            {
                responseParameter.AssignedTerminals = TerminalAssignedTemplatesDBHelper.GetTemplateAssignedTerminals(requestParameter.TemplateId);
            }
        }
    }
}
