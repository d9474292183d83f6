/*
 * Checks a username and password against the domain the current machine belongs to, returning
 * false instead of throwing on any failure.
 */
using BitFactory.Logging;
using RENRITIA.Library.Domain.Interfaces;
using System;
using System.DirectoryServices.AccountManagement;

namespace RENRITIA.Library.Auth
{
    public class ActiveDirectory : IAuthorize
    {
        private const string LogCategory = "ActiveDirectory";

        public bool ValidateUser(string username, string password)
        {
            try
            {
                // The domain name is looked up again on every call, so a machine outside any
                // domain fails here and ends in the catch.
                String dn = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name;

                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, dn))
                {
                    // An empty password would bind anonymously and pass.
                    return !String.IsNullOrEmpty(password) && pc.ValidateCredentials(username, password);
                }
            }
            catch (Exception err)
            {
                // Any exception, from the domain lookup or the credential check, is logged as
                // critical and the method falls through to false.
                ConfigLogger.Instance.LogCritical(LogCategory, err);
            }

            return false;
        }

    }
}
