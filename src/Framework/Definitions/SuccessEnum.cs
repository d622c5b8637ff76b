namespace Framework.Definitions
{
    /// <summary>The outcome of an operation; the names of one outcome share its value.</summary>
    public enum SuccessEnum
    {
        Failure = 0,
        Failed = 0,
        Success = 1,
        Successful = 1,
        True = 1
    }
}

namespace Framework.Definitions
{
    /// <summary>What CountDBHelper.GetEntityCount counts.</summary>
    public enum CountEntities { TerminalTemplateNotUpdated, TerminalTemplateUpdated, TransactionRequestsByTerminalMerchant }
}
