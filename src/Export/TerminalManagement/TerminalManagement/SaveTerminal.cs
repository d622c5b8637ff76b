using Common.Message.TerminalMessages;

namespace SOLRANEX.TerminalManagement
{
    public class SaveTerminal : SaveTerminal<SaveTerminalReq, SaveTerminalRes>
    {

    }
}
