// Stand-in for the Windows domain that System.DirectoryServices(.AccountManagement) reach, which
// Mono lacks: the members RENRITIA.Library.Auth.ActiveDirectory calls. The domain is a small text
// file, named by the appSetting DirectoryAccountsFile or domainaccounts.txt beside the program:
// the line "domain NAME", then one "user password" line an account (# starts a comment).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public class Domain
    {
        private Domain(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public static Domain GetCurrentDomain()
        {
            var line = DomainFile.Lines().FirstOrDefault(a => a[0] == "domain");
            if (line == null)
                throw new InvalidOperationException("This computer is not joined to a domain: no domain line in " + DomainFile.Path);
            return new Domain(line[1]);
        }
    }

    internal static class DomainFile
    {
        public static string Path
        {
            get
            {
                var file = ConfigurationManager.AppSettings["DirectoryAccountsFile"];
                return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(file) ? "domainaccounts.txt" : file);
            }
        }

        public static IEnumerable<string[]> Lines()
        {
            return File.ReadAllLines(Path)
                .Select(a => a.Trim())
                .Where(a => a.Length > 0 && !a.StartsWith("#"))
                .Select(a => a.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries))
                .Where(a => a.Length == 2);
        }
    }
}

namespace System.DirectoryServices.AccountManagement
{
    using System.DirectoryServices.ActiveDirectory;

    public enum ContextType
    {
        Domain
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType, string name)
        {
            if (!string.Equals(name, Domain.GetCurrentDomain().Name, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The server could not be contacted: " + name);
        }

        /// <summary>
        /// True for a known account with its password; user names compare without case, as in a domain.
        /// </summary>
        public bool ValidateCredentials(string userName, string password)
        {
            return DomainFile.Lines().Any(a => a[0] != "domain"
                && string.Equals(a[0], userName, StringComparison.OrdinalIgnoreCase) && a[1] == password);
        }

        public void Dispose()
        {
        }
    }
}
