/*
 * Rejects every login attempt without looking at the username or password.
 */
using RENRITIA.Library.Domain.Interfaces;

namespace RENRITIA.Library.Auth
{
    public class AlwaysDeny : IAuthorize
    {
        public bool ValidateUser(string username, string password)
        {
            return false;
        }
    }
}
