/*
 * Exposes the inherited deploy operation under the save-terminal message types, adding no
 * behaviour of its own.
 */
using Common.Message.TerminalMessages;

namespace SOLRANEX.TerminalManagement
{
    public class SaveTerminal : SaveTerminal<SaveTerminalReq, SaveTerminalRes>
    {

    }

    public class SaveTerminal<T, R> : DeployTerminal<T, R>
        where T : SaveTerminalReq, new()
        where R : SaveTerminalRes, new()
    {
    }
}
