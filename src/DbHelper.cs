/*
 * Runs SQL against SQLite with named parameters, opening a fresh connection for each call and
 * closing it before returning.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using Microsoft.Data.Sqlite;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// SQLite访问，连接字符串为配置中的Brineren
    /// </summary>
    public static class DbHelper
    {
        public static DataTable ExecuteDataTable(string sql, Dictionary<string, object> parameters = null)
        {
            using var connection = Open();
            using var reader = Command(connection, sql, parameters).ExecuteReader();
            var dt = new DataTable();
            // The reader is read fully into the table here, because the reader and then the
            // connection are disposed when the method returns.
            dt.Load(reader);
            return dt;
        }

        public static int ExecuteNonQuery(string sql, Dictionary<string, object> parameters = null)
        {
            using var connection = Open();
            // Returns the affected row count; a script of several statements, like schema.sql,
            // runs in this one call.
            return Command(connection, sql, parameters).ExecuteNonQuery();
        }

        private static SqliteConnection Open()
        {
            // If the Brineren connection string is missing, the indexer returns null and this line
            // throws NullReferenceException.
            var connection = new SqliteConnection(ConfigurationManager.ConnectionStrings["Brineren"].ConnectionString);
            connection.Open();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, Dictionary<string, object> parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    // Null values are sent as DBNull so that they bind as SQL NULL; names are used
                    // as given, @ prefix included.
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                }
            }
            return command;
        }
    }
}
