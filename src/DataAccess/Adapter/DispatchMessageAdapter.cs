/*
 * Data access for a message queue kept in the DispatchMessage table, plus the Package and
 * DispatchMessageType tables. Each database call opens its own connection through
 * SqlCommandFactory.GetDatabase("AiDb"). Its SQL, which holds the [#_Schema_User_#] token and @@
 * markers, goes through DbHelper.ParseParameters and is run by SqlCommandFactory, so calls share
 * no connection or transaction. Messages move through string statuses: GetNewMessages claims
 * NotProcessed rows by setting Processing, and Save writes progress back. The acknowledge methods
 * set CompleteAck or FailedAck and may notify AckManager, while Recover and ResetLocked put
 * interrupted or cancelled rows back to NotProcessed. The other methods read, search, count,
 * cancel, resend, bulk-change and purge rows.
 */
namespace RENRITIA.Library.DataAccess.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;
    using System.Configuration;
    using System.Linq;    
    using System.Text;
    using BitFactory.Logging;
    using RENRITIA.Library.Domain;
    using RENRITIA.Library.Scripting;

    using Newtonsoft.Json;
    
    /// <summary>
    /// Custom adapter methods required by Dispatch Manager
    /// </summary>
    public static class DispatchMessageAdapter
    {
        /// <summary>
        /// tag logs with this name
        /// </summary>
        private const string LogCategory = "DispatchMessageAdapter";


        /// <summary>
        /// Get message summary
        /// </summary>
        /// <returns></returns>
        public static ServiceStatus GetSummary()
        {
            // Counts per status from the last 24 hours are folded into this object. If the query
            // returns no rows, it is handed back just as it was built.
            var rtnStatus = new ServiceStatus();

            ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString.ToString();
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                // Groups messages created since the start date by Status, giving one
                // (MessageCount, Status) row for each status present. Statuses with no rows in the
                // window do not appear at all.
                var sql = DbHelper.ParseParameters(
                @"select COUNT(*) as MessageCount,
                                Status
                                from [#_Schema_User_#].dispatchmessage
                                where CreateTime >= @@startDate
                                group by status",
                conn);

                var parms = new List<DbParameter>();
                // The window is the 24 hours before now in UTC, a rolling day rather than the
                // calendar day.
                var date = DateTime.UtcNow.AddDays(-1);
                parms.Add(DbHelper.GetParameter(conn, "startDate", date));
                var results = SqlCommandFactory<MessageStatus>.ExecuteQuery(conn, true, sql, parms.ToArray());
                
                if (results.Count == 0)
                    return rtnStatus;

                // calc
                rtnStatus.TodayMessageCount = results.Sum(s => s.MessageCount);
                // Sums across statuses, with Failed, FailedAck and Cancelled counting as errors.
                // For example, rows NotProcessed=3, Failed=2, Cancelled=1 and CompleteAck=5 give
                // TodayMessageCount 11 and TodayErrorCount 3.
                rtnStatus.TodayErrorCount = results.Where(a => ((a.Status == "Failed") || (a.Status == "FailedAck") || (a.Status == "Cancelled"))).Sum(s => s.MessageCount);
                // Active means waiting or in flight: NotProcessed, Redo, Executing, Blocking or
                // Processing. With the example above, ActiveMessages is 3. PendingAck is counted
                // separately on the next line, and a status named in none of these lists, such as
                // CompleteAck, only adds to the total.
                rtnStatus.ActiveMessages = results.Where(a => ((a.Status == "NotProcessed" ) || (a.Status == "Redo") || (a.Status == "Executing") || (a.Status == "Blocking") || (a.Status == "Processing"))).Sum(s => s.MessageCount);
                rtnStatus.PendingAckCount = results.Where(a => a.Status == "PendingAck").Sum(m => m.MessageCount);
            }

            return rtnStatus;
        }



        /// <summary>
        /// Delete package pointer from dispatch type
        /// </summary>
        /// <param name="p"></param>
        public static void DeletePackage(Package p)
        {
            // Runs two statements on one connection with no transaction. First every
            // DispatchMessageType that points at the package has its PackageId cleared, then the
            // Package row is deleted, so afterwards no type refers to the removed Id. If the
            // delete fails, the types stay unlinked.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters("UPDATE [#_Schema_User_#].[DispatchMessageType] SET [PackageId] = NULL WHERE [PackageId] = @@packageId", conn);

                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "packageId", p.Id));

                SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());

                parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "packageId", p.Id));
                sql = DbHelper.ParseParameters("DELETE FROM [#_Schema_User_#].[Package] WHERE [Id] = @@packageId", conn);
                SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());
            }

        }


        /// <summary>
        /// Get all packages
        /// </summary>
        /// <returns></returns>
        public static List<Package> GetPackages()
        {
            // Returns every package as Id and Name, sorted by name; an empty table gives an empty
            // list. The query takes no parameters, so an empty array is passed.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql =
                                DbHelper.ParseParameters(@"SELECT ID, Name FROM [#_Schema_User_#].[Package] ORDER BY [Name]", conn);
                var parms = new List<DbParameter>();

                return SqlCommandFactory<Package>.ExecuteQuery(conn, true, sql, parms.ToArray());
            }
        }


        /// <summary>
        /// Get new message in the queue
        /// </summary>
        /// <returns></returns>
        public static List<DispatchMessage> GetNewMessages(bool includePendingAck = false)
        {
            // Claims work for the dispatcher. Reads waiting messages whose DoNotProcessUntil has
            // passed or is null, marks the NotProcessed ones as Processing in one transaction, and
            // returns at most 500 of them. Redo rows are returned but keep their stored status.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var parms = new List<DbParameter>();
                var dbType = DbHelper.GetDatabaseConnectionType(conn);

                string querySql = null;
                // Status literals that string.Format places in the {0} slot of each query. With
                // includePendingAck the filter becomes NotProcessed, Redo or PendingAck.
                string statusClause = "'NotProcessed', 'Redo'";
                if (includePendingAck)
                {
                    statusClause = "'NotProcessed', 'Redo', 'PendingAck'"; 
                }


                // Each provider gets its own SQL because the row limit and the time test differ.
                // Oracle compares against the database clock in GMT and caps with ROWNUM < 500, at
                // most 499 rows. CompactEdition has no cap in SQL. Every other type uses TOP 500
                // and a UTC time taken from this process.
                switch (dbType)
                {


                    case DbHelper.DatabaseConnectionTypeEnum.Oracle:
                        // NVL treats a null DoNotProcessUntil as one day before SYSDATE, so rows
                        // without a delay always pass the time test.
                        string oracleSql = @"SELECT [Id]
                              ,[CreateTime]
                              ,[Name]
                              ,[Source]
                              ,[Data]
                              ,[UserDefinedKey]
                              ,[Status]
                              ,[ProcessedTime]
                              ,[Errors]
                              ,[DoNotProcessUntil]
                              ,[Arguments]
                          FROM [#_Schema_User_#].[DispatchMessage]
                          WHERE [Status] in ({0}) and
                              NVL(DoNotProcessUntil, SYSDATE-1) <= (systimestamp at time zone 'GMT' + 0) and
                              ROWNUM < 500 
                          ORDER BY [Id]";

                        // The status list is formatted in before ParseParameters sees the text. No
                        // date parameter is added, because the time comes from systimestamp.
                        querySql = DbHelper.ParseParameters(string.Format(oracleSql, statusClause), conn);
                        break;

                    case DbHelper.DatabaseConnectionTypeEnum.CompactEdition:

                        string compactSql = @"SELECT [Id]
                              ,[CreateTime]
                              ,[Name]
                              ,[Source]
                              ,[Data]
                              ,[UserDefinedKey]
                              ,[Status]
                              ,[ProcessedTime]
                              ,[Errors]
                              ,[DoNotProcessUntil]
                              ,[Arguments]
                          FROM [#_Schema_User_#].[DispatchMessage]
                          WHERE [Status] IN ({0}) and 
                                ([DoNotProcessUntil] <= @@utcDate OR [DoNotProcessUntil] IS NULL) 
                          ORDER BY [Id]";

                        querySql = DbHelper.ParseParameters(string.Format(compactSql, statusClause), conn);
                        // The cut-off is this process's current UTC time, and the test is <=, so a
                        // DoNotProcessUntil equal to it also qualifies.
                        parms.Add(DbHelper.GetParameter(conn, "utcDate", DateTime.UtcNow));
                        break;

                    default:

                        string defaultSql = 
                        @"SELECT TOP 500 [Id]
                              ,[CreateTime]
                              ,[Name]
                              ,[Source]
                              ,[Data]
                              ,[UserDefinedKey]
                              ,[Status]
                              ,[ProcessedTime]
                              ,[Errors]
                              ,[DoNotProcessUntil]
                              ,[Arguments]
                          FROM [#_Schema_User_#].[DispatchMessage]
                          WHERE [Status] IN ({0}) and 
                                (DoNotProcessUntil <= @@utcDate OR DoNotProcessUntil IS NULL)
                          ORDER BY [Id]";


                        querySql = DbHelper.ParseParameters(string.Format(defaultSql, statusClause), conn);
                        parms.Add(DbHelper.GetParameter(conn, "utcDate", DateTime.UtcNow));
                        break;
                }


                // Rows come back ordered by Id, oldest first.
                List<DispatchMessage> vars = SqlCommandFactory<DispatchMessage>.ExecuteQuery(conn, true, querySql, parms.ToArray());
                // Nothing is due, so the empty list is returned without logging or opening a
                // transaction.
                if (vars.Count == 0)
                {
                    return vars;
                }

                              

                ConfigLogger.Instance.LogDebug(LogCategory, string.Format("Found: {0} dispatch messages required to be processed" , vars.Count));

                // Template for the claim; its {0} slot receives the comma-separated Ids built in
                // the loop below.
                string update = DbHelper.ParseParameters(
                                @"UPDATE [#_Schema_User_#].[DispatchMessage]
                           SET [Status] = 'Processing'
                         WHERE [ID] IN ({0})",
                                conn);

                // The claim update runs inside this transaction. Commit is called even when no Id
                // was collected.
                var trans = conn.BeginTransaction();
                var ids = new StringBuilder();

                
                // Caps the batch at 500, which matters for the CompactEdition query because it has
                // no limit in SQL. Take keeps the first 500 in Id order.
                if (vars.Count > 500)
                {
                    // only allow 500 messages
                    vars = vars.Take(500).ToList();
                }

                // Iterates over a ToArray copy, so vars.Remove below can drop items without
                // breaking the enumeration. Example: rows 5 NotProcessed, 6 Redo and 7
                // NotProcessed give ids "5,7". Rows 5 and 7 are returned with Status Processing,
                // while 6 stays Redo both in memory and in the table.
                foreach (DispatchMessage dm in vars.ToArray())
                {
                    // Only NotProcessed rows are claimed. Redo and PendingAck rows are never
                    // written back by this method.
                    if (dm.Status == "NotProcessed")
                    {
                        if (ids.Length > 0)
                        {
                            ids.Append(",");
                        }


                        ids.Append(dm.Id.ToString());
                        dm.Status = "Processing";
                    }
                    else if (dm.Status == "PendingAck")
                    {
                        // remove 
                        if (string.IsNullOrEmpty(dm.GetArguments().TargetQueueName))
                        {
                            // A PendingAck message whose arguments carry no TargetQueueName is
                            // dropped from the returned list but left unchanged in the table.
                            vars.Remove(dm); 
                        }
                    }
                }


                // The update is skipped when no NotProcessed row was found, since an empty IN ()
                // list is not valid SQL.
                if (ids.Length > 0)
                {
                    // The Ids are numeric values read from the table and formatted into the
                    // statement, and the command joins the open transaction.
                    SqlCommandFactory.ExecuteCommand(conn, trans, string.Format(update, ids.ToString()), null);
                }

                trans.Commit();

                // The connection is closed explicitly before returning; the using block still
                // disposes it afterwards.
                conn.Close();

                // The caller gets the batch with claimed rows already showing Processing in
                // memory, matching what the transaction wrote.
                return vars;
            }
        }

        /// <summary>
        /// Delete a message from the queue
        /// </summary>
        /// <param name="id"></param>
        public static void Delete(long id)
        {
            // Deletes the message with this Id; an Id with no matching row affects no rows.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"DELETE [#_Schema_User_#].[DispatchMessage] WHERE [Id] = @@Id", conn);
                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "Id", id));
                SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());
            }
        }

        /// <summary>
        /// Update package name
        /// </summary>
        /// <param name="p"></param>
        public static void SetPackage(Package p)
        {
            // Renames the package with p.Id to p.Name; no other column changes.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"UPDATE [#_Schema_User_#].[Package] SET [name] = @@name where ID = @@Id", conn);
                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "Name", p.Name));
                parms.Add(DbHelper.GetParameter(conn, "Id", p.Id));
                SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());
            }

        }

        /// <summary>
        /// Create an entry in the Package table
        /// </summary>
        /// <param name="enteredText"></param>
        /// <returns></returns>
        public static Package CreatePackage(string enteredText)
        {
            // Inserts the name, then reads the row back by that name to learn the Id the database
            // assigned. The select has no ORDER BY, so if several packages share the name, which
            // one FirstOrDefault returns is not fixed. If no row is found, the result is null.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters("INSERT INTO [#_Schema_User_#].[Package] (Name) VALUES ( @@name )", conn);

                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "name", enteredText));
                SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());

                // select 
                sql = DbHelper.ParseParameters("SELECT [Id], [Name] FROM [#_Schema_User_#].[Package] WHERE Name = @@name", conn);
                parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "name", enteredText));
                return SqlCommandFactory<Package>.ExecuteQuery(conn, true, sql, parms.ToArray()).FirstOrDefault();
            }
        }


        /// <summary>
        /// Save or Update, notice the id == 0 to determine which to use.
        /// </summary>
        /// <param name="createTime"></param>
        /// <param name="v"></param>
        public static void Save(DispatchMessage v, DateTime? createTime = null)
        {
            // The Id chooses the path: nonzero updates the existing row, zero inserts a new one.
            // On insert the database assigns the Id, which is not read back into v.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                if (v.Id != 0)
                {
                    // update
                    var sql = DbHelper.ParseParameters(
                        @"UPDATE  [#_Schema_User_#].[DispatchMessage]
                            SET [ProcessedTime] = @@ProcessedTime
                                ,[DoNotProcessUntil] = @@DoNotProcessUntil
                                ,[Errors] = @@Errors
                                ,[Status] = @@Status
                                ,[UserDefinedKey] = @@UserDefinedKey
                                ,[Arguments] = @@Arguments
                            WHERE [Id] = @@Id",
                                        conn);


                    // The update rewrites only the processing fields; Name, Source, Data and
                    // CreateTime keep the values from the insert.
                    var parms = new List<DbParameter>();
                    if (v.ProcessedTime != null)
                    {
                        parms.Add(DbHelper.GetParameter(conn, "ProcessedTime", v.ProcessedTime.Value));
                    }
                    else
                    {
                        parms.Add(DbHelper.GetParameter(conn, "ProcessedTime", DBNull.Value));
                    }

                    // Setting DbType to DateTime after the parameter is added gives the DBNull
                    // case a column type too. A null ProcessedTime is therefore still sent as a
                    // typed date.
                    parms[parms.Count - 1].DbType = System.Data.DbType.DateTime;

                    if (v.DoNotProcessUntil != null)
                    {
                        parms.Add(DbHelper.GetParameter(conn, "DoNotProcessUntil", v.DoNotProcessUntil.Value));
                    }
                    else
                    {
                        parms.Add(DbHelper.GetParameter(conn, "DoNotProcessUntil", DBNull.Value));
                    }

                    // DoNotProcessUntil gets the same DateTime typing, whether it holds a value or
                    // DBNull.
                    parms[parms.Count - 1].DbType = System.Data.DbType.DateTime;




                    // Errors goes through DbHelper.AsNullable, while Status is sent exactly as
                    // given.
                    parms.Add(DbHelper.GetParameter(conn, "Errors", DbHelper.AsNullable(v.Errors)));
                    parms.Add(DbHelper.GetParameter(conn, "Status", v.Status));
                    // A null or empty UserDefinedKey is stored as NULL, so this method never
                    // writes an empty key.
                    if (string.IsNullOrEmpty(v.UserDefinedKey))
                    {
                        parms.Add(DbHelper.GetParameter(conn, "UserDefinedKey", DBNull.Value));
                    }
                    else
                    {
                        parms.Add(DbHelper.GetParameter(conn, "UserDefinedKey", v.UserDefinedKey));
                    }


                    // Arguments is the text that ResetLocked searches with LIKE. It is likewise
                    // stored as NULL when empty.
                    if (string.IsNullOrEmpty(v.Arguments))
                    {
                        parms.Add(DbHelper.GetParameter(conn, "arguments", DBNull.Value));
                    }
                    else
                    {
                        parms.Add(DbHelper.GetParameter(conn, "arguments", v.Arguments));
                    }

                    parms.Add(DbHelper.GetParameter(conn, "Id", v.Id));
                    SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());
                }
                else
                {

                  
                    // it an insert
                    var insertSql = DbHelper.ParseParameters(@"INSERT INTO [#_Schema_User_#].[DispatchMessage] 
                                     ([CreateTime]
                                               ,[Name]
                                               ,[Source]
                                               ,[Data]
                                               ,[UserDefinedKey]
                                               ,[Status]
                                               ,[ProcessedTime]
                                               ,[Errors]                        
                                               ,[DoNotProcessUntil]
                                               ,[Arguments]
                                    ) VALUES
                                     (@@createTime, @@name, @@source, @@data, @@userDefinedKey, @@status, NULL, NULL, @@DoNotProcessUntil, @@arguments)",
                                     conn);

                    // The insert writes ProcessedTime and Errors as NULL literals, so any values
                    // already set on v for them are not stored.
                    var parms = new List<DbParameter>();
                    // A caller can pass createTime to set the creation time. Without it, the row
                    // is stamped with the current UTC time.
                    if (createTime.HasValue)
                    {
                        parms.Add(DbHelper.GetParameter(conn, "createTime", createTime.Value));
                    }
                    else
                    {
                        parms.Add(DbHelper.GetParameter(conn, "createTime", DateTime.UtcNow));
                    }

                    parms.Add(DbHelper.GetParameter(conn, "name", v.Name));
                    parms.Add(DbHelper.GetParameter(conn, "source", v.Source));
                    parms.Add(DbHelper.GetParameter(conn, "data", v.Data));
                    if (string.IsNullOrEmpty(v.UserDefinedKey))
                    {
                        parms.Add(DbHelper.GetParameter(conn, "userDefinedKey", DBNull.Value));
                    }
                    else
                    {
                        parms.Add(DbHelper.GetParameter(conn, "userDefinedKey", v.UserDefinedKey));
                    }

                    parms.Add(DbHelper.GetParameter(conn, "status", v.Status));


                    if (v.DoNotProcessUntil != null)
                    {
                        parms.Add(DbHelper.GetParameter(conn, "DoNotProcessUntil", v.DoNotProcessUntil.Value));
                    }
                    else
                    {
                        parms.Add(DbHelper.GetParameter(conn, "DoNotProcessUntil", DBNull.Value));
                    }

                    // Applies DateTime typing to DoNotProcessUntil, the last parameter added at
                    // this point.
                    parms[parms.Count - 1].DbType = System.Data.DbType.DateTime;



                    if (string.IsNullOrEmpty(v.Arguments))
                    {
                        parms.Add(DbHelper.GetParameter(conn, "arguments", DBNull.Value));
                    }
                    else
                    {
                        parms.Add(DbHelper.GetParameter(conn, "arguments", v.Arguments));
                    }

                    // The insert does not return the new Id. A caller that needs the row must look
                    // it up, for example by UserDefinedKey with Get.
                    SqlCommandFactory.ExecuteCommand(conn, insertSql, parms.ToArray());
                }
            }
        }

        /// <summary>
        /// Return a comma delimited string
        /// </summary>
        /// <param name="idList"></param>
        /// <returns></returns>
        private static string GetAsCommaString(List<long> idList)
        {
            // Joins Ids with commas and no spaces; e.g. [3, 9, 12] gives "3,9,12", and an empty
            // list gives an empty string. A comma is added only once the builder already holds
            // text, so the result never starts with one.
            var rtnVal = new StringBuilder();

            for (var x = 0; x < idList.Count; x++)
            {
                if (rtnVal.Length > 0)
                    rtnVal.Append(",");
                rtnVal.Append(idList[x]);
            }

            return rtnVal.ToString();
        }


        /// <summary>
        /// Bulk update the selected messages
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="address"></param>
        public static void SetMessageList(ResetMessageList msg, string address)
        {
            // Applies one change to every Id in msg.IdList with a single statement. The status
            // value "Delete" removes the rows; any other value becomes their new Status.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                string sql;

                var parms = new List<DbParameter>();

                if(msg.Status == "Delete")
                {
                    // The Ids are formatted into the IN list by GetAsCommaString. The delete needs
                    // no parameters, so parms stays empty.
                    sql =
                    DbHelper.ParseParameters(
                        string.Format(
@"DELETE [#_Schema_User_#].[DispatchMessage]                      
                   WHERE [Id] IN ({0})",
                            GetAsCommaString(msg.IdList)), conn);
                }
                else
                {
                    sql = 
                    DbHelper.ParseParameters(
                        string.Format(
@"UPDATE [#_Schema_User_#].[DispatchMessage] 
                     SET [Status] = @@msgStatus
                   WHERE [Id] IN ({0})",
                        GetAsCommaString(msg.IdList)), conn);

                    // Only the status travels as a parameter. For example, Status "Redo" with Ids
                    // [4, 8] sets Status to Redo WHERE Id IN (4,8).
                    parms.Add(DbHelper.GetParameter(conn, "msgStatus", msg.Status));
                }


                SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());                

            }
        }

        /// <summary>
        /// Used when dispatch manager starts to reset locked messages with cancelled state
        /// </summary>
        /// <returns></returns>
        public static void ResetLocked(string queueName)
        {
            // Builds a LIKE pattern that matches the queue name as it appears in the Arguments
            // text; queueName "orders" gives %"TargetQueueName":"orders"%. It matches only when
            // the stored text has no spaces around the colon.
            var argument = string.Format("%\"TargetQueueName\":\"{0}\"%", queueName);
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                // Only Cancelled rows bound to this queue go back to NotProcessed, where
                // GetNewMessages will pick them up again. Rows for other queues are untouched.
                var sql = DbHelper.ParseParameters(
                    @"UPDATE [#_Schema_User_#].[DispatchMessage] 
                     SET [Status] = 'NotProcessed'
                   WHERE [Status] = 'Cancelled' AND [Arguments] LIKE @@argument", conn);


                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "argument", argument));

                // The value returned by ExecuteCommand is logged as the number of messages reset.
                var rowsAffected = SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());
                ConfigLogger.Instance.LogInfo(LogCategory, string.Format("Reset {0} messages from Cancelled", rowsAffected));
            }
        }

        /// <summary>
        /// Reset messages that were interrupted by a crash or manually stopped
        /// </summary>
        public static void Recover(bool abortExecutingMessages)
        {                        
            // Runs two updates in order on one connection, with no transaction. First, Executing
            // rows become Aborted when abortExecutingMessages is true, otherwise NotProcessed, and
            // get an explanatory Errors text. Then Processing and Blocking rows always go back to
            // NotProcessed; these include batches GetNewMessages claimed but never ran.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                // The chosen literal is formatted into the SQL. It is always one of these two
                // fixed strings, never caller text.
                string abortOrReset = abortExecutingMessages? "Aborted" : "NotProcessed";

                var sql = DbHelper.ParseParameters(
                    string.Format(
                    @"UPDATE [#_Schema_User_#].[DispatchMessage] 
                                   SET [Status] = '{0}',
                                       [Errors] = 'Messages found executing when dispatch manager started' 
                                 WHERE [Status] = 'Executing'", 
                    abortOrReset), conn);

                // The statement takes no parameters, so null is passed.
                SqlCommandFactory.ExecuteCommand(conn, sql, null);

                sql = 
                    DbHelper.ParseParameters(
                    @"UPDATE [#_Schema_User_#].[DispatchMessage] 
                                   SET [Status] = 'NotProcessed', 
                                       [Errors] = 'Message found pending...reset to NotProcessed'
                                 WHERE [Status] in ('Processing', 'Blocking')", 
                    conn);
                SqlCommandFactory.ExecuteCommand(conn, sql, null);
            }
        }


        /// <summary>
        /// Get
        /// </summary>
        /// <param name="userDefinedKey"></param>
        /// <returns></returns>
        public static DispatchMessage Get(string userDefinedKey)
        {
            ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString.ToString();
            // Looks up a message by UserDefinedKey and returns the first row, or null if none
            // matches. The query has no ORDER BY, so if several rows share the key, which one
            // comes first is not fixed.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(
                    @"SELECT [Id]
                              ,[CreateTime]
                              ,[Name]
                              ,[Source]
                              ,[Data]
                              ,[Status]
                              ,[UserDefinedKey]
                              ,[ProcessedTime]
                              ,[Errors]
                              ,[DoNotProcessUntil]
                              ,[Arguments]
                          FROM [#_Schema_User_#].[DispatchMessage]
                          WHERE [UserDefinedKey] = @@userDefinedKey",
                              conn);

                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "UserDefinedKey", userDefinedKey));
                List<DispatchMessage> results = SqlCommandFactory<DispatchMessage>.ExecuteQuery(conn, true, sql, parms.ToArray());

                return results.FirstOrDefault();
            }
        }


        /// <summary>
        /// Get items in the list
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public static List<DispatchMessage> Get(long[] ids)
        {            
            // Builds the Id list separated by ", "; e.g. {2, 5} gives "2, 5". The list is
            // formatted into the IN clause, so the query runs with no parameters. The result holds
            // only Ids that exist, in whatever order the database returns them.
            string idList = "";

            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                 
                for(var x = 0; x < ids.Length; x++)
                {
                    if (idList.Length > 0) {
                        idList += ", ";
                    }

                    idList += ids[x].ToString();
                }
                

                var sql = DbHelper.ParseParameters(
                    string.Format(
                    @"SELECT [Id]
                              ,[CreateTime]
                              ,[Name]
                              ,[Source]
                              ,[Data]
                              ,[Status]
                              ,[UserDefinedKey]
                              ,[ProcessedTime]
                              ,[Errors]
                              ,[DoNotProcessUntil]
                              ,[Arguments]
                          FROM [#_Schema_User_#].[DispatchMessage]
                          WHERE [Id] IN ({0})", 
                          idList),
                              conn);
                var results = SqlCommandFactory<DispatchMessage>.ExecuteQuery(conn, true, sql, null);

                return results;
            }
        }

        /// <summary>
        /// Get based on id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static DispatchMessage Get(long id)
        {
            ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString.ToString();
            // Returns the message with this Id, or null. Cancel and Resend use that null to report
            // a missing message.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(
                    @"SELECT [Id]
                              ,[CreateTime]
                              ,[Name]
                              ,[Source]
                              ,[Data]
                              ,[Status]
                              ,[UserDefinedKey]
                              ,[ProcessedTime]
                              ,[Errors]
                              ,[DoNotProcessUntil]
                              ,[Arguments]
                          FROM [#_Schema_User_#].[DispatchMessage]
                          WHERE [Id] = @@Id",
                              conn);

                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "Id", id));

                List<DispatchMessage> results = SqlCommandFactory<DispatchMessage>.ExecuteQuery(conn, true, sql, parms.ToArray());

                return results.FirstOrDefault();
            }
        }

        /// <summary>
        /// The API will update based on the userDefinedKey supplied by the client
        /// </summary>
        /// <param name="userDefinedKey"></param>
        /// <param name="errorMessage"></param>
        internal static DispatchMessage AcknowledgeMessageWithFailure(string userDefinedKey, string errorMessage)
        {
            ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString.ToString();
            // Marks every message with this key as FailedAck and stores the error text and the UTC
            // processing time. The message is then read back through Get on a new connection,
            // after the update has run.
            var status = "FailedAck";
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql =
                    DbHelper.ParseParameters(
                    @"UPDATE [#_Schema_User_#].[DispatchMessage] 
                             SET [Status] = @@statusField, [Errors] =  @@errorMessage , [ProcessedTime] = @@processedTime
                           WHERE [UserDefinedKey] = @@userDefinedKey",
                              conn);

                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "statusField", status));
                parms.Add(DbHelper.GetParameter(conn, "errorMessage", errorMessage));
                parms.Add(DbHelper.GetParameter(conn, "processedTime", DateTime.UtcNow));

                parms.Add(DbHelper.GetParameter(conn, "userDefinedKey", userDefinedKey));
                SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());                
            }

            // get the message status
            var message = DispatchMessageAdapter.Get(userDefinedKey);
            // Only messages whose arguments name a TargetQueueName are reported to AckManager with
            // the new status. A key with no row returns null and skips the notification.
            if(message != null && !string.IsNullOrEmpty(message.GetArguments().TargetQueueName))
            {                
                AckManager.Set(message.Id, status);
            }

            return message;
        }


        /// <summary>
        /// The API will update based on the userDefinedKey supplied by the client
        /// </summary>
        /// <param name="userDefinedKey"></param>
        public static DispatchMessage AcknowledgeMessage(string userDefinedKey)
        {
            ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString.ToString();
            // Same flow as the failure acknowledgement but with CompleteAck and no error text, so
            // Errors keeps whatever it held before.
            var status = "CompleteAck";
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(
                    @"UPDATE [#_Schema_User_#].[DispatchMessage] SET [Status] = @@statusField, [ProcessedTime] = @@processedTime WHERE [UserDefinedKey] = @@userDefinedKey",
                              conn);

                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "statusField", status));
                parms.Add(DbHelper.GetParameter(conn, "processedTime", DateTime.UtcNow));
                parms.Add(DbHelper.GetParameter(conn, "userDefinedKey", userDefinedKey));
                SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());
            }

            // get the message status
            var message = DispatchMessageAdapter.Get(userDefinedKey);
            // The read-back happens after the update has run, so the message passed to AckManager
            // and returned already carries CompleteAck.
            if (message != null && !string.IsNullOrEmpty(message.GetArguments().TargetQueueName))
            {
                AckManager.Set(message.Id, status);
            }

            return message;
        }


        /// <summary>
        /// Find message based upon a create date and topic.
        /// active: new, pending, running
        /// errors: failed, error
        /// today: all messages in the past 24 hours
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="cutoffDate"></param>
        /// <returns></returns>
        public static List<DispatchMessage> FindActiveMessages(string topic, DateTime cutoffDate)
        {

            // The range runs from cutoffDate to one minute past now in UTC. The extra minute keeps
            // rows created in the last moments inside the BETWEEN range.
            DateTime sqlCutoffDate = cutoffDate;
            DateTime sqlEndDate = DateTime.UtcNow.AddMinutes(1);

            ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString.ToString();
            var sql = new StringBuilder();
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                // SqlServer and CompactEdition share a TOP 1000 query, and Oracle uses rownum <
                // 1000. Both return only a short leading part of Data rather than the whole value.
                var type = DbHelper.GetDatabaseConnectionType(conn);
                switch (type)
                {
                    case DbHelper.DatabaseConnectionTypeEnum.SqlServer:
                    case DbHelper.DatabaseConnectionTypeEnum.CompactEdition:
                        sql.AppendLine(
                     @"select top 1000 Id
                              ,CreateTime
                              ,Name
                              ,Source
                              ,SUBSTRING([data],0,50) AS Data                              
                              ,Status
                              ,UserDefinedKey
                              ,ProcessedTime
                              ,Errors
                              ,DoNotProcessUntil
                              ,Arguments
                        from [#_Schema_User_#].DispatchMessage
                        where ");

                    sql.AppendLine("CreateTime between @@startDate and @@endDate ");

                        break;
                    case DbHelper.DatabaseConnectionTypeEnum.Oracle:
                        sql.AppendLine(
                         @"select Id
                              ,CreateTime
                              ,Name
                              ,Source
                              ,SUBSTR(Data,0,50) AS Data
                              ,Status
                              ,UserDefinedKey
                              ,ProcessedTime
                              ,Errors
                              ,DoNotProcessUntil
                              ,Arguments
                        from [#_Schema_User_#].DispatchMessage
                        where rownum < 1000 ");

                        sql.AppendLine("and CreateTime between @@startDate and @@endDate ");
                        break;
                }

               

                // topic is lowered with ToLower, so matching ignores case, and a null topic
                // throws. Most known topics append an AND status filter after the date test, e.g.
                // "Error" adds Status in ('Failed','FailedAck'). "today" adds no filter but moves
                // the start to 24 hours ago, ignoring cutoffDate. Any other topic leaves only the
                // date range.
                switch (topic.ToLower())
                {
                    case "active":
                        sql.AppendLine("and Status in ('NotProcessed', 'Redo', 'Blocking', 'Executing', 'Processing', 'Pending', 'PendingAck' ) ");
                        break;
                    case "error":                        
                        sql.AppendLine("and Status in ('Failed','FailedAck') ");
                        break;
                    case "today":
                        // being -24 Hours
                        sqlCutoffDate = DateTime.UtcNow.AddDays(-1);
                        break;
                    case "cancelled":
                        sql.AppendLine("and Status in ('Cancelled')");
                        break;
                    case "aborted":
                        sql.AppendLine("and Status in ('Aborted')");
                        break;
                }

                // Newest first; for SqlServer and CompactEdition the TOP cap then keeps the most
                // recent 1000 rows.
                sql.AppendLine("order by CreateTime desc");

                var parmSql = DbHelper.ParseParameters(sql.ToString(), conn);

                var parms = new List<DbParameter>();


                // The parameters are built after the topic switch, so the "today" change to
                // sqlCutoffDate is the value sent.
                parms.Add(DbHelper.GetParameter(conn, "startDate", sqlCutoffDate));
                parms.Add(DbHelper.GetParameter(conn, "endDate", sqlEndDate));
                List<DispatchMessage> messages = SqlCommandFactory<DispatchMessage>.ExecuteQuery(conn, true, parmSql, parms.ToArray());
                return messages;
            }
            
        }


        /// <summary>
        /// Get message by name, limiting the results
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static List<DispatchMessage> GetPreviousMessageTypes(string name, int p)
        {
            ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString.ToString();
            // Loads every message with this name, newest Id first, and keeps the first p in memory
            // with Take. A p of 3 gives the three latest, 0 or less gives an empty list, and a p
            // above the count gives all rows.
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                string sql = DbHelper.ParseParameters(
                    @"select  Id
                              ,CreateTime
                              ,Name
                              ,Source
                              ,Data
                              ,Status
                              ,UserDefinedKey
                              ,ProcessedTime
                              ,Errors
                              ,DoNotProcessUntil
                              ,Arguments
                        from [#_Schema_User_#].DispatchMessage
                       where name = @@name
                        order by id desc ",
                conn);

                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "name", name));
                var results = SqlCommandFactory<DispatchMessage>.ExecuteQuery(conn, true, sql, parms.ToArray());

                return results.Take(p).ToList();
            }
        }
        

        /// <summary>
        /// Change status to cancelled by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool Cancel(long id)
        {
            ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString.ToString();

            // Cancelling writes Status "Failed" with Errors 'Cancelled by user'. Such rows
            // therefore count as errors in GetSummary and appear under the "error" topic of
            // FindActiveMessages.
            var statusField = "Failed";

            DispatchMessage message = DispatchMessageAdapter.Get(id);
            if (message == null)
                return false;

            // Only messages that have not started can be cancelled: NotProcessed, Blocking, Redo
            // or PendingAck. Any other status, including Processing and Executing, returns false
            // without a write.
            if (message.Status != "NotProcessed" && message.Status != "Blocking" && message.Status != "Redo" && message.Status != "PendingAck")
                return false;

            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql =
                    DbHelper.ParseParameters(
                    @"UPDATE [#_Schema_User_#].[DispatchMessage] 
                             SET [Status] = @@statusField, [Errors] = 'Cancelled by user' 
                           WHERE [Id] = @@id",
                              conn);
                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "statusField", statusField));
                parms.Add(DbHelper.GetParameter(conn, "id", id));
                SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());
            }
            // true means the update was issued; the affected row count is not checked.
            return true;
        }


        /// <summary>
        /// Same checks and update as Cancel(long), but the message is found by UserDefinedKey. The
        /// status test uses the row Get returns, while the update matches every row with that key.
        /// </summary>
        public static bool Cancel(string userDefinedKey)
        {
            ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString.ToString();

            var statusField = "Failed";

            DispatchMessage message = DispatchMessageAdapter.Get(userDefinedKey);
            if (message == null)
                return false;

            if (message.Status != "NotProcessed" && message.Status != "Blocking" && message.Status != "Redo" && message.Status != "PendingAck")
                return false;

            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql =
                    DbHelper.ParseParameters(
                    @"UPDATE [#_Schema_User_#].[DispatchMessage] 
                             SET [Status] = @@statusField, [Errors] = 'Cancelled by user' 
                           WHERE [UserDefinedKey] = @@userDefinedKey",
                              conn);

                var parms = new List<DbParameter>();
                parms.Add(DbHelper.GetParameter(conn, "statusField", statusField));
                parms.Add(DbHelper.GetParameter(conn, "userDefinedKey", userDefinedKey));
                SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());
            }
            return true;
        }

        /// <summary>
        /// Resend a canceled or aborted message
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool Resend(long id)
        {
            // Requeues an existing message whatever its current status. The row keeps its Id,
            // Errors records the resend, Status becomes NotProcessed and ProcessedTime is set to
            // now. Save takes the update path because an Id loaded from the table is nonzero.
            // DoNotProcessUntil is written back unchanged, so a future value still delays pickup.
            DispatchMessage message = DispatchMessageAdapter.Get(id);
            if (message == null)
                return false;

            message.Errors = string.Format("Resent message from id {0}", message.Id);
            message.Status = "NotProcessed";
            message.ProcessedTime = DateTime.UtcNow;

            DispatchMessageAdapter.Save(message);

            return true;
        }

        /// <summary>
        /// Get a list of unique status so the client can use it in its drop-down menu
        /// </summary>
        /// <returns></returns>
        public static List<string> GetUniqueStatusList()
        {
            ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString.ToString();

            // The alias STATUS fixes the property name read from each dynamic row below. Each
            // distinct status appears once, in the order the database returns.
            var rtnVal = new List<string>();
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql =
                            DbHelper.ParseParameters(
                         @"SELECT DISTINCT Status as STATUS FROM [#_Schema_User_#].[DispatchMessage]", conn);

                // Rows are read through dynamic, so a misspelt property name fails only at run
                // time, not at compile time.
                var tmp = SqlCommandFactory.ExecuteAsObjectList(conn, sql, null);
                foreach(dynamic item in tmp)
                {
                    rtnVal.Add(item.STATUS);
                }
            }
            return rtnVal;
        }

        /// <summary>
        /// Purge messages older than the supplied dates (in days)
        /// </summary>
        /// <param name="daysToKeep"></param>
        public static int Purge(long daysToKeep)
        {
            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                // Deletes rows created before the cut-off unless they are still NotProcessed.
                // Every other status, including Redo, Processing and PendingAck, is removed once
                // old enough.
                var sql = DbHelper.ParseParameters(
                    "DELETE FROM [#_Schema_User_#].[DispatchMessage] WHERE [CreateTime] < @@createDate and [Status] != 'NotProcessed'",
                              conn);

                var parms = new List<DbParameter>();
                // A daysToKeep of 7 gives a cut-off 7 days before now in UTC; 0 removes every row
                // created before this moment except NotProcessed ones. The method returns the row
                // count from ExecuteCommand.
                DateTime createDate = DateTime.UtcNow.AddDays( ( daysToKeep * -1 ));
                parms.Add(DbHelper.GetParameter(conn, "createDate", createDate));

                return SqlCommandFactory.ExecuteCommand(conn, sql, parms.ToArray());
            }
        }

        /// <summary>
        /// Looks for data typically used in the message search screen
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static List<DispatchMessage> FindMessages(SearchArguments args)
        {
            // A null args is replaced by a default instance, so the property reads below need no
            // null checks.
            if (args == null)
                args = new SearchArguments();

            DateTime startDate;
            // An empty or unparsable StartDate falls back to 30 days before now in UTC. EndDate
            // falls back to now in the same way, giving a 30-day window by default.
            if (!DateTime.TryParse(args.StartDate, out startDate))
            {
                // default
                startDate = DateTime.UtcNow.AddDays(-30);
            }

            DateTime endDate;
            if (!DateTime.TryParse(args.EndDate, out endDate))
            {
                endDate = DateTime.UtcNow;
            }

            using (var conn = SqlCommandFactory.GetDatabase("AiDb"))
            {
                string sql;

                // Only SqlServer gets the TOP 100 query, which is unordered. Every other type,
                // CompactEdition included, gets the rownum form with up to 1000 rows ordered by Id
                // descending.
                if (DbHelper.GetDatabaseConnectionType(conn) == DbHelper.DatabaseConnectionTypeEnum.SqlServer)
                {  
                    sql = DbHelper.ParseParameters(
                        @"SELECT top 100 [Id]
                                  ,[CreateTime]
                                  ,[Name]
                                  ,[Source]
                                  ,substring([Data],0,100) as Data
                                  ,[Status]
                                  ,[UserDefinedKey]
                                  ,[ProcessedTime]
                                  ,[Errors]
                                  ,[DoNotProcessUntil]
                                  ,[Arguments]
                              FROM [#_Schema_User_#].[DispatchMessage]
                              WHERE
[Data] like @@dataArg and 
[CreateTime] >= @@startDate and [CreateTime] <= @@endDate", conn);

                }
                else
                {  // oracle
                    sql =
                        DbHelper.ParseParameters(
                     @"SELECT [Id]
                                  ,[CreateTime]
                                  ,[Name]
                                  ,[Source]
                                  ,SUBSTR([Data],0,100) as Data
                                  ,[Status]
                                  ,[UserDefinedKey]
                                  ,[ProcessedTime]
                                  ,[Errors]
                                  ,[DoNotProcessUntil]
                                  ,[Arguments]
                              FROM [#_Schema_User_#].[DispatchMessage]
                              WHERE rownum <= 1000 and
[Data] like @@dataArg and 
[CreateTime] >= @@startDate and [CreateTime] <= @@endDate
ORDER BY [Id] DESC", conn);
                }

                var parms = new List<DbParameter>();

                // SearchData is wrapped in wildcards for a substring match. A null SearchData
                // gives "%%", which matches every non-null Data value.
                string dataArg = "%" + args.SearchData + "%";
                parms.Add(DbHelper.GetParameter(conn, "dataArg", dataArg));
                parms.Add(DbHelper.GetParameter(conn, "startDate", startDate));
                parms.Add(DbHelper.GetParameter(conn, "endDate", endDate));


                List<DispatchMessage> results =

                  SqlCommandFactory<DispatchMessage>.ExecuteQuery(conn, true, sql, parms.ToArray());
                return results;
            }
        }
    }
}
