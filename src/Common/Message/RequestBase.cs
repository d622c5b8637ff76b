using System.Collections.Generic;
using Framework.Definitions;

namespace Common.Message
{
    public class RequestBase
    {
        public string SessionId { get; set; }
        public string AuditLogSessionId { get; set; }
        public int UserId { get; set; }
        public int? CurrentUserId { get; set; }
        public long? CurrentUserBankId { get; set; }
    }

    /// <summary>A search: page PageIndex (from 1) of PageSize rows; a PageSize of 0 or less returns every row.</summary>
    public class SearchRequestBase : RequestBase
    {
        public int PageIndex { get; set; } = 1;
        public int PageSize { get; set; } = 10;
    }

    public class ResponseBase
    {
        public SuccessEnum Success { get; set; }
        public List<string> Errors { get; set; }
        public string ErrorTicket { get; set; }
    }
}
