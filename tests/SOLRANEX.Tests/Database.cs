/*
 * Collection fixture for the "db" tests: drops and recreates solranex_test on the server given by
 * SOLRANEX_TEST_SERVER (local postgres by default), points the application's database and folder
 * variables at it, runs schema.sql, starts Hangfire on in-memory storage and saves the "tester"
 * user. Insert saves any entity and writes the new key back onto it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using Common.DbPropertyLayer;
using Hangfire;
using Npgsql;
using SOLRANEX.DBHelper;
using Xunit;

namespace SOLRANEX.Tests
{
    /// <summary>
    /// A fresh test database (solranex_test on the server db/setup.sh starts), the Hangfire server the host
    /// runs, and a user profile to call the operations as.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// The random Guid gives each test run its own temp folder for exports, logs and uploads.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "solranex-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static, so one job server is created per process even if the fixture is built more than
        /// once.
        /// </summary>
        private static BackgroundJobServer jobServer;

        public int UserId { get; }

        public Database()
        {
            string server = Environment.GetEnvironmentVariable("SOLRANEX_TEST_SERVER") ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres";
            using (var connection = new NpgsqlConnection(server + ";Database=postgres"))
            {
                connection.Open();
                // WITH (FORCE) drops the database even while connections to it are open.
                new NpgsqlCommand("DROP DATABASE IF EXISTS solranex_test WITH (FORCE)", connection).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE solranex_test", connection).ExecuteNonQuery();
            }
            // The variables are set before the first DBManager call below, which gets no
            // connection string of its own.
            Environment.SetEnvironmentVariable("SOLRANEX_DB", server + ";Database=solranex_test");
            Environment.SetEnvironmentVariable("SOLRANEX_EXPORT_DIR", Path.Combine(Folder, "export"));
            Environment.SetEnvironmentVariable("SOLRANEX_LOG_DIR", Path.Combine(Folder, "logs"));
            Environment.SetEnvironmentVariable("SOLRANEX_ENVIRONMENT", "Test");
            DBManager.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));

            GlobalConfiguration.Configuration.UseInMemoryStorage();
            jobServer = jobServer ?? new BackgroundJobServer();

            var user = new UserProfile { UserName = "tester", FullName = "Tester" };
            UserId = (int)DBManager.Save(user);
        }

        /// <summary>Inserts the row and sets its key on the entity.</summary>
        public static T Insert<T>(T entity)
        {
            long id = DBManager.Save(entity);
            // The key is the property marked [Key], or else Id. Convert.ChangeType turns the long
            // id into that property's type, such as int.
            PropertyInfo key = typeof(T).GetProperties().FirstOrDefault(p => p.GetCustomAttribute<KeyAttribute>() != null) ?? typeof(T).GetProperty("Id");
            key.SetValue(entity, Convert.ChangeType(id, key.PropertyType));
            return entity;
        }
    }

    [CollectionDefinition("db")]
    public class DatabaseCollection : ICollectionFixture<Database> { }
}
