/*
 * Carries the fields for registering a user as a request; the response adds nothing to
 * ResponseBase. Of the request's value-typed fields, only BankId may be left null.
 */
namespace Common.Message.UserMessages
{
    public class RegisterUserReq : RequestBase
    {
        public long? BankId { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string FullName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string UserRole { get; set; }
        public int TerminalNodeId { get; set; }
        public int NotificationMethod { get; set; }
    }

    public class RegisterUserRes : ResponseBase { }
}
