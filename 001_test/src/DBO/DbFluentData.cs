/*
 * Wraps FluentData calls against a SQL Server connection string. Each data method of DbFluentData
 * opens a fresh context through NewContext, builds or maps one statement, executes it and disposes
 * the context in a using block, so calls share nothing but the stored connection string. Typed
 * methods take the table name from the type name of T. Dictionary methods build INSERT and UPDATE
 * text whose columns and @-parameters come from the same keys. Expression-based methods use
 * GetBinaryExpressionInfo for a column, operator and value; IDbContextExtension and
 * SelectOneBuilder work on a context the caller supplies and keeps.
 */
using FluentData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using test.Extension;

namespace test.DBO
{
    /// <summary>
    /// 数据访问对象,该对象通过指定的连接串登录数据库
    /// </summary>
    public class DbFluentData
	{
        /// <summary>
        /// The only per-instance state; every context below is created from it.
        /// </summary>
        private string connectionString;
		public DbFluentData(string conn) { connectionString = conn; }
		readonly SqlServerProvider providerMssql = new SqlServerProvider();


		/// <summary>
		/// 新建一个数据库连接
		/// </summary>
		/// <returns></returns>
         public IDbContext NewContext()
        {
            // A new context with its own SQL Server provider is built on every call, so the caller
            // owns it and must dispose it, as each method here does with a using block.
            return new DbContext().ConnectionString(connectionString, new SqlServerProvider());
        }


