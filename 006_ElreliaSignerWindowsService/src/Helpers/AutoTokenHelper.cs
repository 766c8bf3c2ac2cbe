using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Pkcs11Helper;
using Elrelia.Signer.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elrelia.Signer.WindowsService.Helpers
{
    /// <summary>
    /// CertSelectForm's automatic choice without a window: the token and the certificate are given
    /// by their index in the lists the configured providers give, and the PIN comes with the request.
    /// </summary>
    public class AutoTokenHelper
    {
        /// <summary>
        /// Null when there is no token or certificate at the index, or the token cannot be read
        /// (e.g. a wrong PIN).
        /// </summary>
        public Certificate AutoResolve(string pass, int targetToken, int targetCert)
        {
            Configuration config = Configuration.Load();
            Dictionary<string, string> d_dll = config.Providers.ToList().ToDictionary(x => x.Name, x => x.Hardware);

            Dictionary<string, string> tokens;
            List<TokenCertificate> certs;
            try
            {
                tokens = TokenHelper.GetTokens(d_dll);
                if (targetToken < 0 || targetToken >= tokens.Count)
                    return null;

                certs = TokenHelper.GetCerts(d_dll, tokens.Keys.ElementAt(targetToken), pass);
            }
            catch (Exception e)
            {
                LogHelper.Log.Error("Could not read the certificates of the device", e);
                return null;
            }

            if (targetCert < 0 || targetCert >= certs.Count)
                return null;

            return new CertificateToken(certs[targetCert]);
        }
    }
}
