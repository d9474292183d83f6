/*
 * Wraps ADO.NET access behind provider-neutral helpers. DbHelper picks a provider for a connection
 * string, builds parameters and rewrites neutral SQL markers (@@, square brackets,
 * #_Schema_User_#) for the connection's kind. SqlCommandFactory runs text or stored-procedure
 * commands and returns row counts, scalars, disconnected DataSets or ExpandoObject rows.
 * SqlCommandFactory<T> maps result rows onto new T instances by property name and builds INSERT
 * and UPDATE statements from an entity's non-null, non-virtual properties. The command-running
 * methods open a closed connection but never close it, so the caller owns it. Schema name and
 * retry count are read once from appSettings and cached in static fields, and the TRACE symbol
 * keeps the Trace.WriteLine calls compiled in.
 */
#define TRACE
#region Using
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text;
#endregion
namespace RENRITIA.Library.DataAccess
{
    /// <summary>
    /// Provider helpers keyed on DatabaseConnectionTypeEnum. The enum is nested here, so code
    /// outside refers to it as DbHelper.DatabaseConnectionTypeEnum.
    /// </summary>
    public static class DbHelper
    {
        /// <summary>
        /// Cache behind SchemaName. It is filled on first read from appSettings or with dbo, so the
        /// config lookup happens only once.
        /// </summary>
        static string _SchemaName;
        /// <summary>
        /// Get an open database connection given a single connection string instead of entries stored in a seperate conection string structure
        /// </summary>
        /// <param name="connStr"></param>
        /// <returns></returns>
        public static DbConnection GetConnection(string connStr, DatabaseConnectionTypeEnum providerNameEnum)
        {
            // The builder splits connStr into keyword/value pairs so an embedded provider keyword
            // can be read back; a malformed string makes this assignment throw ArgumentException.
            DbConnectionStringBuilder cb = new DbConnectionStringBuilder() { ConnectionString = connStr };
            // The enum's provider name is the fallback and is resolved first, so an unknown enum
            // value throws even when connStr names its own provider.
            string providerName = GetProviderNameFromEnum(providerNameEnum);
            // Precedence: a provider keyword inside connStr wins, then the ProviderName of a
            // config entry whose connection string equals connStr exactly, then the enum default.
            if (cb.ContainsKey("provider"))
                providerName = cb["provider"].ToString();
            else
            {
                var css = ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>().FirstOrDefault(x => x.ConnectionString == connStr);
                if (css != null)
                    providerName = css.ProviderName;
            }
            // Column 2 of the GetFactoryClasses table is InvariantName, so only a registered
            // provider is used. An unregistered or null name yields null instead of the exception
            // GetFactory would raise.
            if ((providerName != null) && (DbProviderFactories.GetFactoryClasses().Rows.Cast<DataRow>().Any(r => r[2].Equals(providerName))))
            {
                // The connection comes back unopened; a SqlCommandFactory method opens it on first
                // use if it is still closed.
                DbConnection cn = DbProviderFactories.GetFactory(providerName).CreateConnection();
                cn.ConnectionString = connStr;
                return cn;
            }
            else return null;
        }

        /// <summary>
        /// Maps an invariant name back to the enum by substring, tested in this order. Each name
        /// GetProviderNameFromEnum returns maps back to its own member; for example,
        /// System.Data.SqlServerCe.4.0 passes only the third test. Any other name throws.
        /// </summary>
        public static DatabaseConnectionTypeEnum GetProviderEnumFromName(string providerName)
        {
            if (providerName.Contains("Oracle")) return DatabaseConnectionTypeEnum.Oracle;
            if (providerName.Contains("System.Data.SqlClient")) return DatabaseConnectionTypeEnum.SqlServer;
            if (providerName.Contains("System.Data.SqlServerCe")) return DatabaseConnectionTypeEnum.CompactEdition;
            throw new ApplicationException("Unavailable provider type");
        }

        /// <summary>
        /// Until set, this holds SqlServer, the enum's zero member.
        /// </summary>
        public static DatabaseConnectionTypeEnum DefaultType { get; set; }

        /// <summary>
        /// Parameter objects have "obj.Parameter(<tablename>, <value>)" with the constraint 
        /// that <value> is the same type as "targetentity.Property(entityP => entityP.<tablename>, <value>)".  
        /// There will be no type checking here!
        /// </summary>
        /// <param name="cn"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DbParameter GetParameter(this DbConnection cn, string name, object value)
        {
            // A command is created only to get a provider-specific parameter object; the command
            // itself is not kept.
            DbParameter dparm = cn.CreateCommand().CreateParameter();
            // Only SqlServer gets the @ prefix, so Id becomes @Id. Because
            // GetDatabaseConnectionType falls back to SqlServer, any unrecognised connection class
            // is prefixed too, while CompactEdition and Oracle keep the bare name.
            switch (GetDatabaseConnectionType(cn))
            {
                case DatabaseConnectionTypeEnum.SqlServer:
                        dparm.ParameterName = "@" + name; 
                        dparm.Value = value;
                        break;
                default:
                        dparm.ParameterName = name;
                        dparm.Value = value;
                        break;
            }
            return dparm;
        }

