using Common.Message.TerminalMessages;
using Framework.Core;
using SOLRANEX.DBHelper;
using Framework.Definitions;
namespace SOLRANEX.TerminalManagement
{
    public class SearchBulkTerminalMaster : SearchBulkTerminalMaster<SearchBulkTerminalMasterReq, SearchBulkTerminalMasterRes>
    {
    }
  
}
