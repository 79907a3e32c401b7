using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Dapper;
using Npgsql;

namespace SYNEMEX.Data
{
    /// <summary>
    /// Opens the application's database (PostgreSQL, through Npgsql; connection string
    /// "FrameworkManager") for the data classes. Every table is the entity class name in the
    /// plural with a uuid Id key, and its columns are the entity's plain properties.
    /// </summary>
    public static class DB
    {
        static DB()
        {
            SqlMapper.AddTypeHandler(new DateTimeOffsetHandler());
        }

        /// <summary>The configured connection; the FM_DATABASE environment variable, set by the
        /// start script, names another database on the same server.</summary>
        public static NpgsqlConnection Open()
        {
            var builder = new NpgsqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["FrameworkManager"].ConnectionString);
            var database = Environment.GetEnvironmentVariable("FM_DATABASE");
            if (!string.IsNullOrEmpty(database))
            {
                builder.Database = database;
            }
            var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Runs the command's SQL and parameters on the application's database; the connection
        /// closes with the reader.
        /// </summary>
        public static IDataReader ExecuteReader(SqlCommand cmd)
        {
            var command = new NpgsqlCommand(cmd.CommandText, Open());
            foreach (SqlParameter p in cmd.Parameters)
            {
                command.Parameters.AddWithValue(p.ParameterName.TrimStart('@'), p.Value ?? DBNull.Value);
            }
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public static void CloseConnection(SqlConnection connection)
        {
            if (connection != null)
            {
                connection.Close();
            }
        }

        public static List<T> Query<T>(string sql, object param = null)
        {
            using (var connection = Open())
            {
                return connection.Query<T>(sql, param).ToList();
            }
        }

        public static int Execute(string sql, object param = null)
        {
            using (var connection = Open())
            {
                return connection.Execute(sql, param);
            }
        }

        public static T GetById<T>(Guid id)
        {
            return Query<T>("SELECT * FROM " + Table(typeof(T)) + " WHERE Id = @id", new { id }).FirstOrDefault();
        }

        /// <summary>Inserts the row, giving it a new Id first when it has none.</summary>
        public static T Insert<T>(T entity)
        {
            var id = typeof(T).GetProperty("Id");
            if (id.PropertyType == typeof(Guid?) && id.GetValue(entity) == null)
            {
                id.SetValue(entity, Guid.NewGuid());
            }
            var columns = Columns(typeof(T));
            Execute("INSERT INTO " + Table(typeof(T)) + " (" + string.Join(", ", columns.Select(c => Quote(c.Name))) +
                    ") VALUES (" + string.Join(", ", columns.Select(c => "@" + c.Name)) + ")", entity);
            return entity;
        }

        public static void Update<T>(T entity)
        {
            Execute("UPDATE " + Table(typeof(T)) + " SET " +
                    string.Join(", ", Columns(typeof(T)).Where(c => c.Name != "Id").Select(c => Quote(c.Name) + " = @" + c.Name)) +
                    " WHERE Id = @Id", entity);
        }

        public static void Delete<T>(T entity)
        {
            Execute("DELETE FROM " + Table(entity.GetType()) + " WHERE Id = @Id", entity);
        }

        public static string Table(Type type)
        {
            var name = type.Name;
            return name.EndsWith("y") ? name.Substring(0, name.Length - 1) + "ies" : name + "s";
        }

        private static string Quote(string column)
        {
            return "\"" + column.ToLowerInvariant() + "\"";
        }

        /// <summary>The plain (non-navigation) read/write properties, which are the columns.</summary>
        private static List<PropertyInfo> Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite)
                .Where(p =>
                {
                    var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Guid) ||
                           t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(decimal);
                })
                .ToList();
        }

        private class DateTimeOffsetHandler : SqlMapper.TypeHandler<DateTimeOffset>
        {
            public override void SetValue(IDbDataParameter parameter, DateTimeOffset value)
            {
                parameter.Value = value;
            }

            public override DateTimeOffset Parse(object value)
            {
                return value is DateTime ? new DateTimeOffset((DateTime)value) : (DateTimeOffset)value;
            }
        }
    }
}
