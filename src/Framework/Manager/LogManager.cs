/*
 * Appends text to files in a log folder. The folder comes from the SOLRANEX_LOG_DIR setting, or a
 * folder under the temp path if that is not set. Exceptions go to errors.log and messages to a
 * file named after their source.
 */
using System;
using System.IO;
using System.Text;
using ResourceManager = Common.Constants.Resources.SOLRANEX_App_GlobalResources;

namespace Framework.Manager
{
    /// <summary>Writes exceptions and service logs to the log folder.</summary>
    public static class LogManager
    {
        private static readonly object fileLock = new object();

        private static string Folder
        {
            get
            {
                // Read and created on each write, so a changed setting or a removed folder is
                // picked up by the next line written.
                string folder = ResourceManager.Setting("SOLRANEX_LOG_DIR", Path.Combine(Path.GetTempPath(), "solranex-logs"));
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>Logs the exception and returns the ticket that names it.</summary>
        public static string LogException(Exception exception, int userId = 0, string source = null)
        {
            // The ticket is a new GUID written as 32 hex digits without dashes; it is put into the
            // entry so the returned value finds it.
            string ticket = Guid.NewGuid().ToString("N");
            Write("errors.log", string.Format("{0:o} ticket {1} user {2} {3}{4}{5}", DateTime.Now, ticket, userId, source, Environment.NewLine, exception));
            return ticket;
        }

        public static void LogMessage(StringBuilder message, string source)
        {
            Write(source + ".log", message.ToString());
        }

        private static void Write(string fileName, string text)
        {
            // One lock for all files serialises the appends made within this process.
            lock (fileLock)
            {
                File.AppendAllText(Path.Combine(Folder, fileName), text + Environment.NewLine);
            }
        }
    }
}
