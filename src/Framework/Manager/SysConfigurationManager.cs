using SOLRANEX.DBHelper;

namespace Framework.Manager
{
    public static class SysConfigurationManager
    {
        /// <summary>The value of a SysConfiguration key: the bank's own row before the global one.</summary>
        public static string GetConfParameterValue(string key, long? bankId = null)
        {
            return DBManager.First<string>(
                "SELECT ParamValue FROM SysConfiguration WHERE ParamKey = @key AND (BankId = @bankId OR BankId IS NULL) ORDER BY BankId NULLS LAST LIMIT 1",
                new { key, bankId });
        }
    }
}