		/// <summary>
		///  插入一条
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="model"></param>
		public void Insert<T>(T model)
		{
			using (var db = NewContext())
			{
				// The table name is the class name of T, so a model of type User is inserted into
				// table User, with AutoMap matching properties to columns of the same name.
				db.Insert(typeof(T).Name, model).AutoMap().Execute();
			}
		}
        /// <summary>
        ///  插入一条有主键,返回主键
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TKey"></typeparam>
        /// <param name="model"></param>
        /// <param name="keyExpression"></param>
        /// <returns></returns>
        public TKey Insert<T, TKey>(T model, Expression<Func<T, object>> keyExpression)
        {
            TKey id;
            using (var db = NewContext())
            {
               // The key property named by keyExpression is handed to AutoMap, so it is left out
               // of the inserted columns, and ExecuteReturnLastId reads back the generated key
               // converted to TKey.
               id= db.Insert(typeof(T).Name, model).AutoMap(keyExpression).ExecuteReturnLastId<TKey>();
            }
            return id;
        }
        /// <summary>
        ///  插入一条
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="model"></param>
        /// <param name="ignoreProperties"></param>
        public void Insert<T>(T model, params Expression<Func<T, object>>[] ignoreProperties)
        {
            using (var db = NewContext())
            {
                // Properties listed in ignoreProperties are left out of the mapped columns.
                db.Insert(typeof(T).Name, model).AutoMap(ignoreProperties).Execute();
            }
        }
		/// <summary>
		/// 插入一条
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="dict"></param>
		public void Insert(string tableName, Dictionary<string, object> dict)
		{
			// The two loops walk the same unmodified dictionary, so column order and parameter
			// order match; for {Name:"x", Age:3} on People the text is "  INSERT INTO People (
			// Name,Age) values (@Name,@Age)".
			StringBuilder sb = new StringBuilder();
			sb.Append("  INSERT INTO ");
			sb.Append(tableName);
			sb.Append(" ( ");
			int i = 0;
			foreach (var pair in dict)
			{
				// The counter puts a comma before every key except the first.
				if (i > 0) { sb.Append(","); }
				i++;
				sb.Append(pair.Key);
			}
			sb.Append(") values (");
			i = 0;
			foreach (var pair in dict)
			{
				if (i > 0) { sb.Append(","); }
				i++;
				sb.Append("@").Append(pair.Key);
			}
            sb.Append(")");
			// Each key is bound under the same name the text uses after @, so keys must serve both
			// as column names and as parameter names.
			using (var ctx = NewContext())
			{
				var command = ctx.Sql(sb.ToString());
                foreach (var pair in dict) {
                    command.Parameter(pair.Key, pair.Value);
                }
                command.Execute();
			}
		}
         /// <summary>
        /// 插入一条,返回主键
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="dict"></param>
        public T InsertAndReturnLastId<T>(string tableName, Dictionary<string, object> dict)
        {
            // Builds the same text as Insert(tableName, dict); only the final call differs,
            // returning the generated key converted to T.
            StringBuilder sb = new StringBuilder();
            sb.Append("  INSERT INTO ");
            sb.Append(tableName);
            sb.Append(" ( ");
            int i = 0;
            foreach (var pair in dict)
            {
                if (i > 0) { sb.Append(","); }
                i++;
                sb.Append(pair.Key);
            }
            sb.Append(") values (");
            i = 0;
            foreach (var pair in dict)
            {
                if (i > 0) { sb.Append(","); }
                i++;
                sb.Append("@").Append(pair.Key);
            }
            sb.Append(")");
            T id;
            using (var ctx = NewContext())
            {
                var command = ctx.Sql(sb.ToString());
                foreach (var pair in dict) {
                   command.Parameter(pair.Key, pair.Value);
               }
               id = command.ExecuteReturnLastId<T>();
            }
            return id;
        }
		/// <summary>
		/// 删除一种类型的表
		/// </summary>
		/// <typeparam name="T"></typeparam>
		public void DeleteAll<T>()
		{
			using (var db = NewContext())
			{
				// There is no WHERE clause, so every row of the table named after T is removed.
				db.Sql("delete from " + typeof(T).Name).Execute();
			}
		}
		/// <summary>
		/// 按属性删除
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="keyField">字段名</param>
		/// <param name="value">字段值</param>
		public void Delete<T>(string keyField, object value)
		{
			using (var db = NewContext())
			{
				// keyField goes into the text as given while the value is bound to @id;
				// Delete<User>("Id", 7) runs "delete from User where Id=@id" with id = 7.
				db.Sql($"delete from {typeof(T).Name} where {keyField}=@id")
					.Parameter("id", value)
					.Execute();
			}
		}
        /// <summary>
        /// 按属性删除
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="where">删除条件</param>
        public void Delete<T>(Expression<Func<T, bool>> where)
        {
            using (var db = NewContext())
            {
                // The left member name, the operator and the right value of the expression are used.
                var result = where.GetBinaryExpressionInfo();
                var keyField = result.LeftName;
                var value = result.GetRightValue();
                // If x => x.Age > 30 gives LeftName Age, Operator > and value 30, the text is
                // "delete from T where Age>@id" with id bound to 30.
                db.Sql($"delete from {typeof(T).Name} where {keyField}{result.Operator}@id")
                    .Parameter("id", value)
                    .Execute();
            }
        }
        /// <summary>
        /// 更新一条记录,条件只能是一个表达式表达的条件
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="where">更新条件</param>
        /// <param name="dict"></param>
        public void Update(string tableName, string where, Dictionary<string, object> dict)
        {
            // Every key becomes Key=@Key in the SET list and where is appended as raw text; for
            // {Name:"x"} and where "Id=5" on People the text is "  UPDATE People SET  Name=@Name
            // WHERE Id=5".
            StringBuilder sb = new StringBuilder();
            sb.Append("  UPDATE ");
            sb.Append(tableName);
            sb.Append(" SET  ");
            int i = 0;
            foreach (var pair in dict)
            {
                if (i > 0) { sb.Append(","); }
                i++;
                sb.Append(pair.Key).Append("=@").Append(pair.Key);
            }
            // A null or empty where leaves out the WHERE clause, so the SET applies to every row
            // of the table.
            if(!string.IsNullOrEmpty(where))
            {
                sb.Append(" WHERE ").Append(where);
            }
            using (var ctx = NewContext())
            {
                var command = ctx.Sql(sb.ToString());
                foreach (var pair in dict) {
                    command.Parameter(pair.Key, pair.Value);
                }
                command.Execute();
            }
        }
        /// <summary>
        /// 更新,完整的SQL语句,需要调用这个函数的时候自己写完整,要么带有WHERE ID=ID ,要么没有WHERE
        /// 
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="dict"></param>
        public void Update(string sql, Dictionary<string, object> dict)
        {
            using (var ctx = NewContext())
            {
                // The sql text is used as given, so every dictionary key must match an @name it
                // uses.
                var command = ctx.Sql(sql);
                foreach (var pair in dict) {
                   command.Parameter(pair.Key, pair.Value);
               }
               command.Execute();
            }
        }
        /// <summary>
        /// 更新一条记录
        /// </summary>
        /// <param name="model"></param>
        /// <param name="where"></param>
        /// <param name="ignoreProperties"></param>
        public void Update<T>(T model, Expression<Func<T, object>> where, params Expression<Func<T, object>>[] ignoreProperties)
        {
            using (var ctx = NewContext())
            {
                // The where expression names the model property FluentData matches rows on, taking
                // its value from model; properties in ignoreProperties are not set.
                ctx.Update(typeof(T).Name, model).AutoMap(ignoreProperties).Where(where).Execute();
            }
        }
        /// <summary>
        /// 查询单个对象
        /// </summary>
        /// <param name="where"></param>
        /// <returns></returns>
        public T SelectOne<T>(Expression<Func<T, bool>> where)
		{
			T result;
			using (var db = NewContext()) {
				// As in Delete, the comparison operator in the expression is used.
				var re = where.GetBinaryExpressionInfo();
				var keyField = re.LeftName;
				var value = re.GetRightValue();
				var sql = $"select * from {typeof(T).Name} where {keyField}{re.Operator}@id";
				// Uses the same column, operator and @id scheme as Delete(expression), and the
				// selected row is mapped into T by column name.
				result = db.Sql(sql).Parameter("id", value).QuerySingle<T>();
			}
			return result;
		}
        /// <summary>
        /// 查询所有对象
        /// </summary>
        /// <returns></returns>
		public List<T> SelectAll<T>()
		{
            List<T> list;
			using (var db = NewContext()) {
                // Delegates to the SelectAll extension below, which runs select * on the table
                // named after T.
                list = db.SelectAll<T>();
			}
			return list;
        }
        /// <summary>
        /// 查询所有的对象
        /// </summary>
        /// <param name="fields"></param>
        /// <returns></returns>
        public List<T> SelectAll<T>(params string[] fields)
        {
            // A null or empty field list throws before any SQL is built; the result of JoinString
            // with a comma is placed between select and from.
            if (fields == null || fields.Length == 0) {
                throw new ArgumentNullException("fields");
            }
            var selectStr = fields.JoinString(",");
            List<T> list;
            using (var ctx = NewContext()) {
                list = ctx.Sql($"select {selectStr} from {typeof(T).Name}").QueryMany<T>();
            }
            return list;
        }

