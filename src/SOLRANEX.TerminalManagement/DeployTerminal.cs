using Common.Constants;
using Common.DbPropertyLayer;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Common.Message.Utilities;
using Framework.Core;
using Framework.Definitions;
using Framework.Definitions.Transform;
using SOLRANEX.DBHelper;

namespace SOLRANEX.TerminalManagement
{
    public class DeployTerminal : DeployTerminal<DeployTerminalReq, DeployTerminalRes>
    {
    }
}
