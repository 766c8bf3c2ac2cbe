/*
 * Forwards the registration check, password validation and password setting to
 * Core.Security.SecurityConfiguration. Register returns true whenever SetPassword returns without
 * throwing.
 */
using Elrelia.Signer.API.Interfaces;
using Core = Elrelia.Signer.Core;

namespace Elrelia.Signer.API.Services {
    public class SecurityService : ISecurityService {
        public bool CheckHasBeenRegistered() {
            return Core.Security.SecurityConfiguration.IsInitialized;
        }

        public bool Login(string password) {
            return Core.Security.SecurityConfiguration.ValidatePassword(password);
        }

        public bool Register(string password) {
            Core.Security.SecurityConfiguration.SetPassword(password);
            return true;
        }
    }
}
