using Common.Constants;
using Common.Exceptions;
using Common.Message.TerminalMessages;
using Newtonsoft.Json;

namespace SOLRANEX.TerminalManagement
{
    public class SearchInventoryPaperRollHistory : SearchInventoryPaperRollHistory<SearchInventoryPaperRollHistoryReq, SearchInventoryPaperRollHistoryRes>
    {
    }
}
