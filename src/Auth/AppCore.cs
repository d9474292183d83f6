/*
 * Validates credentials by posting a password-grant form to a token endpoint and treating any JSON
 * reply without an error field as success.
 */
using BitFactory.Logging;
using RENRITIA.Library.Domain.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;

namespace RENRITIA.Library.Auth
{
    public class AppCore : IAuthorize
    {
        private const string LogCategory = "AppCore";
        public bool ValidateUser(string username, string password)
        {
            String url = ConfigurationManager.AppSettings["AppCoreAuthUrl"];
            // When the AppCoreAuthUrl app setting is missing or empty, a local endpoint on port
            // 9000 is used instead.
            if (string.IsNullOrEmpty(url))
            {
                url = "http://localhost:9000/token";
            }
            Dictionary<string, string> args = new Dictionary<string, string>();
            args["grant_type"] = "password";
            args["username"] = username;
            args["password"] = password;
            try
            {
                dynamic d = JsonConvert.DeserializeObject(SimpleRestClient.PostForm(url, args));
                // A missing error member reads as null on the dynamic object, so success does not
                // depend on any token field being present in the reply.
                if ((string)d.error != null)
                {
                    string s = (string)d.error_description;
                    ConfigLogger.Instance.LogWarning(LogCategory, "Authentication failed for " + username + " " + s);
                    return false;
                }
                else
                {
                    ConfigLogger.Instance.LogDebug(LogCategory, "Authentication success for " + username);
                }
            }
            catch (Exception err)
            {
                // Network failures, unparsable replies and any other exception are logged as
                // critical and count as a rejection.
                ConfigLogger.Instance.LogCritical(LogCategory, err);
                return false;
            }

            return true;
        }


    }
}
