using Common.DbPropertyLayer;
using Common.Message.TerminalMessages;
using Common.Constants;
using Framework.Core;
using SOLRANEX.DBHelper;
using Common.Exceptions;
using SOLRANEX.Utilities;
using Framework.Definitions;
using System.Transactions;

namespace SOLRANEX.TerminalManagement
{
    public class SaveConfigurationProfile : SaveConfigurationProfile<SaveConfigurationProfileReq, SaveConfigurationProfileRes>
    {
   }
}
