using System;
using System.Configuration;
using System.Reflection;
using System.Web;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("RENRITIA.Library.Tests.ConfigTestFramework", "RENRITIA.Library.Tests")]

namespace RENRITIA.Library.Tests
{
    /// <summary>
    /// Under Mono the first real use of HttpUtility swaps ConfigurationManager's config system, and
    /// the test runner's AppSettings then read null: use it once here and put the config system back.
    /// Mono gives xunit's AppDomain a BaseDirectory without the trailing '/' a program's has (ScriptEngine
    /// appends "RENRITIA.Library.dll" to it): add it.
    /// </summary>
    public class ConfigTestFramework : XunitTestFramework
    {
        public ConfigTestFramework(IMessageSink messageSink) : base(messageSink)
        {
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var dummy = ConfigurationManager.AppSettings;
            var saved = field?.GetValue(null);
            HttpUtility.UrlEncode("a b");
            field?.SetValue(null, saved);
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(AppDomain.CurrentDomain);
            if (setup != null && !setup.ApplicationBase.EndsWith("/"))
                setup.ApplicationBase += "/";
        }
    }
}
