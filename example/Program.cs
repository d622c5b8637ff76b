/*
 * Reads requests from standard input, one per line, and runs each on its own task. Each task finds
 * a non-generic, non-abstract type with the request's name in the SOLRANEX.TerminalManagement
 * namespace. It deserializes the JSON into the first parameter type of that type's
 * ExecuteOperation, invokes it on a new instance and serializes the result. Failures come back on
 * the same operation name as an {"Error": ...} object instead of escaping as exceptions. Hangfire
 * in-memory storage is set up before the BackgroundJobServer starts. Once input ends, Main waits
 * for every request task and then for Hangfire's queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Newtonsoft.Json;

namespace SOLRANEX.Example
{
    /// <summary>
    /// The middleware host's part: reads one request a line, "OperationName {json}", runs that operation of
    /// SOLRANEX.TerminalManagement and prints "OperationName {response json}". Requests run side by side.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Shared by every request task so that two responses never interleave on one output line.
        /// </summary>
        private static readonly object consoleLock = new object();

        public static int Main()
        {
            GlobalConfiguration.Configuration.UseInMemoryStorage();
            using (var server = new BackgroundJobServer())
            {
                var running = new List<Task>();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // The loop variable is declared outside the loop and the next read
                        // overwrites it, so each task captures its own copy here.
                        string request = line;
                        running.Add(Task.Run(() => Print(Run(request))));
                    }
                }
                Task.WaitAll(running.ToArray());
                // Operations may enqueue Hangfire jobs; waiting here gives them a chance to run
                // before disposing the server stops its workers.
                WaitForBackgroundJobs();
            }
            return 0;
        }

        public static string Run(string line)
        {
            string trimmed = line.Trim();
            int space = trimmed.IndexOf(' ');
            string name = space < 0 ? trimmed : trimmed.Substring(0, space);
            // A bare name such as "FetchTerminalType" gets "{}", so its request object keeps its
            // default property values.
            string json = space < 0 ? "{}" : trimmed.Substring(space + 1);
            Type type = typeof(SOLRANEX.TerminalManagement.FetchTerminalType).Assembly.GetTypes()
                .FirstOrDefault(t => t.Namespace == "SOLRANEX.TerminalManagement" && t.Name == name && !t.IsGenericType && !t.IsAbstract);
            MethodInfo execute = type == null ? null : type.GetMethod("ExecuteOperation");
            if (execute == null)
            {
                return name + " " + JsonConvert.SerializeObject(new { Error = "Unknown operation " + name });
            }
            object request;
            try
            {
                request = JsonConvert.DeserializeObject(json, execute.GetParameters()[0].ParameterType);
            }
            catch (JsonException ex)
            {
                return name + " " + JsonConvert.SerializeObject(new { Error = "Bad JSON: " + ex.Message });
            }
            object response;
            try
            {
                // Reflection wraps an exception thrown inside the operation in a
                // TargetInvocationException, which is why the handler below reports the inner
                // exception's message when there is one.
                response = execute.Invoke(Activator.CreateInstance(type), new[] { request });
            }
            catch (Exception ex)
            {
                return name + " " + JsonConvert.SerializeObject(new { Error = (ex.InnerException ?? ex).Message });
            }
            return name + " " + JsonConvert.SerializeObject(response);
        }

        private static void Print(string text)
        {
            lock (consoleLock)
            {
                Console.WriteLine(text);
            }
        }

        private static void WaitForBackgroundJobs()
        {
            var monitor = JobStorage.Current.GetMonitoringApi();
            // Gives up after at most 100 naps of 100 ms, about ten seconds, even if jobs are still
            // queued or processing.
            for (int i = 0; i < 100 && (monitor.EnqueuedCount("default") > 0 || monitor.ProcessingCount() > 0); i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
