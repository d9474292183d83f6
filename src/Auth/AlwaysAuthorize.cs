/*
 * Accepts every username and password, logging the username at debug level with the password
 * masked.
 */
using BitFactory.Logging;
using RENRITIA.Library.Domain.Interfaces;
using System;

namespace RENRITIA.Library.Auth
{
    public class AlwaysAuthorize : IAuthorize
    {
        private const string LogCategory = "AlwaysAuthorize";
        public bool ValidateUser(string username, string password)
        {
            ConfigLogger.Instance.LogDebug(LogCategory, String.Format("Authenticating user: {0} password:****", username));
            // No check is made and the password is never read.
            return true;
        }
    }
}
