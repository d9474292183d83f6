/*
 * Tests the pluggable user validators and Basic authentication on a WCF REST operation.
 * ProvidersValidateUsers creates each provider by type name and checks its verdict.
 * BasicAuthOnRestOperation chooses the provider through the HttpEndpointBasicAuthType appSetting,
 * hosts AuthProbe on a local port and sends a GET with or without an Authorization header.
 * SetAppSetting changes a setting for one test, and both tests that use it put the previous value
 * back before asserting.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using RENRITIA.Library.Domain.Interfaces;
using RENRITIA.Library.WCFExtensions;
using Xunit;

namespace RENRITIA.Library.Tests
{
    [ServiceContract]
    public interface IAuthProbe
    {
        [OperationContract]
        [BasicAuthenticationInvoker]
        [WebInvoke(Method = "GET", UriTemplate = "User", RequestFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        object UserInfo();
    }

    public class AuthProbe : IAuthProbe
    {
        public object UserInfo()
        {
            // The OK case asserts that the body holds "user " plus the name that was sent, so
            // after a successful check the request is expected to carry that name in its User-Name
            // header.
            return "user " + WebOperationContext.Current.IncomingRequest.Headers["User-Name"];
        }
    }

    public class AuthTests
    {
        /// <summary>
        /// Sets an appSetting for this run (null removes it) in the config Mono's ConfigurationManager keeps.
        /// </summary>
        /// <returns>the value it had</returns>
        internal static string SetAppSetting(string key, string value)
        {
            var old = ConfigurationManager.AppSettings[key];
            // Goes through the config system's non-public fields to its loaded Configuration, so
            // the change exists only in memory; nothing is saved to a file.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system);
            var settings = ((AppSettingsSection)config.GetSection("appSettings")).Settings;
            // Removing first leaves the key with only the new value, even when it already existed.
            settings.Remove(key);
            if (value != null)
                settings.Add(key, value);
            return old;
        }

        [Theory]
        [InlineData("AlwaysAuthorize", "anyone", "x", true)]
        [InlineData("AlwaysDeny", "admin", "Adm1n-Pass", false)]
        [InlineData("SimpleFile", "admin", "Adm1n-Pass", true)]
        [InlineData("SimpleFile", "admin", "wrong", false)]
        [InlineData("AppCore", "appuser", "S3cret-Token", true)]
        [InlineData("AppCore", "appuser", "wrong", false)]
        [InlineData("ActiveDirectory", "dispatcher", "Disp4tch!", true)]
        [InlineData("ActiveDirectory", "dispatcher", "wrong", false)]
        public void ProvidersValidateUsers(string provider, string user, string password, bool valid)
        {
            // The name resolves inside the RENRITIA.Library assembly. A name that matches no type
            // gives null, and CreateInstance then throws, failing the case. AlwaysDeny refuses
            // even the admin pair that SimpleFile accepts.
            var auth = (IAuthorize)Activator.CreateInstance(Type.GetType("RENRITIA.Library.Auth." + provider + ", RENRITIA.Library"));
            Assert.Equal(valid, auth.ValidateUser(user, password));
        }

        [Fact]
        public void AppCoreRefusesWhenTheTokenServerCannotBeReached()
        {
            // The loopback discard port serves as a token server that cannot be reached, so the
            // provider has to answer false.
            var url = SetAppSetting("AppCoreAuthUrl", "http://127.0.0.1:9/token");
            var valid = new Auth.AppCore().ValidateUser("appuser", "S3cret-Token");
            // Restored before asserting, so a failed assertion does not leave the unreachable URL
            // for later tests.
            SetAppSetting("AppCoreAuthUrl", url);
            Assert.False(valid);
        }

        [Theory]
        [InlineData("RENRITIA.Library.Auth.SimpleFile", "admin:Adm1n-Pass", HttpStatusCode.OK)]
        [InlineData("RENRITIA.Library.Auth.SimpleFile", null, HttpStatusCode.Unauthorized)]
        [InlineData("RENRITIA.Library.Auth.SimpleFile", "admin:wrong", HttpStatusCode.Unauthorized)]
        [InlineData(null, "anyone:x", HttpStatusCode.Unauthorized)]
        [InlineData("No.Such.Provider", "admin:Adm1n-Pass", HttpStatusCode.Unauthorized)]
        public void BasicAuthOnRestOperation(string authType, string credentials, HttpStatusCode expected)
        {
            var old = SetAppSetting("HttpEndpointBasicAuthType", authType);
            HttpWebResponse response;
            string body;
            using (var host = new WebServiceHost(typeof(AuthProbe), new Uri("http://127.0.0.1:8740/")))
            {
                host.Open();
                var request = WebRequest.Create("http://127.0.0.1:8740/User");
                if (credentials != null)
                    request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials));
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // GetResponse throws on a 401, but the exception carries the response. The
                    // filter lets failures that have no response, such as a refused connection,
                    // propagate.
                    response = (HttpWebResponse)ex.Response;
                }
                using (var reader = new StreamReader(response.GetResponseStream()))
                    body = reader.ReadToEnd();
            }
            SetAppSetting("HttpEndpointBasicAuthType", old);

            Assert.Equal(expected, response.StatusCode);
            // Only the OK rows are sure to have credentials, so the name is split out only there.
            // Every refusal, including a missing or unknown provider, must ask for Basic
            // authentication with realm "ail".
            if (expected == HttpStatusCode.OK)
                Assert.Contains("user " + credentials.Split(':')[0], body);
            else
                Assert.Equal("Basic realm=\"ail\"", response.Headers["WWW-Authenticate"]);
        }
    }
}
