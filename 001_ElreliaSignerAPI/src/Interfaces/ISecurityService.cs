/*
 * Declares password login, registration and a check for prior registration.
 */
using Elrelia.Signer.API.DataTransferObjects;

namespace Elrelia.Signer.API.Interfaces
{
    public interface ISecurityService
    {
        bool Login(string password);

        bool Register(string password);

        bool CheckHasBeenRegistered();
    }
}
