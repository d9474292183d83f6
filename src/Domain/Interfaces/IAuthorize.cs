/*
 * Contract for login checks, where true means the username and password are accepted.
 */
namespace RENRITIA.Library.Domain.Interfaces
{
    public interface IAuthorize
    {
        bool ValidateUser(string username, string password);
    }
}