        /// <summary>
        /// 复杂的SQL语句,不建议使用,这种代码框架的危害是,尽量使用标准的SQL语句,不要生成标准的SQL语句
        /// </summary>
        public List<T> SelectMany<T>(string sql , params FluentDbParameter[] paras)
		{
			List<T> list;
			using (var db=NewContext()) {
				var cmd= db.Sql(sql);
                // A null paras array means no parameters; each FluentDbParameter binds its Value
                // under its Key.
                if(paras!=null)
                {
                    for (int i = 0; i < paras.Length; i++)
                    {
                        cmd.Parameter(paras[i].Key, paras[i].Value);
                    }
                }

                list = cmd.QueryMany<T>();
			}
			return list;
        }
		/// <summary>
		/// 执行非查询语句
		/// </summary>
		/// <param name="sql"></param>
		/// <param name="parameters"></param>
        public void ExecuteNoQuery(string sql, params object[] parameters)
		{
			using (var ctx = NewContext()) {
				// The array goes to FluentData's Sql(sql, params), which binds the values by
				// position as @0, @1 and so on.
				ctx.Sql(sql, parameters).Execute();
			}
		}
        /// <summary>
        /// 执行命令
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="dict"></param>
        public void Execute(string sql, Dictionary<string, object> dict)
        {
            using (var ctx = NewContext()) {
                var command = ctx.Sql(sql);
                foreach (var pair in dict) {
                    command.Parameter(pair.Key, pair.Value);
                }
                command.Execute();
            }
        }
        /// <summary>
        /// 执行一系列带参数的命令,最适合批量更新数据使用
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="keyValuePairs"></param>
        public void Execute(string sql, IEnumerable<Dictionary<string, object>> keyValuePairs)
        {
            // One transaction covers all rows: the same sql runs once per dictionary and Commit is
            // reached only after every command has run, so an exception skips Commit and the
            // context is disposed without it.
            using (var db = NewContext().UseTransaction(true)) {
                foreach (var pairs in keyValuePairs) {
                    // A new command per dictionary means each row's parameters are bound on their
                    // own command.
                    var command = db.Sql(sql);
                    foreach (var pair in pairs) {
                        command.Parameter(pair.Key, pair.Value);
                    }
                    command.Execute();
                }
                db.Commit();
            }
        }
    }

