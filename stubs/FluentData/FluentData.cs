// Stand-in for the FluentData library, which NuGet does not serve: only the members that DbFluentData
// and TFluentData call, doing the work over System.Data.SqlClient with Dapper mapping the rows.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Dapper;

namespace FluentData
{
    /// <summary>
    /// Marks the database as SQL Server; the only provider here.
    /// </summary>
    public class SqlServerProvider
    {
    }

    public interface IDbContext : IDisposable
    {
        IDbContext UseTransaction(bool useTransaction);
        void Commit();
        DbCommand Sql(string sql, params object[] parameters);
        InsertBuilder<T> Insert<T>(string tableName, T item);
        UpdateBuilder<T> Update<T>(string tableName, T item);
    }

    /// <summary>
    /// One connection, opened by the first command; with UseTransaction(true) every command runs in
    /// one transaction, rolled back on Dispose unless committed.
    /// </summary>
    public class DbContext : IDbContext
    {
        private string connectionString;
        private bool useTransaction;
        private SqlConnection connection;
        private SqlTransaction transaction;

        /// <summary>
        /// The provider argument is ignored, and every command goes out as SQL Server text over
        /// SqlConnection; FluentData uses the provider to choose its SQL dialect.
        /// </summary>
        public IDbContext ConnectionString(string connectionString, SqlServerProvider provider)
        {
            this.connectionString = connectionString;
            return this;
        }

        public IDbContext UseTransaction(bool useTransaction)
        {
            this.useTransaction = useTransaction;
            return this;
        }

        internal T Run<T>(Func<SqlConnection, SqlTransaction, T> action)
        {
            if (connection == null)
            {
                connection = new SqlConnection(connectionString);
                connection.Open();
                if (useTransaction) transaction = connection.BeginTransaction();
            }
            return action(connection, transaction);
        }

        public void Commit()
        {
            transaction?.Commit();
        }

        /// <summary>
        /// Positional values are bound as @0, @1, ...
        /// </summary>
        public DbCommand Sql(string sql, params object[] parameters)
        {
            var command = new DbCommand(this, sql);
            for (int i = 0; parameters != null && i < parameters.Length; i++)
            {
                command.Parameter(i.ToString(), parameters[i]);
            }
            return command;
        }

        public InsertBuilder<T> Insert<T>(string tableName, T item)
        {
            return new InsertBuilder<T>(this, tableName, item);
        }

        public UpdateBuilder<T> Update<T>(string tableName, T item)
        {
            return new UpdateBuilder<T>(this, tableName, item);
        }

        public void Dispose()
        {
            transaction?.Dispose();
            connection?.Dispose();
        }
    }

    public class DbCommand
    {
        private readonly DbContext context;
        private readonly string sql;
        private readonly DynamicParameters parameters = new DynamicParameters();

        internal DbCommand(DbContext context, string sql)
        {
            this.context = context;
            this.sql = sql;
        }

        public DbCommand Parameter(string name, object value)
        {
            parameters.Add(name, value);
            return this;
        }

        public int Execute()
        {
            return context.Run((c, t) => c.Execute(sql, parameters, t));
        }

        public T ExecuteReturnLastId<T>()
        {
            return context.Run((c, t) => c.ExecuteScalar<T>(sql + ";SELECT SCOPE_IDENTITY()", parameters, t));
        }

        /// <summary>
        /// The first row, or the default of T when there is none.
        /// </summary>
        public T QuerySingle<T>()
        {
            return context.Run((c, t) => c.QueryFirstOrDefault<T>(sql, parameters, t));
        }

        public List<T> QueryMany<T>()
        {
            return context.Run((c, t) => c.Query<T>(sql, parameters, t).ToList());
        }
    }

    /// <summary>
    /// Maps the item's public properties to columns of the same names.
    /// </summary>
    public abstract class Builder<T, TBuilder> where TBuilder : Builder<T, TBuilder>
    {
        protected readonly DbContext context;
        protected readonly string tableName;
        protected readonly T item;
        protected List<PropertyInfo> columns = new List<PropertyInfo>();

        protected Builder(DbContext context, string tableName, T item)
        {
            this.context = context;
            this.tableName = tableName;
            this.item = item;
        }

        protected static string NameOf(Expression<Func<T, object>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            return ((MemberExpression)body).Member.Name;
        }

        public TBuilder AutoMap(params Expression<Func<T, object>>[] ignoreProperties)
        {
            var ignored = ignoreProperties.Select(NameOf).ToList();
            columns = typeof(T).GetProperties().Where(p => p.CanRead && !ignored.Contains(p.Name)).ToList();
            return (TBuilder)this;
        }

        protected DbCommand Command(string sql, IEnumerable<PropertyInfo> bound)
        {
            var command = context.Sql(sql);
            foreach (var property in bound)
            {
                command.Parameter(property.Name, property.GetValue(item));
            }
            return command;
        }
    }

    public class InsertBuilder<T> : Builder<T, InsertBuilder<T>>
    {
        internal InsertBuilder(DbContext context, string tableName, T item) : base(context, tableName, item)
        {
        }

        private DbCommand Command()
        {
            var names = columns.Select(p => p.Name).ToList();
            return Command($"INSERT INTO {tableName} ({string.Join(",", names)}) VALUES (@{string.Join(",@", names)})", columns);
        }

        public int Execute()
        {
            return Command().Execute();
        }

        public TKey ExecuteReturnLastId<TKey>()
        {
            return Command().ExecuteReturnLastId<TKey>();
        }
    }

    public class UpdateBuilder<T> : Builder<T, UpdateBuilder<T>>
    {
        private readonly List<string> where = new List<string>();

        internal UpdateBuilder(DbContext context, string tableName, T item) : base(context, tableName, item)
        {
        }

        /// <summary>
        /// The property is tested for equality with the item's value and left out of the SET list.
        /// </summary>
        public UpdateBuilder<T> Where(Expression<Func<T, object>> property)
        {
            where.Add(NameOf(property));
            return this;
        }

        public int Execute()
        {
            var set = columns.Where(p => !where.Contains(p.Name)).Select(p => p.Name + "=@" + p.Name);
            var sql = $"UPDATE {tableName} SET {string.Join(",", set)} WHERE {string.Join(" AND ", where.Select(w => w + "=@" + w))}";
            return Command(sql, typeof(T).GetProperties().Where(p => columns.Contains(p) || where.Contains(p.Name))).Execute();
        }
    }
}
