/*
 * Stores item/state string pairs in the DispatchMessageState table. Each method opens its own
 * "AiDb" connection, runs one or two statements and disposes the connection when the using block
 * ends, so no state is kept between calls. An item can hold several values: AddState adds distinct
 * pairs, Get returns them all, and each Delete overload removes some or all of them. Set instead
 * treats the item as having one value and overwrites every row for it. Every insert or update
 * stamps CreateTime with UTC time, and Purge later compares that time against a UTC cutoff.
 */
using RENRITIA.Library.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace RENRITIA.Library.DataAccess.Adapter
{
    public static class DispatchMessageStateAdapter
    {
        /// <summary>
        /// Removes only the rows where both the item and the value match, so other values stored
        /// for the same item stay; if nothing matches, no row changes.
        /// </summary>
        public static void Delete(string itemKey, string value) 
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"DELETE FROM [#_Schema_User_#].[DispatchMessageState] 
                                     WHERE [Item] = @@Item and [StateValue] = @@State",connection);
                SqlCommandFactory.ExecuteCommand(connection, sql, DbHelper.GetParameter(connection,"Item", itemKey), DbHelper.GetParameter(connection,"State",value));
            }
        }

        /// <summary>
        /// Removes every row for the item, whatever its value.
        /// </summary>
        public static void Delete(string itemKey)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"DELETE FROM [#_Schema_User_#].[DispatchMessageState] 
                                     WHERE [Item] = @@Item", connection);
                SqlCommandFactory.ExecuteCommand(connection, sql, DbHelper.GetParameter(connection, "Item", itemKey));
            }
        }

        /// <summary>
        /// Reads the full matching rows only to count them; the result is true when at least one
        /// row with exactly this item and value exists.
        /// </summary>
        public static bool StateExists(string itemKey, string value)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"SELECT [Id]
                                  ,[CreateTime]
                                  ,[Item]
                                  ,[StateValue]
                              FROM [#_Schema_User_#].[DispatchMessageState] 
                             WHERE [Item] = @@Item and [StateValue] = @@State", connection);
                return SqlCommandFactory<DispatchMessageState>.ExecuteQuery(connection, true, sql, new System.Data.Common.DbParameter[] { DbHelper.GetParameter(connection, "Item", itemKey), DbHelper.GetParameter(connection, "State", value) }).Count > 0;
            }
        }

        /// <summary>
        /// Adds a key/value pair unless that exact pair is already stored. The result is false when
        /// it was already stored.
        /// </summary>
        public static bool AddState(string itemKey, string value)
        {
            // The existence check runs first on its own connection; when the pair is already
            // there, the method returns before opening a second connection or writing anything.
            if (StateExists(itemKey, value))
                return false;

            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"INSERT INTO [#_Schema_User_#].[DispatchMessageState] 
                                 ([Item], [StateValue], [CreateTime]) VALUES ( @@Item, @@State, @@RecordCreateTime )", connection);
                // UTC is used so that Purge, which computes its cutoff from DateTime.UtcNow,
                // compares like with like.
                var now = DateTime.UtcNow;
                SqlCommandFactory.ExecuteCommand(connection, sql, DbHelper.GetParameter(connection, "Item", itemKey), DbHelper.GetParameter(connection, "State", value), DbHelper.GetParameter(connection, "RecordCreateTime", now));
                return true;
            }
        }

        /// <summary>
        /// Returns the StateValue of every row for the item, in whatever order the query yields
        /// them, since the SELECT has no ORDER BY.
        /// </summary>
        public static string[] Get(string itemValue)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"SELECT [Id]
                                        ,[CreateTime]
                                        ,[Item]
                                        ,[StateValue]
                                    FROM  [#_Schema_User_#].[DispatchMessageState] 
                                    WHERE [Item] = @@Item", connection);
                var found = SqlCommandFactory<DispatchMessageState>.ExecuteQuery(connection, true, sql, new System.Data.Common.DbParameter[] { DbHelper.GetParameter(connection, "Item", itemValue) });
                // An unknown item gives an empty array, never null, so callers can iterate the
                // result directly.
                if (found.Count == 0)
                    return new string[0];

                return found.Select(s => s.StateValue).ToArray();
            }
        }

        /// <summary>
        /// Upsert that treats the item as single-valued: it inserts when no row exists, and
        /// otherwise updates all rows for the item. For example, with rows (A,x) and (A,y),
        /// Set("A","z") leaves (A,z) and (A,z), both with a fresh CreateTime.
        /// </summary>
        public static void Set(string itemValue, string value)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"SELECT [Id]
                                        ,[CreateTime]
                                        ,[Item]
                                        ,[StateValue]
                                    FROM [#_Schema_User_#].[DispatchMessageState] 
                                    WHERE [Item] = @@Item", connection);
                var found = SqlCommandFactory<DispatchMessageState>.ExecuteQuery(connection, true, sql, new System.Data.Common.DbParameter[] { DbHelper.GetParameter(connection, "Item", itemValue) });
                if (found.Count == 0)
                {
                    sql = DbHelper.ParseParameters(@"INSERT INTO [#_Schema_User_#].[DispatchMessageState] 
                                 ([Item], [StateValue], [CreateTime]) VALUES ( @@Item, @@Value, @@RecordCreateTime )", connection);
                    SqlCommandFactory.ExecuteCommand(connection, sql, DbHelper.GetParameter(connection, "Item", itemValue), DbHelper.GetParameter(connection, "Value", value), DbHelper.GetParameter(connection, "RecordCreateTime", DateTime.UtcNow));
                }
                else
                {
                    // The UPDATE also resets CreateTime, so Purge measures a row's age from its
                    // last Set and not from its first insert.
                    sql = DbHelper.ParseParameters(@"UPDATE [#_Schema_User_#].[DispatchMessageState] 
                              SET [StateValue] = @@Value, [CreateTime] = @@CreateTime
                            WHERE [Item] = @@Item", connection);
                    SqlCommandFactory.ExecuteCommand(connection, sql, DbHelper.GetParameter(connection, "Value", value), DbHelper.GetParameter(connection, "CreateTime", DateTime.UtcNow), DbHelper.GetParameter(connection, "Item", itemValue));
                }
            }
        }

        /// <summary>
        /// Deletes rows whose CreateTime is earlier than now minus daysToKeep days and returns what
        /// ExecuteCommand gives back. For example, with daysToKeep 30 the cutoff is
        /// UtcNow.AddDays(-30): a row 31 days old is removed and one 29 days old is kept. With 0,
        /// every row created before this moment goes.
        /// </summary>
        public static int Purge(long daysToKeep)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"DELETE FROM [#_Schema_User_#].[DispatchMessageState] WHERE [CreateTime] < @@createDate", connection);
                var prams = new List<System.Data.Common.DbParameter>();
                var target = DateTime.UtcNow.AddDays(daysToKeep * -1);
                prams.Add(DbHelper.GetParameter(connection, "createDate", target));
                return SqlCommandFactory.ExecuteCommand(connection, sql, prams.ToArray());
            }
        }

        /// <summary>
        /// Builds a LIKE search from whichever filters are non-empty, so callers supply their own
        /// wildcards; when both filters are null or empty, no WHERE is added and every row comes
        /// back. The results map to StateEntry using only Item, StateValue and CreateTime.
        /// </summary>
        public static List<StateEntry> Find(string searchKey, string searchValue)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = @"SELECT [Item], [StateValue], [CreateTime] 
                                 FROM  [#_Schema_User_#].[DispatchMessageState] 
                                 ";
                var prams = new List<System.Data.Common.DbParameter>();
                var whereAdded = false;
                if (!String.IsNullOrEmpty(searchKey))
                {
                    // whereAdded records whether WHERE is already written, so a second filter
                    // joins with AND. For example, key "ord%" with value "done" yields "WHERE
                    // [Item] LIKE @@searchKey  AND  [StateValue] LIKE @@searchValue".
                    if (!whereAdded) sql += "WHERE";
                    whereAdded = true;
                    sql += " [Item] LIKE @@searchKey ";
                    prams.Add(DbHelper.GetParameter(connection,"searchKey", searchKey));
                }
                if (!String.IsNullOrEmpty(searchValue))
                {
                    if (!whereAdded) sql += "WHERE";
                    if (whereAdded) sql += " AND ";
                    whereAdded = true;
                    sql += " [StateValue] LIKE @@searchValue ";
                    prams.Add(DbHelper.GetParameter(connection, "searchValue", searchValue));
                }
                // ParseParameters is applied only after the text is fully assembled, because the
                // clauses are appended conditionally above.
                sql = DbHelper.ParseParameters(sql, connection); 

                return SqlCommandFactory<StateEntry>.ExecuteQuery(connection, true, sql, prams.ToArray());
            }

        }
    }
}