        /// <summary>
        /// An empty long? becomes DBNull.Value for a parameter Value, and a present value comes
        /// back boxed as long. Arguments typed long? bind to this overload rather than the object
        /// one.
        /// </summary>
        public static object AsNullable(long? v)
        {
            if (v.HasValue) return v;
            return DBNull.Value;
        }


        /// <summary>
        /// Only null is replaced; any other value, including one that is already DBNull.Value,
        /// passes through unchanged.
        /// </summary>
        public static object AsNullable(object v)
        {
            if (v == null) return DBNull.Value;
            return v;
        }

        /// <summary>
        /// Text that ParseParameters puts in place of #_Schema_User_#. With appSettings
        /// SchemaUser=APP it returns APP; with the key absent or empty it becomes dbo, and that dbo
        /// is cached as well.
        /// </summary>
        public static string SchemaName
        {
            get
            {
                if (string.IsNullOrEmpty(_SchemaName))
                {
                    _SchemaName = ConfigurationManager.AppSettings["SchemaUser"];
                    if (String.IsNullOrEmpty(_SchemaName))
                        _SchemaName = "dbo";
                }
                return _SchemaName;
            }
        }


        /// <summary>
        /// Same lookup as GetConnection, but without the enum fallback or the factory check. It
        /// returns the provider keyword from connStr, else a matching config entry's ProviderName,
        /// else null.
        /// </summary>
        public static string GetProviderName(string connStr)
        {
            string providerName = null;
            DbConnectionStringBuilder cb = new DbConnectionStringBuilder() { ConnectionString = connStr };
            if (cb.ContainsKey("provider"))
                providerName = cb["provider"].ToString();
            else
            {
                var css = ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>().FirstOrDefault(x => x.ConnectionString == connStr);
                if (css != null)
                    providerName = css.ProviderName;
            }
            return providerName;
        }

        /// <summary>
        /// Inverse of GetProviderEnumFromName; the strings are invariant names as used with
        /// DbProviderFactories.
        /// </summary>
        public static string GetProviderNameFromEnum(DatabaseConnectionTypeEnum dcte)
        {
            switch (dcte)
            {
                case DatabaseConnectionTypeEnum.CompactEdition: return "System.Data.SqlServerCe.4.0";
                case DatabaseConnectionTypeEnum.Oracle: return "Oracle.DataAccess.Client";
                case DatabaseConnectionTypeEnum.SqlServer: return "System.Data.SqlClient";
                default: throw new ApplicationException("Unknown database connection type");
            }
        }

        /// <summary>
        /// Decides by the connection's short class name only, so namespace and assembly play no
        /// part. Every class other than the two listed, including unknown providers, is treated as
        /// SqlServer.
        /// </summary>
        public static DatabaseConnectionTypeEnum GetDatabaseConnectionType(DbConnection cn)
        {
            // for now fake it off of the type name
            string className = cn.GetType().Name;
            switch (className)
            {
                case "SqlCeConnection": return DatabaseConnectionTypeEnum.CompactEdition;
                case "OracleConnection": return DatabaseConnectionTypeEnum.Oracle;
                default: return DatabaseConnectionTypeEnum.SqlServer;
            }
        }

        /// <summary>
        /// Parameters are embedded using the convention that @@ are replaced by the connection corresponding parameter convention 
        /// This method will convert the embedded strings by replacing them with the appropriate @ or : and removing [ ]
        /// </summary>
        /// <param name="s"></param>
        /// <param name="cn"></param>
        /// <returns></returns>
        public static string ParseParameters(this string s, DbConnection cn)
        {
            // Example with SchemaName dbo and SELECT * FROM #_Schema_User_#.[Users] WHERE Id =
            // @@Id. CompactEdition gives SELECT * FROM Users WHERE Id = @Id, Oracle gives SELECT *
            // FROM dbo.Users WHERE Id = :Id, and SqlServer gives SELECT * FROM dbo.[Users] WHERE
            // Id = @Id.
            switch (GetDatabaseConnectionType(cn))
            {
                case DatabaseConnectionTypeEnum.CompactEdition:
                    // The schema marker is dropped together with its trailing dot, leaving the
                    // bare table name; a marker without the dot would stay in the text.
                    s = s.Replace("@@", "@").Replace("[", "").Replace("]", "").Replace("#_Schema_User_#.", "");
                    return s;
                case DatabaseConnectionTypeEnum.Oracle:
                    s = s.Replace("[", "");
                    s = s.Replace("]", "");
                    // Bind markers take a colon here, so @@Id becomes :Id, and the schema marker
                    // receives SchemaName after the brackets are gone.
                    return s.Replace("@@", ":").Replace("#_Schema_User_#", SchemaName);
                case DatabaseConnectionTypeEnum.SqlServer:
                    // Brackets stay, since they quote identifiers in T-SQL.
                    return s.Replace("@@", "@").Replace("#_Schema_User_#", SchemaName);
                default:
                    return s;
            }
        }

