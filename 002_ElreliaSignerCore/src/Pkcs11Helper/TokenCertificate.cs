/*
 * Bundles a BouncyCastle certificate with a certificate list, token attributes and descriptive
 * strings; the constructor only creates an empty list, so every other member starts null.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.X509;

namespace Elrelia.Signer.Core.Pkcs11Helper {
    public class TokenCertificate {

        public TokenCertificate() {
            CertificatePath = new List<X509Certificate>();
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public String Password { get; set; }

        public TokenAttributes TokenAttributes { get; set; }

        public X509Certificate Certificate { get; set; }
        public List<X509Certificate> CertificatePath { get; set; }
    }
}
