using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class AssignTerminalsToTemplate : AssignTerminalsToTemplate<AssignTerminalsToTemplateReq, AssignTerminalsToTemplateRes>
    {
    }
}