        /// <summary>
        /// Explicit values keep the numbers stable if members are reordered; SqlServer as 0 is what
        /// an unassigned field of this type holds.
        /// </summary>
        public enum DatabaseConnectionTypeEnum
        {
            SqlServer = 0,
            Oracle = 1,
            CompactEdition = 2
        }



    }

    /// <summary>
    /// Apart from the cached retry count it keeps no state; each call builds a fresh DbCommand on
    /// the connection it is given.
    /// </summary>
    public static class SqlCommandFactory
    {
        /// <summary>
        /// Null until RetryCount is first read; afterwards it holds the parsed setting.
        /// </summary>
        static long? _RetryCount = null;
        public static long RetryCount
        {
            get
            {
                // Parsed once and cached. DbTimeoutRetryCount=3 gives 3, a missing or empty key
                // gives 0, and a non-numeric value such as abc fails TryParse, leaving 0. A
                // negative value is stored as is, and GetDatabase then never retries.
                if (!_RetryCount.HasValue)
                {
                    var retStr = ConfigurationManager.AppSettings["DbTimeoutRetryCount"];
                    if (string.IsNullOrEmpty(retStr))
                        _RetryCount = 0; // no retry
                    else
                    {
                        long retCount = 0; 
                        long.TryParse(retStr, out retCount);
                        _RetryCount = retCount;
                    }
                }

                return _RetryCount.Value;
            }
        }

        /// <summary>
        /// Null becomes DBNull.Value so the result can go straight into a parameter Value; every
        /// other value passes through.
        /// </summary>
        public static object UseNullValue(object o)
        {
            if (o == null) return DBNull.Value;
            return o;
        }


