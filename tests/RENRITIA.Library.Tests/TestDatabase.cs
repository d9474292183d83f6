using System;
using System.Configuration;
using System.IO;
using SqlServerStandIn;

namespace RENRITIA.Library.Tests
{
    /// <summary>
    /// Call Create() at the start of a test (e.g. from the test class's constructor) to get a fresh
    /// database from the shipped schema, at the place the AiDb connection string names.
    /// </summary>
    public static class TestDatabase
    {
        public static void Create()
        {
            StandInFactory.CreateDatabase(ConfigurationManager.ConnectionStrings["AiDb"].ConnectionString,
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataAccess", "Schema.sql"),
                ConfigurationManager.AppSettings["SchemaUser"]);
        }
    }
}
