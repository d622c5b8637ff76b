using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Framework.Core;
using Framework.Definitions;
using Framework.Manager;
using SOLRANEX.DBHelper;
using System.Transactions;

namespace SOLRANEX.TerminalManagement
{
    public class SaveTerminalTemplate : SaveTerminalTemplate<SaveTerminalTemplateReq, SaveTerminalTemplateRes>
    { }
}
