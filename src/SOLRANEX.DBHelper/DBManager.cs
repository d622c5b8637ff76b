/*
 * Runs SQL against PostgreSQL through Dapper, using the connection string from the SOLRANEX_DB
 * setting. Query, First and Execute are the base calls, and Page adds LIMIT and OFFSET to a
 * search. Save and Delete build their statements from the entity's type by reflection. The table
 * is the type's name, or its Table attribute's name, in lower case. The key is the property marked
 * Key, or else Id. Only properties whose lower-case names are columns of that table are written.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using Common.Message;
using Dapper;
using Npgsql;
using ResourceManager = Common.Constants.Resources.SOLRANEX_App_GlobalResources;

namespace SOLRANEX.DBHelper
{
    /// <summary>
    /// The database access every helper shares. Each call opens and closes its own connection, so that
    /// inside a TransactionScope Npgsql enlists one physical connection after another in the same transaction.
    /// </summary>
    public static class DBManager
    {
        /// <summary>
        /// Column names per table, read once from information_schema and kept for the life of the
        /// process; a schema change is seen only after a restart.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HashSet<string>> tableColumns = new ConcurrentDictionary<string, HashSet<string>>();

        public static string ConnectionString
        {
            get { return ResourceManager.Setting("SOLRANEX_DB", "Host=localhost;Port=5432;Username=postgres;Password=postgres;Database=solranex"); }
        }

        public static List<T> Query<T>(string sql, object param = null)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                return connection.Query<T>(sql, param).ToList();
            }
        }

        public static T First<T>(string sql, object param = null)
        {
            // Reads every row and keeps the first, so the SQL should limit itself when many rows
            // can match. With no rows it returns default(T), such as 0 for long or false for bool.
            return Query<T>(sql, param).FirstOrDefault();
        }

        public static int Execute(string sql, object param = null)
        {
            using (var connection = new NpgsqlConnection(ConnectionString))
            {
                return connection.Execute(sql, param);
            }
        }

        /// <summary>One page of a search (every row when PageSize is 0 or less); the SQL selects count(*) over () AS TotalCount.</summary>
        public static List<T> Page<T>(string sql, SearchRequestBase request)
        {
            // DynamicParameters binds every public property of the request, so search SQL refers
            // to its fields by property name.
            var parameters = new DynamicParameters(request);
            if (request.PageSize > 0)
            {
                sql += " LIMIT @PageSize OFFSET @PageOffset";
                // PageIndex counts from 1, and values below 1 act as 1: PageIndex 3 with PageSize
                // 20 skips 40 rows, and PageIndex 0 skips none.
                parameters.Add("PageOffset", (Math.Max(request.PageIndex, 1) - 1) * request.PageSize);
            }
            return Query<T>(sql, parameters);
        }

        /// <summary>Inserts the entity when its key is not set, else updates its row; returns the key.</summary>
        public static long Save<T>(T entity)
        {
            string table = TableName(typeof(T));
            PropertyInfo key = KeyProperty(typeof(T));
            HashSet<string> columns = Columns(table);
            // Properties that are not columns of the table are left out. Lower-casing the names
            // matches how PostgreSQL folds the unquoted identifiers in the generated SQL.
            var properties = typeof(T).GetProperties()
                .Where(p => p.CanWrite && p != key && columns.Contains(p.Name.ToLowerInvariant()))
                .Select(p => p.Name).ToList();
            // A null, zero or negative key means a new row. Id 0 inserts and returns the generated
            // key; Id 57 updates row 57 and returns 57.
            long keyValue = Convert.ToInt64(key.GetValue(entity));
            if (keyValue > 0)
            {
                Execute(string.Format("UPDATE {0} SET {1} WHERE {2} = @{2}", table,
                    string.Join(", ", properties.Select(p => p + " = @" + p)), key.Name), entity);
                return keyValue;
            }
            return First<long>(string.Format("INSERT INTO {0} ({1}) VALUES ({2}) RETURNING {3}", table,
                string.Join(", ", properties), string.Join(", ", properties.Select(p => "@" + p)), key.Name), entity);
        }

        public static void Delete<T>(T entity)
        {
            PropertyInfo key = KeyProperty(typeof(T));
            Execute(string.Format("DELETE FROM {0} WHERE {1} = @{1}", TableName(typeof(T)), key.Name), entity);
        }

        private static string TableName(Type type)
        {
            var table = type.GetCustomAttribute<TableAttribute>();
            return (table != null ? table.Name : type.Name).ToLowerInvariant();
        }

        private static PropertyInfo KeyProperty(Type type)
        {
            // A property marked Key takes precedence over one named Id.
            return type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<KeyAttribute>() != null) ?? type.GetProperty("Id");
        }

        private static HashSet<string> Columns(string table)
        {
            // Queried with the lower-case name from TableName, which matches information_schema
            // for tables created without quotes.
            return tableColumns.GetOrAdd(table, name => new HashSet<string>(
                Query<string>("SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = @name", new { name })));
        }
    }
}