        /// <summary>
        /// The connectionStrings entry and its factory are looked up again on every attempt, and a
        /// new connection object is created each time. The returned connection is open and belongs
        /// to the caller.
        /// </summary>
        public static DbConnection GetDatabase(string name)
        {
            long? retryCount = RetryCount;
            while (true)
            {
                var css = ConfigurationManager.ConnectionStrings[name];
                var db = DbProviderFactories.GetFactory(css.ProviderName).CreateConnection();
                db.ConnectionString = css.ConnectionString;

                try
                {
                    db.Open();
                }
                catch (Exception e)
                {
                    // Only a failure whose message contains the timed-out text is retried. With
                    // RetryCount 2 that allows up to three Open calls before the last exception is
                    // rethrown, and any other exception propagates at once.
                    if (retryCount > 0 && e.Message.Contains("Connection request timed out"))
                    {
                        retryCount--;
                        continue;  // try again
                    }

                    throw e;
                }
                return db;
            }
        }
        #region Returning JavaScript compliant objects: use with AngularJS, ExtJS, etc.
        /// <summary>
        /// Return and ExpandoObject which conforms to the column names of the first row of data and can be directly use if a JavaScript program.
        /// </summary>
        public static object ExecuteAsObject(DbConnection ctx, string sqlQuery, params DbParameter[] sqlParams)
        {
            // Both variables refer to one ExpandoObject; the dictionary view lets columns be added
            // by name at run time.
            dynamic dynamicObj = new ExpandoObject(); var dy = (IDictionary<string, object>)dynamicObj;
            var ds = GetDataSetCommand(ctx, sqlQuery, sqlParams);
            // Zero rows gives null rather than an empty object, so callers must test for null.
            if (ds.Tables[0].Rows.Count == 0)
                return null;
            // Only the first row is read and any further rows are ignored; SQL NULLs arrive as
            // DBNull.Value, not null.
            var columnNames = (from DataColumn dc in ds.Tables[0].Columns select dc.ColumnName).ToArray();
            foreach (var s in columnNames)
                dy.Add(s, ds.Tables[0].Rows[0][s]);
            return dynamicObj;
        }
        /// <summary>
        /// Return a List of ExpandoObject, one per row, whose members conform to the column names and can be directly used in a JavaScript program.
        /// </summary>
        public static object ExecuteAsObject(DbConnection ctx, DbTransaction dbtx, string sqlQuery, params DbParameter[] sqlParams)
        {
            // Unlike the overload without a transaction, this one returns a List<object> with one
            // ExpandoObject per row, boxed as object, and an empty list when no rows come back.
            List<object> o = new List<object>();
            var ds = GetDataSetCommand(ctx, dbtx, sqlQuery, sqlParams);
            if (ds.Tables[0].Rows.Count == 0)
                return new List<object>();
            var columnNames = (from DataColumn dc in ds.Tables[0].Columns select dc.ColumnName).ToArray();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // Each row gets its own ExpandoObject. Add would throw on a repeated key, but the
                // DataTable already refuses duplicate column names.
                IDictionary<string, object> dynamicObj = new ExpandoObject();
                foreach (var s in columnNames)
                    dynamicObj.Add(s, dr[s]);
                o.Add(dynamicObj);
            }
            return o;
       }
        /// <summary>
        /// Return and ExpandoObject which conforms to the column names of the first row of data and can be directly use if a JavaScript program.
        /// </summary>
        public static object ExecuteAsObjectSP(DbConnection ctx, string sqlQuery, params DbParameter[] sqlParams)
        {
            dynamic dynamicObj = new ExpandoObject(); var dy = (IDictionary<string, object>)dynamicObj;
            // Same shape as the single-row ExecuteAsObject, but sqlQuery is a stored procedure
            // name run as CommandType.StoredProcedure.
            var ds = GetDataSetStoredCommand(ctx, sqlQuery, sqlParams);
            if (ds.Tables[0].Rows.Count == 0)
                return null;
            var columnNames = (from DataColumn dc in ds.Tables[0].Columns select dc.ColumnName).ToArray();
            foreach (var s in columnNames)
                dy.Add(s, ds.Tables[0].Rows[0][s]);
            return dynamicObj;
        }
        /// <summary>
        /// Return a List of ExpandoObject, one per row, whose members conform to the column names and can be directly used in a JavaScript program.
        /// </summary>
        public static List<object> ExecuteAsObjectListSP(DbConnection ctx, string sqlQuery, params DbParameter[] sqlParams)
        {
            List<object> o = new List<object>();
            // One ExpandoObject per row of the procedure's first result set; no rows gives an
            // empty list, never null.
            var ds = GetDataSetStoredCommand(ctx, sqlQuery, sqlParams);
            if (ds.Tables[0].Rows.Count == 0)
                return new List<object>();
            var columnNames = (from DataColumn dc in ds.Tables[0].Columns select dc.ColumnName).ToArray();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                IDictionary<string, object> dynamicObj = new ExpandoObject();
                foreach (var s in columnNames)
                    dynamicObj.Add(s, dr[s]);
                o.Add(dynamicObj);
            }
            return o;
        }
        /// <summary>
        /// Return and List of ExpandoObject which conforms to the column names of the first row of data who's members can be directly used if a JavaScript program.
        /// </summary>
        public static List<object> ExecuteAsObjectList(DbConnection ctx, DbTransaction dbtx, string sqlQuery, params DbParameter[] sqlParams)
        {
            List<object> o = new List<object>();
            // Always a list, empty when nothing matches; the command runs inside dbtx.
            var ds = GetDataSetCommand(ctx, dbtx, sqlQuery, sqlParams);
            if (ds.Tables[0].Rows.Count == 0)
                return new List<object>();
            var columnNames = (from DataColumn dc in ds.Tables[0].Columns select dc.ColumnName).ToArray();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                IDictionary<string, object> dynamicObj = new ExpandoObject();
                foreach (var s in columnNames)
                    dynamicObj.Add(s, dr[s]);
                o.Add(dynamicObj);
            }
            return o;
        }
        /// <summary>
        /// Return and List of ExpandoObject which conforms to the column names of the first row of data who's members can be directly used if a JavaScript program.
        /// </summary>
        public static List<object> ExecuteAsObjectList(DbConnection ctx, string sqlQuery, params DbParameter[] sqlParams)
        {
            List<object> o = new List<object>();
            // Same as above without a transaction; unlike ExecuteAsObject, the list type is
            // declared in the signature.
            var ds = GetDataSetCommand(ctx, sqlQuery, sqlParams);
            if (ds.Tables[0].Rows.Count == 0)
                return new List<object>();
            var columnNames = (from DataColumn dc in ds.Tables[0].Columns select dc.ColumnName).ToArray();
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                IDictionary<string, object> dynamicObj = new ExpandoObject();
                foreach (var s in columnNames)
                    dynamicObj.Add(s, dr[s]);
                o.Add(dynamicObj);
            }
            return o;
        }
        #endregion
        /// <summary>
        /// Runs text SQL and returns a DataSet holding exactly one table, built from the first
        /// result set.
        /// </summary>
        public static DataSet GetDataSetCommand(DbConnection ctx, DbTransaction dbtx, string sqlQuery, params DbParameter[] sqlParams)
        {
            CheckConnection(ctx);
            DbCommand cmd = ctx.CreateCommand();
            // SqlClient refuses to run a command on a connection with an open local transaction
            // unless that transaction is set here; the overload without dbtx leaves it null.
            cmd.Transaction = dbtx;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = sqlQuery;
            cmd.Parameters.Clear();
            // A null array, such as an explicit null argument, adds no parameters; otherwise
            // parameters are attached in array order.
            if (sqlParams != null)
                foreach (DbParameter parm in sqlParams)
                    cmd.Parameters.Add(parm);
            return ExecuteDisconnectedReader(cmd);
        }

        /// <summary>
        /// When someone wants a complete data set, this is what they want. This is a disconnected object and can be used for anything.
        /// </summary>
        public static DataSet GetDataSetCommand(DbConnection ctx, string sqlQuery, params DbParameter[] sqlParams)
        {
            CheckConnection(ctx);
            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = sqlQuery;
            cmd.Parameters.Clear();
            if (sqlParams != null)
                foreach (DbParameter parm in sqlParams)
                    cmd.Parameters.Add(parm);
            return ExecuteDisconnectedReader(cmd);
        }

        /// <summary>
        /// Returns the first column of the first row. ADO.NET gives null when there are no rows and
        /// DBNull.Value when that cell is NULL, so callers must handle both.
        /// </summary>
        public static object ExecuteScalerCommand(DbConnection ctx, DbTransaction tx, string sqlCmd, params DbParameter[] sqlParams)
        {
            CheckConnection(ctx);

            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sqlCmd;
            cmd.CommandType = CommandType.Text;
            cmd.Transaction = tx;
            if (sqlParams != null)
                foreach (DbParameter parm in sqlParams)
                    cmd.Parameters.Add(parm);
            return cmd.ExecuteScalar();
        }
        public static object ExecuteScalerCommand(DbConnection ctx, string sqlCmd, params DbParameter[] sqlParams)
        {
            CheckConnection(ctx);

            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sqlCmd;
            cmd.CommandType = CommandType.Text;
            if (sqlParams != null)
                foreach (DbParameter parm in sqlParams)
                    cmd.Parameters.Add(parm);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery; SqlClient reports -1 for statements
        /// that change no rows, such as DDL.
        /// </summary>
        public static int ExecuteCommand(DbConnection ctx, DbTransaction tx, string sqlCmd, params DbParameter[] sqlParams)
        {
            CheckConnection(ctx);

            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sqlCmd;
            cmd.CommandType = CommandType.Text;
            cmd.Transaction = tx;
            if (sqlParams != null)
                foreach (DbParameter parm in sqlParams)
                    cmd.Parameters.Add(parm);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs a procedure by name and returns the ExecuteNonQuery count boxed as object, so
        /// callers cast to int. Output parameters passed in sqlParams are filled in on those same
        /// objects after execution.
        /// </summary>
        public static object ExecuteStoredCommand(DbConnection ctx, string storedProcName, DbParameter[] sqlParams)
        {
            CheckConnection(ctx);

            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = storedProcName;
            cmd.CommandType = CommandType.StoredProcedure;
            if (sqlParams != null)
            {
                cmd.Parameters.Clear();
                foreach (DbParameter parm in sqlParams)
                {
                    cmd.Parameters.Add(parm);
                }
            }
            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Transaction variant of the stored-procedure call above; tx must belong to ctx.
        /// </summary>
        public static object ExecuteStoredCommand(DbConnection ctx, DbTransaction tx, string storedProcName, DbParameter[] sqlParams)
        {
            CheckConnection(ctx);

            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = storedProcName;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Transaction = tx;
            if (sqlParams != null)
            {
                cmd.Parameters.Clear();
                foreach (DbParameter parm in sqlParams)
                {
                    cmd.Parameters.Add(parm);
                }
            }
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Non-transaction text variant; it returns the same affected-row count as the overload
        /// above.
        /// </summary>
        public static int ExecuteCommand(DbConnection ctx, string sqlCmd, params DbParameter[] sqlParams)
        {
            CheckConnection(ctx);

            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sqlCmd;
            cmd.CommandType = CommandType.Text;
            if (sqlParams != null)
                foreach (DbParameter parm in sqlParams)
                    cmd.Parameters.Add(parm);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Opens only when State is Closed; any other state, such as Open or Broken, is used as is.
        /// No method in this class closes the connection, so it stays open after each call.
        /// </summary>
        private static void CheckConnection(DbConnection ctx)
        {
            if (ctx.State == ConnectionState.Closed)
                ctx.Open();
        }

        /// <summary>
        /// Copies the reader's first result set into a new DataTable so the data outlives the
        /// reader; further result sets are not read. Column names and CLR types come from the
        /// reader, and two columns with the same name make Columns.Add throw.
        /// </summary>
        private static DataSet ExecuteDisconnectedReader(DbCommand cmd)
        {
            DbDataReader reader = cmd.ExecuteReader();

            // Create a new table make the columns match up
            // iterate the reader creating a collection of data values. 
            // Insert each row of data
            // Return a disconnected dataset
            DataTable dtResult = new DataTable();
            try
            {
                var fc = reader.FieldCount;
                for (int i = 0; i < fc; i++)
                {
                    dtResult.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                }

                // BeginLoadData suspends notifications, index upkeep and constraint checks during
                // the bulk load. Passing true to LoadDataRow marks each row Unchanged, so the
                // table has no pending changes.
                dtResult.BeginLoadData();
                // One buffer of FieldCount slots is refilled by GetValues for every row, with NULL
                // cells as DBNull.Value.
                var currentRes = new object[fc];

                while (reader.Read())
                {
                    reader.GetValues(currentRes);
                    dtResult.LoadDataRow(currentRes, true);
                }

                dtResult.EndLoadData();

                // Zero rows still yields a table with its columns, which the Rows.Count == 0
                // checks in the ExecuteAsObject methods rely on.
                return new DataSet() { Tables = { dtResult } };

            }
            finally
            {
                // Closing in finally frees the connection for the next command even when loading
                // throws; the connection itself stays open.
                reader.Close();
            }
        }

        /// <summary>
        /// Stored-procedure counterpart of GetDataSetCommand, with no transaction; sqlQuery holds
        /// the procedure name.
        /// </summary>
        public static DataSet GetDataSetStoredCommand(DbConnection ctx, string sqlQuery, params DbParameter[] sqlParams)
        {
            CheckConnection(ctx);
            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = sqlQuery;
            if (sqlParams != null)
                foreach (DbParameter parm in sqlParams)
                    cmd.Parameters.Add(parm);
            return  ExecuteDisconnectedReader(cmd);
        }
    }
    /// <summary>
    /// Maps rows to T and writes T entities through reflection. T needs a public parameterless
    /// constructor, because a fresh instance supplies the property list and each mapped row.
    /// </summary>
    public static class SqlCommandFactory<T> where T : new()
    {
        /// <summary>
        /// Runs the procedure and returns the ExecuteNonQuery count; no rows are mapped to T here.
        /// </summary>
        public static int ExecuteStoredCommand(DbConnection ctx, bool ignoreTypeMismatches, string sqlQuery, params DbParameter[] sqlparams)
        {
            CheckConnection(ctx);
            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sqlQuery;
            cmd.CommandType = System.Data.CommandType.StoredProcedure;
            if (sqlparams != null)
                foreach (DbParameter parm in sqlparams)
                    cmd.Parameters.Add(parm);
            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Text-SQL counterpart of the call above, also returning the affected-row count.
        /// </summary>
        public static int ExecuteQueryCommand(DbConnection ctx, bool ignoreTypeMismatches, string sqlQuery, params DbParameter[] sqlparams)
        {
            CheckConnection(ctx);
            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sqlQuery;
            cmd.CommandType = System.Data.CommandType.Text;
            if (sqlparams != null)
                foreach (DbParameter parm in sqlparams)
                    cmd.Parameters.Add(parm);
            return cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Maps the procedure's first result set to a List&lt;T&gt; through ExecuteCommand.
        /// </summary>
        public static List<T> ExecuteStoredQuery(DbConnection ctx, bool ignoreTypeMismatches, string sqlQuery, params DbParameter[] sqlparams)
        {
            CheckConnection(ctx);

            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sqlQuery;
            cmd.CommandType = CommandType.StoredProcedure;
            if (sqlparams != null)
                foreach (DbParameter parm in sqlparams)
                    cmd.Parameters.Add(parm);
            return ExecuteCommand(ignoreTypeMismatches, cmd);
        }

        /// <summary>
        /// Requires a public property named exactly Id, matched case-sensitively unlike in
        /// InsertEntity and UpdateEntity, and reports whether tableName holds a row with that key.
        /// </summary>
        public static bool EntityExists(DbConnection ctx, T entity, string tableName)
        {
            CheckConnection(ctx);

            // get entity properties
            T tDummy = new T();
            var id = tDummy.GetType().GetProperties().SingleOrDefault(a => a.Name == "Id");
            if (id == null)
                throw new DataMisalignedException("No [Id] property as a primary key...cannot insert");

            // Brackets quote the table name; the @Id marker is bound by a parameter named Id
            // without the prefix.
            string sql = string.Format("SELECT Id FROM [{0}] WHERE Id = @Id", tableName);
            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandType = CommandType.Text;
            DbParameter idParam = cmd.CreateParameter();
            idParam.ParameterName = "Id";
            // A null Id is sent as DBNull, and Id = NULL matches no row in SQL, so the method then
            // returns false.
            idParam.Value = id.GetValue(entity, null) ?? DBNull.Value;
            cmd.Parameters.Add(idParam);
            DbDataReader r = cmd.ExecuteReader();
            try
            {
                // Only whether a first row exists matters; finally closes the reader on either
                // path.
                if (r.Read())
                    return true;
                else return false;
            }
            finally
            {
                r.Close();
            }
        }

        /// <summary>
        /// Builds the INSERT from every non-virtual property whose value is non-null. Null-valued
        /// columns are left out of the statement, so the database supplies their default or NULL.
        /// </summary>
        public static void InsertEntity(DbConnection ctx, T entity, string tableName)
        {
            StringBuilder markers = new StringBuilder(), columns = new StringBuilder();
            bool foundId = false;
            CheckConnection(ctx);

            // get entity properties
            T tDummy = new T();
            var properties = tDummy.GetType().GetProperties();
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // Example: Id=7, Name=A and Note=null on table Users give INSERT INTO [Users] (Id,
            // Name) VALUES (@Id, @Name). Columns and markers grow in the same pass, so their
            // positions stay aligned.
            foreach (var p in properties)
            {
                if (!p.GetGetMethod().IsVirtual)
                {
                    var val = p.GetValue(entity, null);
                    if (val != null)
                    {
                        // Id is matched case-insensitively, and a null Id counts as missing. A
                        // non-nullable int Id is never null, so it is always sent, even as 0.
                        if (p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase)) foundId = true;
                        if (markers.Length > 0) markers.Append(", ");
                        if (columns.Length > 0) columns.Append(", ");
                        columns.Append(p.Name);
                        markers.AppendFormat("@{0}", p.Name);
                        // The property name serves as both the column name and the parameter name.
                        parameters[p.Name] = p.GetValue(entity, null);
                    }
                }
            }

            string sql = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", tableName, columns, markers);
            // The check comes after the text is built but before any command exists, so nothing is
            // sent when Id is missing.
            if (!foundId)
                throw new DataMisalignedException("No [Id] property as a primary key...cannot update");
            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandType = CommandType.Text;
            foreach (var p in parameters)
            {
                DbParameter dbParam = cmd.CreateParameter();
                dbParam.ParameterName = p.Key;
                dbParam.Value = p.Value;
                cmd.Parameters.Add(dbParam);
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Will fail if there is no 'Id', otherwise will attempt to update all properties
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="entity"></param>
        /// <param name="tableName"></param>
        public static void UpdateEntity(DbConnection ctx, T entity, string tableName)
        {
            CheckConnection(ctx);

            // get entity properties
            T tDummy = new T();
            string keyString = "", updateString = "";
            object keyValue = null;
            var properties = tDummy.GetType().GetProperties();
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // Example: Id=7, Name=B and Note=null on Users give UPDATE [Users] SET [Name] = @Name
            // WHERE [Id] = @Id. Note stays untouched because null-valued properties are skipped,
            // so this method cannot set a column to NULL.
            foreach (var p in properties)
            {
                if (!p.GetGetMethod().IsVirtual)
                {
                    if (p.GetValue(entity, null) != null)
                    {
                        // Only one key column is supported; a property named ID or id still
                        // produces the [Id] column and the Id parameter.
                        if (p.Name.Equals("Id", StringComparison.OrdinalIgnoreCase))  // key .. for now only 1
                        {
                            keyString = "WHERE [Id] = @Id";
                            keyValue = p.GetValue(entity, null);
                        }
                        else
                        {
                            if (updateString.Length > 0)
                                updateString += ", ";
                            parameters[p.Name] = p.GetValue(entity, null);
                            updateString += string.Format("[{0}] = @{0}", p.Name);
                        }
                    }
                }
            }

            // Thrown when T has no Id property or its value is null.
            if (string.IsNullOrEmpty(keyString))
                throw new DataMisalignedException("No [Id] property as a primary key...cannot update");

            // Rejects an entity whose only non-null property is Id, which would otherwise produce
            // an empty SET list.
            if (parameters.Count == 0)
                throw new DataMisalignedException("No updatable properties");

            string sql = string.Format("UPDATE [{0}] SET {1} {2}", tableName, updateString, keyString);
            // The #define TRACE at the top keeps this call compiled in, since Trace.WriteLine is
            // conditional on that symbol.
            Trace.WriteLine(sql);
            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandType = CommandType.Text;
            foreach (var p in parameters)
            {
                DbParameter dbParam = cmd.CreateParameter();
                dbParam.ParameterName = p.Key;
                dbParam.Value = p.Value;
                cmd.Parameters.Add(dbParam);
            }
            // The key parameter is added after the SET parameters; its name matches the @Id marker
            // in keyString.
            DbParameter keyParam = cmd.CreateParameter();
            keyParam.ParameterName = "Id";
            keyParam.Value = keyValue;
            cmd.Parameters.Add(keyParam);
            cmd.ExecuteNonQuery();
        }

        

        /// <summary>
        /// Maps the rows of a text query to new T objects; ignoreTypeMismatches decides whether a
        /// failed property assignment is skipped or aborts the call.
        /// </summary>
        public static List<T> ExecuteQuery(DbConnection ctx, bool ignoreTypeMismatches, string sqlQuery, params DbParameter[] sqlparams)
        {
            CheckConnection(ctx);

            DbCommand cmd = ctx.CreateCommand();
            cmd.CommandText = sqlQuery;
            cmd.CommandType = CommandType.Text;
            if (sqlparams != null)
                foreach (DbParameter parm in sqlparams)
                    cmd.Parameters.Add(parm);
            return ExecuteCommand(ignoreTypeMismatches, cmd);
        }
        /// <summary>
        /// Same as above with the command enlisted in tx.
        /// </summary>
        public static List<T> ExecuteQuery(DbConnection ctx, DbTransaction tx, bool ignoreTypeMismatches, string sqlQuery, params DbParameter[] sqlparams)
        {
            CheckConnection(ctx);

            DbCommand cmd = ctx.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sqlQuery;
            cmd.CommandType = CommandType.Text;
            if (sqlparams != null)
                foreach (DbParameter parm in sqlparams)
                    cmd.Parameters.Add(parm);
            return ExecuteCommand(ignoreTypeMismatches, cmd);
        }
        private static void CheckConnection(DbConnection ctx)
        {
            if (ctx.State == ConnectionState.Closed)
                ctx.Open();
        }

        /// <summary>
        /// Reads only the first result set and builds one new T per row, setting just the
        /// properties that match a column.
        /// </summary>
        private static List<T> ExecuteCommand(bool ignoreTypeMismatches, DbCommand cmd)
        {
            // get an instance of T to map its properties
            T tDummy = new T();
            var properties = tDummy.GetType().GetProperties();
            DbDataReader r = cmd.ExecuteReader();
            try
            {
                // cache reader index by column name for faster performance.
                Dictionary<string, int> readerColumns = new Dictionary<string, int>();
                // Names are lower-cased so matching ignores case, and on a repeated name the first
                // column wins. For example, columns ID and Name give id at 0 and name at 1.
                for (int i = 0; i < r.FieldCount; i++)
                    if (!readerColumns.ContainsKey(r.GetName(i).ToLower()))
                        readerColumns.Add(r.GetName(i).ToLower(), i);

                // get a map of the properties to match the column indexes
                Dictionary<int, PropertyInfo> matchColumns = new Dictionary<int, PropertyInfo>();
                // Each public property whose lower-cased name has a column is keyed by that
                // column's index, and unmatched properties keep their defaults. Two properties
                // differing only in case would hit one index and make Add throw.
                foreach (var p in properties)
                    if (readerColumns.ContainsKey(p.Name.ToLower()))
                        matchColumns.Add(readerColumns[p.Name.ToLower()], p);

                // get a list of mapped properties
                List<T> result = new List<T>();
                while (r.Read())
                {
                    // create an instance of T that we will populate and return
                    T tThis = new T();
                    // address each property, see if the column returned includes
                    // the property, and if so, set values based on reader column
                    foreach (var p in matchColumns)
                    {
                        // NULL cells are skipped, leaving the property at the value new T gave it.
                        if (!r.IsDBNull(p.Key))
                        {
                            // When ignoreTypeMismatches is false, a value whose type does not fit
                            // the property makes SetValue throw and ends the whole call; finally
                            // still closes the reader.
                            if (ignoreTypeMismatches)
                            {
                                try
                                {
                                    // Decimal cells go through ConvertDecimal first, so 12m
                                    // becomes 12 for an int property. Any assignment failure is
                                    // traced, and only that property is skipped.
                                    if (r[p.Key].GetType().Name == "Decimal")
                                        p.Value.SetValue(tThis, ConvertDecimal(r[p.Key], p.Value.PropertyType), null);
                                    else
                                        p.Value.SetValue(tThis, r[p.Key], null);
                                }
                                catch (Exception e) { Trace.WriteLine(string.Format("SetValue: {0} {1}", e.Source, e.Message)); }
                            }
                            else
                                p.Value.SetValue(tThis, r[p.Key], null);
                        }
                    }
                    // Each row is added even when none of its properties could be set.
                    result.Add(tThis);
                }
                return result;
            }
            finally
            {
                r.Close();
            }
        }

        /// <summary>
        /// Chooses the conversion by the target type's name. Convert.ToInt32 rounds half to even,
        /// so 12.5m gives 12 and 13.5m gives 14, and values out of range throw OverflowException.
        /// </summary>
        public static object ConvertDecimal(object p, Type type)
        {
            string aType = type.Name;
            // Nullable<T>'s Name is Nullable`1, so the underlying type's name is used instead,
            // mapping int? to Int32.
            if (type.Name.StartsWith("Nullable"))
                aType = Nullable.GetUnderlyingType(type).Name;
            switch (aType)
            {
                case "Decimal": return p;
                case "Int64": return Convert.ToInt64(p);
                case "Int32": return Convert.ToInt32(p);
                case "Int16": return Convert.ToInt16(p);
                case "UInt64": return Convert.ToUInt64(p);
                case "UInt32": return Convert.ToUInt32(p);
                case "UInt16": return Convert.ToUInt16(p);
                case "Single": return Convert.ToSingle(p);
                case "Double": return Convert.ToDouble(p);
            }
            // An unlisted target type, such as string, gets the decimal back unchanged.
            return p;
        }
    }
}