    /// <summary>
    /// 数据还不够全面,需要扩充一下
    /// </summary>
    public static class IDbContextExtension
    {
        /// <summary>
        /// 查询记录行数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tableName"></param>
        /// <param name="whereCondtion"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static int Count(this IDbContext db, string tableName, string whereCondtion = null, params object[] paras)
        {
            // Values are bound by position as p0, p1 and so on, so whereCondtion must refer to
            // them that way; Count(db, "Users", "Age>@p0", 18) runs "select count(*) from Users
            // WHERE Age>@p0" with p0 = 18.
            var query = new StringBuilder();
            query.Append("select count(*) from ").Append(tableName);
            // A null or empty condition leaves out the WHERE clause.
            if (!string.IsNullOrEmpty(whereCondtion)) { query.Append(" WHERE ").Append(whereCondtion); }
            var result = db.Sql(query.ToString());
            if (paras != null) {
                for (int i = 0; i < paras.Length; i++)
                {
                    result = result.Parameter("p" + i, paras[i]);
                }
            }
            // count(*) returns a single scalar, read here as int.
            return result.QuerySingle<int>();
        }
        /// <summary>
        /// Starts a builder on this context; the caller keeps the context and runs the query with
        /// Execute.
        /// </summary>
        public static SelectOneBuilder<T> SelectOne<T>(this IDbContext context)
        {
            return new SelectOneBuilder<T>(context);
        }
        /// <summary>
        /// 查询 记录是否存在
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tableName"></param>
        /// <param name="whereCondtion"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static bool Exists(this IDbContext db, string tableName, string whereCondtion = null, params object[] paras)
        {
            var query = new StringBuilder();
            // SQL Server IF EXISTS returns a single 1 or 0, so the result is true exactly when at
            // least one row matches; parameters use the same p0, p1 naming as Count.
            query.Append("if exists (select * from ").Append(tableName);
            if (!string.IsNullOrEmpty(whereCondtion)) { query.Append(" WHERE ").Append(whereCondtion); }
            query.Append(" ) select 1 else select 0");
            var result = db.Sql(query.ToString());
            if (paras != null) {
                for (int i = 0; i < paras.Length; i++)
                {
                    result = result.Parameter("p" + i, paras[i]);
                }
            }
            return result.QuerySingle<int>() > 0;
        }

        /// <summary>
        /// 查询所有
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="db"></param>
        /// <returns></returns>
        public static List<T> SelectAll<T>(this IDbContext db)
        {
            // Unlike DbFluentData's methods, this runs on the caller's context and does not
            // dispose it.
            return db.Sql($"select * from {typeof(T).Name}").QueryMany<T>();
        }
    }
    /// <summary>
    /// Collects AND conditions for one select on the table named after T; sb and parameters grow
    /// together and are both read by Execute, so conditions must be added first.
    /// </summary>
    public class SelectOneBuilder<T>
    {
        private readonly IDbContext context;
        private readonly StringBuilder sb = new StringBuilder();
        private readonly Dictionary<string,object> parameters=new Dictionary<string, object>();

        public SelectOneBuilder(IDbContext context)
        {
            this.context = context;
            // The "WHERE 1=1" prefix lets every condition, the first included, start with AND, and
            // with no conditions the query covers the whole table.
            sb.Append("SELECT * FROM ").Append(typeof(T).Name).Append(" WHERE 1=1 ");
        }
        public SelectOneBuilder<T> Where(string columnName,object value)
        {
            // Each condition has its own parameter, so two conditions on one column keep both values.
            var parameterName = "p" + parameters.Count;
            sb.Append(" AND ").Append(columnName).Append(" = @").Append(parameterName);
            parameters[parameterName] = value;
            return this;
        }
        public SelectOneBuilder<T> Where( Expression<Func<T, bool>> exp)
        {
            var result = exp.GetBinaryExpressionInfo();
            var columnName = result.LeftName;
            var value = result.GetRightValue();
            // The name follows the dictionary count, so after Where("Id", 1) the next condition
            // gets p1; both overloads share this numbering.
            var parameterName = "p" + parameters.Count;
            sb.Append(" AND ");
            // If the expression gives column Age and operator >, this appends " AND Age > @p1"
            // when one condition already exists.
            sb.AppendFormat("{0} {1} @{2}", columnName, result.Operator, parameterName);
            parameters[parameterName] = value;
            return this;
        }
        public T Execute()
        {
            // The builder is not reset, so calling Execute again reruns the same text with the
            // same values.
            string sql = sb.ToString();
            var cmd = context.Sql(sql);
            foreach (var parameter in parameters) {
               cmd.Parameter(parameter.Key, parameter.Value);
            }
            return cmd.QuerySingle<T>();
        }
    }
    
    /// <summary>
    /// A parameter for SelectMany, where Key is the name the sql text refers to and Value is what
    /// gets bound to it.
    /// </summary>
    public struct FluentDbParameter
    {
        public string Key;
        public object Value;

        public FluentDbParameter(string k, object v)
        {
            Key = k;
            Value = v;
        }
    }
}
