using Common.Message.TerminalMessages;
using Common.Message.TerminalMessages.Models;
using Framework.Core;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class AssignTerminalsToTemplate : AssignTerminalsToTemplate<AssignTerminalsToTemplateReq, AssignTerminalsToTemplateRes>
    {
    }
}
