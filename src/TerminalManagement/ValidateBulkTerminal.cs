using Common.Constants.Messages.University;
using Common.Constants.RequestValidations;
using Common.Exceptions;
using Common.Utilities;
using Framework.Core;
using Common.Message.TerminalMessages;
using Framework.Definitions;
using Common.Message.WCFHosts.ReqResponse;
using Common.DbPropertyLayer;
using Common.Message.WCFHosts;

namespace SOLRANEX.TerminalManagement
{
    public class ValidateBulkTerminal : ValidateBulkTerminal<ValidateBulkTerminalReq, ValidateBulkTerminalRes> { }
}
