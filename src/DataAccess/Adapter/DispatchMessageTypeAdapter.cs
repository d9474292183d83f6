/*
 * Reads and writes message types (DispatchMessageType rows) and their versioned scripts
 * (DispatchMessageScript rows linked by DispatchMessageTypeId). The read methods join both tables
 * into one DispatchMessageType object that carries the type's columns plus one script's columns.
 * GetRunningScripts picks scripts whose IsActive flag is set. Get and GetDevelopmentScripts pick,
 * for each type, the script with the highest Id. Save writes the type row and, for a new type, an
 * inactive version-1 script; SaveNewScriptVersion adds later versions, MakeProduction moves the
 * active flag, and Revert and Delete remove rows. Each method opens its own connection, and Ids of
 * inserted rows are read back afterwards with MAX(Id) queries.
 */
using RENRITIA.Library.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENRITIA.Library.DataAccess.Adapter
{
    public static class DispatchMessageTypeAdapter
    {
        /// <summary>
        /// Inner-joins each type to its scripts with isactive = 1, sorted by type name. A type with
        /// no active script is left out, and a type with more than one active script appears once
        /// per such script. MakeProduction keeps this to one per type.
        /// </summary>
        public static List<DispatchMessageType> GetRunningScripts()
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"select  [#_Schema_User_#].[dispatchmessagetype].[Id]
                                      ,[#_Schema_User_#].[dispatchmessagetype].[Name]
                                      ,[#_Schema_User_#].[dispatchmessagetype].[Description]
                                      ,[#_Schema_User_#].[dispatchmessagetype].[Active]
                                      ,[#_Schema_User_#].[dispatchmessagetype].[IsSyncMessage]
                                      ,[#_Schema_User_#].[dispatchmessagetype].[MessageType]
                                      ,[#_Schema_User_#].[dispatchmessagetype].[Configuration]
                                      ,[#_Schema_User_#].[dispatchmessagetype].[PackageId]
                                      ,[#_Schema_User_#].[DispatchMessageScript].[DispatchMessageTypeId]
                                      ,[#_Schema_User_#].[DispatchMessageScript].[Id] as DispatchMessageScriptId
                                      ,[#_Schema_User_#].[DispatchMessageScript].[Script]
                                      ,[#_Schema_User_#].[DispatchMessageScript].[CreateTime]
                                      ,[#_Schema_User_#].[DispatchMessageScript].[Version]
                                      ,[#_Schema_User_#].[DispatchMessageScript].[IsActive]
                                from [#_Schema_User_#].dispatchmessagetype
                                inner join [#_Schema_User_#].dispatchmessagescript on [#_Schema_User_#].dispatchmessagescript.dispatchmessagetypeid = [#_Schema_User_#].dispatchmessagetype.[id]
                                where [#_Schema_User_#].dispatchmessagescript.isactive = 1 ORDER BY [#_Schema_User_#].dispatchmessagetype.[Name]", connection);
                // Null is passed as the parameter array because this query has no parameters.
                return SqlCommandFactory<DispatchMessageType>.ExecuteQuery(connection, true, sql, null);
            }
        }

        /// <summary>
        /// Looks up a type by exact name and pairs it with the newest script of that type, whether
        /// or not that script is active. Returns null when the name is unknown or the type has no
        /// script, because the join condition then matches no row.
        /// </summary>
        public static DispatchMessageType Get(string scriptName)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                // The subquery yields one MAX(id) per type, so the IN test keeps exactly one
                // script per type. For example, if a type has scripts 10, 12 and 15, only 15
                // passes.
                var sql = DbHelper.ParseParameters(@"select 
                                    DispatchMessageScript.Id as DispatchMessageScriptId,
                                    DispatchMessageType.id,
                                    DispatchMessageType.Name ,
                                    DispatchMessageType.Description ,
                                    DispatchMessageType.Active ,
                                    DispatchMessageType.IsSyncMessage ,
                                    DispatchMessageType.MessageType ,
                                    DispatchMessageType.Configuration ,
                                    DispatchMessageType.PackageId ,
                                    DispatchMessageTypeId,
                                    DispatchMessageScript.Script ,
                                    DispatchMessageScript.CreateTime ,
                                    DispatchMessageScript.Version ,
                                    DispatchmessageScript.IsActive 
                                from [#_Schema_User_#].dispatchmessagescript, [#_Schema_User_#].DispatchMessageType
                                where DispatchMessageType.Name = @@name and DispatchMessageScript.Id in
                                       (select MAX(id) as LatestId
                                        from [#_Schema_User_#].DispatchMessageScript group by dispatchmessagetypeid) and
                                       DispatchMessageType.id = DispatchMessageScript.dispatchmessagetypeid
                                 ORDER BY [#_Schema_User_#].DispatchMessageType.[Name]", connection);
                var prams = new List<System.Data.Common.DbParameter>();
                prams.Add(DbHelper.GetParameter(connection,"name", scriptName));

                return SqlCommandFactory<DispatchMessageType>.ExecuteQuery(connection, true, sql, prams.ToArray()).FirstOrDefault();
            }
        }

        /// <summary>
        /// The id is matched against the script Id, not the type Id, and must also be the newest
        /// script of its type. With scripts 10, 12 and 15 for one type, Get(15) returns the row and
        /// Get(12) returns null.
        /// </summary>
        public static DispatchMessageType Get(long id)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"select 
                                    dispatchmessagescript.Id as DispatchMessageScriptId,
                                    DispatchMessageType.id,
                                    DispatchMessageType.Name ,
                                    DispatchMessageType.Description ,
                                    DispatchMessageType.Active ,
                                    DispatchMessageType.IsSyncMessage ,
                                    DispatchMessageType.MessageType ,
                                    DispatchMessageType.Configuration ,
                                    DispatchMessageType.PackageId ,
                                    DispatchMessageTypeId,
                                    DispatchMessageScript.Script ,
                                    DispatchMessageScript.CreateTime ,
                                    DispatchMessageScript.Version ,
                                    DispatchmessageScript.IsActive 
                                from [#_Schema_User_#].dispatchmessagescript, [#_Schema_User_#].dispatchmessagetype
                                where dispatchmessagescript.Id = @@id and dispatchmessagescript.Id in
                                       (select MAX(id) as LatestId
                                        from [#_Schema_User_#].dispatchmessagescript group by dispatchmessagetypeid) and
                                       dispatchmessagetype.id = dispatchmessagescript.dispatchmessagetypeid
                                 ORDER BY [#_Schema_User_#].dispatchmessagetype.[Name]", connection);
                var prams = new List<System.Data.Common.DbParameter>();
                prams.Add(DbHelper.GetParameter(connection,"id", id));

                return SqlCommandFactory<DispatchMessageType>.ExecuteQuery(connection, true, sql, prams.ToArray()).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns every type that has at least one script, each paired with its newest script
        /// whether active or not, ordered by name. A type whose newest script is not yet active
        /// therefore shows here but not in GetRunningScripts.
        /// </summary>
        public static List<DispatchMessageType> GetDevelopmentScripts()
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"Select 
                                    Dispatchmessagescript.Id as DispatchMessageScriptId,
                                    DispatchMessageType.id,
                                    DispatchMessageType.Name ,
                                    DispatchMessageType.Description ,
                                    DispatchMessageType.Active ,
                                    DispatchMessageType.IsSyncMessage ,
                                    DispatchMessageType.MessageType ,
                                    DispatchMessageType.Configuration ,
                                    DispatchMessageType.PackageId ,
                                    DispatchMessageTypeId,
                                    DispatchMessageScript.Script ,
                                    DispatchMessageScript.CreateTime ,
                                    DispatchMessageScript.Version ,
                                    DispatchmessageScript.IsActive 
                                from [#_Schema_User_#].dispatchmessagescript, [#_Schema_User_#].dispatchmessagetype
                                where dispatchmessagescript.Id in
                                       (select MAX(id) as LatestId
                                        from [#_Schema_User_#].dispatchmessagescript group by dispatchmessagetypeid) and
                                       dispatchmessagetype.id = dispatchmessagescript.dispatchmessagetypeid
                                 ORDER BY [#_Schema_User_#].dispatchmessagetype.[Name]", connection);
                return SqlCommandFactory<DispatchMessageType>.ExecuteQuery(connection, true, sql, null);
            }
        }

        /// <summary>
        /// With Id 0, the name is looked up first, so saving a new object whose name already exists
        /// updates that row instead of adding a second type. The update branch writes only type
        /// columns; dt.Script is stored only when a new type is inserted.
        /// </summary>
        public static void Save(DispatchMessageType dt)
        {
            var sql = "";
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {   // THE ORDER OF THESE PARAMETERS IS IMPORTANT. DO NOT CHANGE IT!
                if (dt.Id == 0)
                {   // Try to figure out the ID
                    sql = DbHelper.ParseParameters("SELECT [Id] FROM [#_Schema_User_#].[DispatchMessageType] WHERE [Name] = @@name",connection);
                    var namePrams = new List<System.Data.Common.DbParameter>();
                    namePrams.Add(DbHelper.GetParameter(connection,"Name", dt.Name));
                    var found = SqlCommandFactory.ExecuteScalerCommand(connection, sql, namePrams.ToArray());
                    // No matching name leaves found null, so Id stays 0 and the insert branch
                    // runs.
                    if (found != null)
                        dt.Id = Convert.ToInt32(found);
                }
                if (dt.Id == 0)
                {
                    var nullableParamValue = dt.PackageId == null ? (object)DBNull.Value : dt.PackageId.Value;  //Handling Nullable DB types for PackageId
                    sql = DbHelper.ParseParameters(@"INSERT INTO [#_Schema_User_#].[DispatchMessageType]
                                            ([Name]
                                            ,[Description]
                                            ,[Active]
                                            ,[IsSyncMessage]
                                            ,[MessageType]
                                            ,[Configuration]
                                            ,[PackageId]
                                            )
                                        VALUES
                                            (@@Name
                                            ,@@Description
                                            ,@@Active
                                            ,@@IsSyncMessage
                                            ,@@MessageType
                                            ,@@Configuration
                                            ,@@PackageId)", connection);
                    var prams = new List<System.Data.Common.DbParameter>();
                    prams.Add(DbHelper.GetParameter(connection,"Name", dt.Name));
                    prams.Add(DbHelper.GetParameter(connection,"Description", dt.Description));
                    prams.Add(DbHelper.GetParameter(connection,"Active", dt.Active));
                    prams.Add(DbHelper.GetParameter(connection,"IsSyncMessage", dt.IsSyncMessage));
                    prams.Add(DbHelper.GetParameter(connection,"MessageType", dt.MessageType));
                    prams.Add(DbHelper.GetParameter(connection,"Configuration", dt.Configuration));
                    prams.Add(DbHelper.GetParameter(connection,"PackageId", nullableParamValue));
                    SqlCommandFactory.ExecuteCommand(connection, sql, prams.ToArray());

                    // Grab the ID of the new dispatch message type
                    var newIdObj = SqlCommandFactory.ExecuteScalerCommand(connection, DbHelper.ParseParameters("SELECT MAX(Id) AS Id FROM [#_Schema_User_#].[DispatchMessageType]",connection));
                    dt.Id = Convert.ToInt64(newIdObj);
                    // Insert the new script
                    sql = DbHelper.ParseParameters(@"INSERT INTO [#_Schema_User_#].[DispatchMessageScript]
                           ([DispatchMessageTypeId]
                           ,[Script]
                           ,[CreateTime]
                           ,[Version]
                           ,[IsActive])
                     VALUES
                           (@@DispatchMessageTypeId
                           ,@@Script
                           ,@@CreateDate
                           ,@@Version
                           ,@@IsActive)", connection);
                    prams = new List<System.Data.Common.DbParameter>();
                    prams.Add(DbHelper.GetParameter(connection,"DispatchMessageTypeId", dt.Id));
                    prams.Add(DbHelper.GetParameter(connection,"Script", dt.Script));
                    prams.Add(DbHelper.GetParameter(connection,"CreateDate", DateTime.UtcNow));
                    // The first script is stored as version 1 with IsActive 0. A new type
                    // therefore appears in GetDevelopmentScripts at once, but not in
                    // GetRunningScripts until a script is activated through MakeProduction.
                    prams.Add(DbHelper.GetParameter(connection,"Version", 1));
                    prams.Add(DbHelper.GetParameter(connection,"IsActive", 0));
                    SqlCommandFactory.ExecuteCommand(connection, sql, prams.ToArray());
                }
                else
                {
                    var nullableParamValue = dt.PackageId == null ? (object)DBNull.Value : dt.PackageId.Value; //Handling Nullable DB types for PackageId
                    // Update the existing record
                    sql = DbHelper.ParseParameters(@"UPDATE [#_Schema_User_#].[DispatchMessageType]
                            SET 
                                [Name] = @@Name
                                ,[Description] = @@Description
                                ,[Active] = @@Active
                                ,[IsSyncMessage] = @@IsSyncMessage
                                ,[MessageType] = @@MessageType
                                ,[Configuration] = @@Configuration
                                ,[PackageId] = @@PackageId
                            WHERE [Id] = @@Id", connection);
                    var prams = new List<System.Data.Common.DbParameter>();
                    prams.Add(DbHelper.GetParameter(connection,"Name", dt.Name));
                    prams.Add(DbHelper.GetParameter(connection,"Description", dt.Description));
                    prams.Add(DbHelper.GetParameter(connection,"Active", dt.Active));
                    prams.Add(DbHelper.GetParameter(connection,"IsSyncMessage", dt.IsSyncMessage));
                    prams.Add(DbHelper.GetParameter(connection,"MessageType", dt.MessageType));
                    prams.Add(DbHelper.GetParameter(connection,"Configuration", dt.Configuration));
                    prams.Add(DbHelper.GetParameter(connection,"PackageId", nullableParamValue));
                    prams.Add(DbHelper.GetParameter(connection,"Id", dt.Id));

                    SqlCommandFactory.ExecuteCommand(connection, sql, prams.ToArray());
                }
            }
        }

        /// <summary>
        /// Only the first row found for the type and version is compared. For example, if version 3
        /// is stored with text "A", saving version 3 with "A" returns the stored Id, while saving
        /// it with "B" inserts a second, inactive row that also has version 3. In both cases the Id
        /// is written into s.Id and returned.
        /// </summary>
        public static long SaveNewScriptVersion(DispatchMessageScript s)
        {
            // If no script exists for this version or its text differs, save a new record and return the new Id. Otherwise, return the existing Id
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"SELECT [Id]
                                        ,[DispatchMessageTypeId]
                                       ,[Script]
                                       ,[CreateTime]
                                       ,[Version]
                                       ,[IsActive] FROM [#_Schema_User_#].[DispatchMessageScript]
                                  WHERE [DispatchMessageTypeId] = @@DispatchMessageTypeId AND Version = @@Version", connection);
                var prams = new List<System.Data.Common.DbParameter>();
                prams.Add(DbHelper.GetParameter(connection,"DispatchMessageTypeId", s.DispatchMessageTypeId));
                prams.Add(DbHelper.GetParameter(connection,"Version", s.Version));
                var existing = SqlCommandFactory<DispatchMessageScript>.ExecuteQuery(connection, true, sql, prams.ToArray()).FirstOrDefault();
                if (existing == null || existing.Script != s.Script)
                {
                    // Insert the new script
                    sql = DbHelper.ParseParameters(@"INSERT INTO [#_Schema_User_#].[DispatchMessageScript]
                                       ([DispatchMessageTypeId]
                                       ,[Script]
                                       ,[CreateTime]
                                       ,[Version]
                                       ,[IsActive])
                                 VALUES
                                       (@@DispatchMessageTypeId
                                       ,@@Script
                                       ,@@CreateDate
                                       ,@@Version
                                       ,@@IsActive)", connection);
                    prams = new List<System.Data.Common.DbParameter>();
                    prams.Add(DbHelper.GetParameter(connection,"DispatchMessageTypeId", s.DispatchMessageTypeId));
                    prams.Add(DbHelper.GetParameter(connection,"Script", s.Script));
                    prams.Add(DbHelper.GetParameter(connection,"CreateDate", DateTime.UtcNow));
                    prams.Add(DbHelper.GetParameter(connection,"Version", s.Version));
                    prams.Add(DbHelper.GetParameter(connection,"IsActive", 0));
                    // The insert is committed before the Id is read, and the Id is then taken as
                    // the largest script Id for this type.
                    var trans = connection.BeginTransaction();
                    SqlCommandFactory.ExecuteScalerCommand(connection, trans, sql, prams.ToArray());
                    trans.Commit();
                    // Get the ID
                    sql = DbHelper.ParseParameters(@"SELECT MAX(Id) FROM [#_Schema_User_#].[DispatchMessageScript] WHERE DispatchMessageTypeId = @@DispatchMessageTypeId", connection);
                    prams = new List<System.Data.Common.DbParameter>();
                    prams.Add(DbHelper.GetParameter(connection,"DispatchMessageTypeId", s.DispatchMessageTypeId));
                    s.Id = Convert.ToInt64(SqlCommandFactory.ExecuteScalerCommand(connection, sql, prams.ToArray()));
                }
                else
                {
                    s.Id = existing.Id;
                }
                return s.Id;
            }
        }

        /// <summary>
        /// Overwrites the Script text and IsActive flag of the script row named by
        /// DispatchMessageScriptId, leaving its version, CreateTime and the type row unchanged.
        /// Unlike MakeProduction, setting IsActive here does not clear the flag on the type's other
        /// scripts.
        /// </summary>
        public static void UpdateScriptVersion(DispatchMessageType s)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"UPDATE [#_Schema_User_#].[DispatchMessageScript]
                               SET [Script] = @@Script
                                  ,[IsActive] = @@IsActive
                             WHERE Id = @@Id", connection);
                var prams = new List<System.Data.Common.DbParameter>();
                prams.Add(DbHelper.GetParameter(connection,"Script", s.Script));
                prams.Add(DbHelper.GetParameter(connection,"IsActive", s.IsActive));
                prams.Add(DbHelper.GetParameter(connection,"Id", s.DispatchMessageScriptId));

                var trans = connection.BeginTransaction();
                SqlCommandFactory.ExecuteCommand(connection, trans, sql, prams.ToArray());
                trans.Commit();
            }
        }

        /// <summary>
        /// Within one transaction, it clears IsActive on every script of dmt.Id and then sets it on
        /// dmt.DispatchMessageScriptId, so only that script stays active and GetRunningScripts
        /// returns it. The order matters: reversed, the clearing update would also switch off the
        /// script just activated.
        /// </summary>
        public static void MakeProduction(DispatchMessageType dmt)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {   // Deactivate all scripts associated with the dispatch message type
                var sql = DbHelper.ParseParameters(@"UPDATE [#_Schema_User_#].[DispatchMessageScript]
                               SET [IsActive] = 0
                             WHERE [DispatchMessageTypeId] = @@DispatchMessageTypeId", connection);
                var trans = connection.BeginTransaction();
                var prams = new List<System.Data.Common.DbParameter>();
                prams.Add(DbHelper.GetParameter(connection,"DispatchMessageTypeId", dmt.Id));
                SqlCommandFactory.ExecuteCommand(connection, trans, sql, prams.ToArray());
                 

                // Set the script identified by ScriptId to active
                sql = DbHelper.ParseParameters(@"UPDATE [#_Schema_User_#].[DispatchMessageScript]
                               SET [IsActive] = 1
                             WHERE [Id] = @@Id", connection);
                prams.Clear();
                prams.Add(DbHelper.GetParameter(connection,"Id", dmt.DispatchMessageScriptId));
                // Writes the activation SQL and the target script Id to the debug log under the
                // "Test" category before the update runs.
                BitFactory.Logging.ConfigLogger.Instance.LogDebug("Test", string.Format("{0} : {1}",sql,dmt.DispatchMessageScriptId));
                
                SqlCommandFactory.ExecuteCommand(connection, trans, sql, prams.ToArray());
                trans.Commit();
                 
                // The passed object is marked active after the commit, so the caller sees the new
                // state without reloading.
                dmt.IsActive = 1;
            }
        }

        /// <summary>
        /// Returns every script row of the type, active or not and of any version, in whatever
        /// order the query yields, since it has no ORDER BY.
        /// </summary>
        public static List<DispatchMessageScript> GetHistoryScripts(long messageTypeId)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters(@"SELECT [Id]
                                  ,[DispatchMessageTypeId]
                                  ,[Script]
                                  ,[CreateTime]
                                  ,[Version]
                                  ,[IsActive]
                              FROM [#_Schema_User_#].[DispatchMessageScript]
                             WHERE [DispatchMessageTypeId] = @@messageTypeId", connection);
                var prams = new List<System.Data.Common.DbParameter>();
                prams.Add(DbHelper.GetParameter(connection,"messageTypeId", messageTypeId));
                return SqlCommandFactory<DispatchMessageScript>.ExecuteQuery(connection, true, sql, prams.ToArray());
            }
        }

        /// <summary>
        /// Exact-name count of type rows; any count above zero gives true. This is the same name
        /// match Save uses to find an existing Id.
        /// </summary>
        public static bool NameExists(string name)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var sql = DbHelper.ParseParameters("SELECT COUNT(*) As ItemCount FROM [#_Schema_User_#].[DispatchMessageType] WHERE [Name] = @@name",connection);
                var prams = new List<System.Data.Common.DbParameter>();
                prams.Add(DbHelper.GetParameter(connection,"name", name));
                var found = Convert.ToInt64(SqlCommandFactory.ExecuteScalerCommand(connection, sql, prams.ToArray())) > 0;
                return found;
            }
        }

        /// <summary>
        /// Deletes one script row by its own Id; the parameter marker keeps the name
        /// dispatchMessageTypeId but is bound to the script Id. Deleting a type's newest script
        /// makes Get and GetDevelopmentScripts fall back to the next-highest script Id. If the
        /// deleted script was the active one, the type has no active script and drops out of
        /// GetRunningScripts.
        /// </summary>
        public static void Revert(long messageScriptId)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var trans = connection.BeginTransaction();
                var sql = DbHelper.ParseParameters(@"DELETE FROM [#_Schema_User_#].[DispatchMessageScript] WHERE [Id] = @@dispatchMessageTypeId", connection);
                var prams = new List<System.Data.Common.DbParameter>();
                prams.Add(DbHelper.GetParameter(connection,"dispatchMessageTypeId", messageScriptId));
                SqlCommandFactory.ExecuteCommand(connection, trans, sql, prams.ToArray());
                trans.Commit();
            }
        }

        /// <summary>
        /// All of the message type's scripts are deleted first and then the type row, in one
        /// transaction, so the scripts go before the type that owns them and no script is left
        /// without its type.
        /// </summary>
        public static void Delete(long messageTypeId)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                var trans = connection.BeginTransaction();
                var sql = DbHelper.ParseParameters(@"DELETE FROM [#_Schema_User_#].[DispatchMessageScript] WHERE [DispatchMessageTypeId] = @@dispatchMessageTypeId", connection);
                var prams = new List<System.Data.Common.DbParameter>();
                prams.Add(DbHelper.GetParameter(connection,"dispatchMessageTypeId", messageTypeId));
                SqlCommandFactory.ExecuteCommand(connection, trans, sql, prams.ToArray());
                // The list is cleared and refilled because the second statement binds the type Id
                // under the marker name Id.
                prams.Clear();
                prams.Add(DbHelper.GetParameter(connection,"Id", messageTypeId));
                sql = DbHelper.ParseParameters(@"DELETE FROM [#_Schema_User_#].[DispatchMessageType] WHERE [Id] = @@Id", connection);
                SqlCommandFactory.ExecuteCommand(connection, trans, sql, prams.ToArray());
                trans.Commit();
            }
        }

        /// <summary>
        /// Writes 1 or 0 to the type row's Active column. This flag is separate from the per-script
        /// IsActive flag that MakeProduction sets, and GetRunningScripts filters only on the script
        /// flag.
        /// </summary>
        public static void SetActive(long id, bool active)
        {
            using (var connection = SqlCommandFactory.GetDatabase("AiDb"))
            {
                long isActive = active ? 1 : 0;
                var sql = DbHelper.ParseParameters("UPDATE [#_Schema_User_#].[DispatchMessageType] SET [Active] = @@active WHERE [Id] = @@id", connection);
                var prams = new List<System.Data.Common.DbParameter>();
                prams.Add(DbHelper.GetParameter(connection,"active", isActive));
                prams.Add(DbHelper.GetParameter(connection,"id", id));

                SqlCommandFactory.ExecuteCommand(connection, sql, prams.ToArray());
            }
        }
    }
}
