using System.Data.SqlClient;

namespace RENRITIA.Library.Domain.Interfaces
{
    /// <summary>
    /// interface used for data sources, used by script developers and not intended
    /// to be used by general clients or server components
    /// </summary>
    public interface IScriptingDataSource
    {
        void Initialize(IScriptingManagerHost host);

        void Start();

        void Stop();

        /// <summary>
        /// This returns a DataSourceState, the same type the management Datasources route lists.
        /// </summary>
        DataSourceState GetState();
    }//end IScriptingDataSource
}
