// Stand-in for SQL Server (the System.Data.SqlClient provider): an ADO.NET provider that keeps the
// database in a SQLite file through Mono.Data.Sqlite and translates the T-SQL that SQLite lacks.
// Registered under the invariant name "SqlServerStandIn" in <system.data><DbProviderFactories>.
using System.Data.Common;
using System.IO;

namespace SqlServerStandIn
{
    public sealed class StandInFactory : DbProviderFactory
    {
        public static readonly StandInFactory Instance = new StandInFactory();

        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }

        /// <summary>
        /// Creates a fresh database (an existing file is replaced) from a T-SQL schema file whose
        /// [#_Schema_User_#] placeholder is set to schemaUser.
        /// </summary>
        public static void CreateDatabase(string connectionString, string schemaFile, string schemaUser = "main")
        {
            File.Delete((string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"]);
            using (var cn = new StandInConnection { ConnectionString = connectionString })
            {
                cn.Open();
                var cmd = cn.CreateCommand();
                cmd.CommandText = File.ReadAllText(schemaFile).Replace("#_Schema_User_#", schemaUser);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// mono SqlServerStandIn.exe &lt;database file&gt; &lt;schema file&gt;
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                System.Console.Error.WriteLine("usage: mono SqlServerStandIn.exe <database file> <schema file>");
                return 2;
            }
            CreateDatabase("Data Source=" + args[0], args[1]);
            return 0;
        }
    }
}
