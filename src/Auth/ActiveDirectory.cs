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
                String dn = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name;

                using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, dn))
                {
                    return pc.ValidateCredentials(username, password);
                }
            }
            catch (Exception err)
            {
                ConfigLogger.Instance.LogCritical(LogCategory, err);
            }

            return false;
        }

    }
}
