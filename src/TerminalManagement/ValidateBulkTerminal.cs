using Common.Exceptions;
using Framework.Core;
using Common.Message.TerminalMessages;
using Framework.Definitions;
using Common.DbPropertyLayer;

namespace SOLRANEX.TerminalManagement
{
    public class ValidateBulkTerminal : ValidateBulkTerminal<ValidateBulkTerminalReq, ValidateBulkTerminalRes> { }
}
