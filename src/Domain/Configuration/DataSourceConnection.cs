/*
 * Mirrors a named connection string from the .NET configuration system as a plain settable object,
 * converting to and from ConnectionStringSettings by copying the name, provider name and
 * connection string.
 */
using System;
using System.Configuration;

namespace RENRITIA.Library.Domain.Configuration
{
    public class DataSourceConnection
    {
        public DataSourceConnection() { }
        public DataSourceConnection(ConnectionStringSettings setting)
        {
            this.Name = setting.Name;
            this.ProviderName = setting.ProviderName;
            this.ConnectionString = setting.ConnectionString;
        }
        public String Name { get; set; }
        public String ProviderName { get; set; }
        public String ConnectionString { get; set; }

        /// <summary>
        /// A new ConnectionStringSettings is built on each call, so changes made to it do not flow
        /// back into this object.
        /// </summary>
        public ConnectionStringSettings GetConnectionStringSetting()
        {
            return new ConnectionStringSettings() { ConnectionString = this.ConnectionString, Name = this.Name, ProviderName = this.ProviderName };
        }

        /// <summary>
        /// Overwrites all three values from the given setting, which must not be null.
        /// </summary>
        public void SetConnectionString(ConnectionStringSettings currentConnectionStringSetting)
        {
            this.Name = currentConnectionStringSetting.Name;
            this.ConnectionString = currentConnectionStringSetting.ConnectionString;
            this.ProviderName = currentConnectionStringSetting.ProviderName;

        }

    }
}
