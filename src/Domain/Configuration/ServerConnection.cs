/*
 * Holds a server's database connection settings and derives a display label and an ADO.NET
 * provider invariant name from the connection type.
 */
using System;
using RENRITIA.Library.DataAccess;

namespace RENRITIA.Library.Domain.Configuration
{
    public class ServerConnection
    {

        public DbHelper.DatabaseConnectionTypeEnum ConnectionType { get; set; }
        public string SchemaUser { get; set; }
        public string AilNode { get; set; }
        public string AilConnectionString { get; set; }
        public string AilProviderName { get; set; }

        public override string ToString()
        {
            // A null or empty node gives the placeholder label. Otherwise the node and the type
            // name are joined, so node "A1" with SqlServer gives "A1-SqlServer".
            if (string.IsNullOrEmpty(AilNode) == true)
            { return "{Not Defined}"; }
            return string.Format("{0}-{1}", this.AilNode, this.ConnectionType);
        }
        public string GetConnectionString()
        {
            return AilConnectionString;
        }
        public string GetProviderName()
        {
            switch (ConnectionType)
            {
                case DbHelper.DatabaseConnectionTypeEnum.SqlServer: return "System.Data.SqlClient";
                case DbHelper.DatabaseConnectionTypeEnum.Oracle: return "Oracle.DataAccess.Client";
                case DbHelper.DatabaseConnectionTypeEnum.CompactEdition: return "System.Data.SqlServerCe.4.0";
            }
            // Any connection type other than the three mapped above ends here with an exception.
            throw new ApplicationException("Unsupported database type");
        }
    }
}
