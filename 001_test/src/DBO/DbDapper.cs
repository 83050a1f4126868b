/*
 * Wraps SQL Server access behind Dapper and ADO.NET, creating a fresh SqlConnection from the
 * stored connection string inside every method and disposing it before the method returns, so no
 * connection outlives a call. Query and execute helpers hand the closed connection to Dapper,
 * which opens and closes it around the command; async variants await inside the using block so the
 * connection lives until the command finishes. Trans is the only way to run several commands on
 * one connection within one transaction. GetTable, GetDataSet and GetDataTable return disconnected
 * ADO.NET results instead of mapped objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;

namespace test.DBO
{
    public class DbDapper : IDisposable
    {
        readonly string connectionString;
        IDbConnection conn;
        public static bool DEBUG_MODE = false;

        public DbDapper(string dbConnectionString)
        {
            connectionString = dbConnectionString;
        }

        /// <summary>
        /// Returns an unopened connection that the caller owns and must dispose.
        /// </summary>
        public IDbConnection NewConn()
        {
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// Commands inside action must be given the supplied transaction; SqlClient rejects a
        /// command on a connection with a pending local transaction if the command has none.
        /// </summary>
        public void Trans(Action<IDbConnection, IDbTransaction> action)
        {
            using (IDbConnection conn = NewConn())
            {
                conn.Open();
                using (IDbTransaction transaction = conn.BeginTransaction()) //开启事务处理     
                {
                    try
                    {
                        action(conn, transaction);
                        transaction.Commit();
                    }
                    catch (Exception)
                    {
                        // Any exception from action or Commit undoes the work, then reaches the
                        // caller unchanged.
                        transaction.Rollback();
                        throw; //把异常继续向上抛出 
                    }
                }
                conn.Close();
            }
        }

        public T ExecuteScalar<T>(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                return conn.ExecuteScalar<T>(commandText, paras, commandType: CommandType.Text);
            }
        }

        public async Task<T> ExecuteScalarAsync<T>(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                return await conn.ExecuteScalarAsync<T>(commandText, paras, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// QueryFirst throws when the query yields no rows, whereas the OrDefault variants return
        /// default(T).
        /// </summary>
        public async Task<T> QueryFirstAsync<T>(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                return await conn.QueryFirstAsync<T>(commandText, paras, commandType: CommandType.Text);
            }
        }

        public T QueryFirst<T>(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                return conn.QueryFirst<T>(commandText, paras, commandType: CommandType.Text);
            }
        }

        public T QueryFirstOrDefault<T>(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                return conn.QueryFirstOrDefault<T>(commandText, paras, commandType: CommandType.Text);
            }
        }

        public async Task<T> QueryFirstOrDefaultAsync<T>(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                return await conn.QueryFirstOrDefaultAsync<T>(commandText, paras, commandType: CommandType.Text);
            }
        }

        /// <summary>
        /// The affected-row count Dapper returns is discarded here; ExecuteAsync passes it back.
        /// </summary>
        public void Execute(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                conn.Execute(commandText, paras, commandType: CommandType.Text);
            }
        }

        public async Task<int> ExecuteAsync(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                return await conn.ExecuteAsync(commandText, paras, commandType: CommandType.Text);
            }
        }

        public async Task ExecuteAsyncByProc(string procName, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                await conn.ExecuteAsync(procName, paras, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Dapper buffers QueryAsync results by default, so rows are fully read before the
        /// connection is disposed.
        /// </summary>
        public async Task<IEnumerable<T>> QueryAsync<T>(string commandText, object paras = null, CommandType commandType = CommandType.Text)
        {
            using (IDbConnection conn = NewConn())
            {
                return await conn.QueryAsync<T>(commandText, paras, commandType: commandType);
            }
        }

        public IEnumerable<T> Query<T>(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                // Buffering is required: an unbuffered sequence would be enumerated after the
                // using block has already disposed the connection.
                return conn.Query<T>(commandText, paras, buffered: true, commandType: CommandType.Text);
            }
        }

        public T ExecuteScalarByProc<T>(string procName, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                return conn.ExecuteScalar<T>(procName, paras, commandType: CommandType.StoredProcedure);
            }
        }

        public async Task<T> QueryFirstAsyncByProc<T>(string procName, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                return await conn.QueryFirstAsync<T>(procName, paras, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// Despite its parameter name, commandText is run as a stored procedure name.
        /// </summary>
        public async Task<IEnumerable<T>> QueryAsyncByProc<T>(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                return await conn.QueryAsync<T>(commandText, paras, commandType: CommandType.StoredProcedure);
            }
        }

        /// <summary>
        /// The connection is opened explicitly because the reader must stay open while rows are
        /// copied; paras go to Dapper, so an anonymous object or DynamicParameters works here.
        /// </summary>
        public DataTable GetTable(string commandText, object paras = null)
        {
            using (IDbConnection conn = NewConn())
            {
                conn.Open();
                using (IDataReader rd = conn.ExecuteReader(commandText, paras))
                {
                    DataTable dt = new DataTable();
                    // Columns are built from the reader's fields, so a query that returns no rows
                    // still yields its columns.
                    for (int i = 0; i < rd.FieldCount; i++)
                    {
                        // Columns take each field's CLR type; a result with two fields of the same
                        // name makes Columns.Add throw.
                        dt.Columns.Add(rd.GetName(i), rd.GetFieldType(i));
                    }
                    while (rd.Read())
                    {
                        // Rows.Add() with no values appends a row of defaults that the loop below
                        // then fills; SQL NULLs arrive as DBNull.Value.
                        DataRow dr = dt.Rows.Add();
                        for (int i = 0; i < rd.FieldCount; i++)
                        {
                            // Values are copied by ordinal, in the column order set up from the
                            // reader's fields.
                            dr[i] = rd.GetValue(i);
                        }
                    }
                    return dt;
                }
            }
        }

        /// <summary>
        /// SqlDataAdapter.Fill opens and closes the connection itself and adds one table per result
        /// set, named Table, Table1 and so on. isSp switches sql to a stored procedure name.
        /// </summary>
        public DataSet GetDataSet(string sql, object paras = null, bool isSp = false)
        {
            using (IDbConnection conn = NewConn())
            {
                DataSet ds = new DataSet();
                // The cast holds because NewConn always creates a SqlConnection.
                using (SqlCommand cmd = new SqlCommand(sql, (SqlConnection)conn))
                {
                    if (isSp)
                        cmd.CommandType = CommandType.StoredProcedure;
                    if (paras != null)
                    {
                        // paras must be an object whose public properties are the parameters: new
                        // { UID = id, Remark = (string)null } becomes @UID and @Remark.
                        PropertyInfo[] propertyInfo = paras.GetType().GetProperties();
                        foreach (var item in propertyInfo)
                        {
                            // A null property value is sent as DBNull.Value, because SqlClient
                            // treats a parameter whose value is null as not supplied.
                            cmd.Parameters.AddWithValue("@" + item.Name, item.GetValue(paras, null) ?? DBNull.Value);
                        }
                    }
                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        adapter.Fill(ds);
                    }
                }
                return ds;
            }
        }

        /// <summary>
        /// Same parameter handling as GetDataSet, but Fill into a single DataTable keeps only the
        /// first result set.
        /// </summary>
        public DataTable GetDataTable(string sql, object paras = null, bool isSp = false)
        {
            using (IDbConnection conn = NewConn())
            {
                DataTable dt = new DataTable();
                using (SqlCommand cmd = new SqlCommand(sql, (SqlConnection)conn))
                {
                    if (isSp)
                        cmd.CommandType = CommandType.StoredProcedure;
                    if (paras != null)
                    {
                        PropertyInfo[] propertyInfo = paras.GetType().GetProperties();
                        foreach (var item in propertyInfo)
                        {
                            cmd.Parameters.AddWithValue("@" + item.Name, item.GetValue(paras, null) ?? DBNull.Value);
                        }
                    }
                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        adapter.Fill(dt);
                    }
                }
                return dt;
            }
        }

        /// <summary>
        /// Errors while disposing are swallowed and the field is cleared, so a second Dispose call
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            if (this.conn != null)
            {
                try
                {
                    this.conn.Dispose();
                }
                catch { }
                this.conn = null;
            }
        }
    }
}
