/*
 * Contract to log in, yielding a Usuario or null, and to change a user's password.
 */
using Cajas.Core.Models;

namespace Cajas.Core.Interfaces;

public interface IAuthService
{
    Usuario? Login(string username, string password);
    void CambiarPassword(int userId, string newPassword);
}
