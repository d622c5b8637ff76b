/*
 * Reads settings from process environment variables on every get, falling back to a default when a
 * variable is missing, empty or only whitespace.
 */
using System;

namespace Common.Constants.Resources
{
    /// <summary>Application-wide settings, read from the environment (see README).</summary>
    public static class SOLRANEX_App_GlobalResources
    {
        public static string EnvironmentName
        {
            get { return Setting("SOLRANEX_ENVIRONMENT", "Production"); }
        }

        public static bool CreateTerminalWithoutUser
        {
            // bool.TryParse ignores case and surrounding spaces, so "TRUE" turns this on, while
            // "1" or "yes" fail to parse and give false.
            get { return bool.TryParse(Setting("SOLRANEX_CREATE_TERMINAL_WITHOUT_USER", "false"), out bool value) && value; }
        }

        public static string Setting(string name, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }
    }
}
