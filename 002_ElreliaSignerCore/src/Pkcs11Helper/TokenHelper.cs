using Elrelia.Signer.Core.Utils;
using Newtonsoft.Json;
using Net.Pkcs11Interop.PDF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Elrelia.Signer.Core.Pkcs11Helper
{
    /// <summary>
    /// Walks every listed PKCS#11 library and every token it exposes. One explorer is opened and
    /// disposed per library.
    /// </summary>
    public class TokenHelper
    {
        /// <summary>
        /// Read certificate filtered by a specific certificateId and
        /// token serial number
        /// </summary>
        /// <param name="certId"></param>
        /// <param name="providers"></param>
        /// <param name="pin"></param>
        /// <returns></returns>
        public static TokenCertificate ReadTokenCert(string certId, string pin, List<string> providers)
        {
            // Every certificate found is appended to CertificatePath, across all libraries and
            // tokens. When certId matches more than once, the last match wins. With no match, or no
            // key for the match, Certificate and TokenAttributes keep their initial values.
            var certificate = new TokenCertificate();

            foreach (var dllPath in providers)
            {
                if (!File.Exists(dllPath))
                    continue;

                using (var pkcsExplorer = new Pkcs11Explorer(dllPath))
                {
                    var tokens = pkcsExplorer.GetTokens();

                    foreach (var token in tokens)
                    {
                        List<PrivateKey> privateKeys;
                        List<Certificate> certificates;

                        // The same pin is used for every token of every library.
                        pkcsExplorer.GetTokenObjects(token, true, pin, out privateKeys, out certificates);

                        for (int i = 0; i < certificates.Count; i++)
                        {
                            Certificate tokenCertificate = certificates[i];
                            certificate.CertificatePath.Add(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(tokenCertificate.Data));
                            if (tokenCertificate.Id == certId)
                            {
                                // The key is the one that matches the certificate, as in GetCerts;
                                // a certificate without its key on the token is skipped.
                                PrivateKey privateKey = privateKeys.FirstOrDefault(x => tokenCertificate.Matches(x) == true);
                                if (privateKey == null)
                                    continue;
                                certificate.TokenAttributes = new TokenAttributes(dllPath, token.SerialNumber, token.Label, pin, privateKey.Label, privateKey.Id);
                                certificate.Certificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(tokenCertificate.Data);
                            }

                        }
                    }
                }
            }

            return certificate;
        }

        /// <summary>
        /// Returns a dictionary of all tokens, using the token serial number as the key and a 
        /// description as the value
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetTokens(Dictionary<string, string> libraries)
        {
            var dict = new Dictionary<string, string>();

            //Iterate through all providers in the configuration file and add all of their tokens to the response.
            foreach (var library in libraries)
            {
                // Libraries whose file is missing are skipped without notice.
                if (!File.Exists(library.Value))
                    continue;

                using (var pkcsExplorer = new Pkcs11Explorer(library.Value))
                {
                    var tokens = pkcsExplorer.GetTokens();

                    foreach (var token in tokens)
                    {
                        // A serial number seen again, for example when two libraries expose the same
                        // token, keeps the last library. The value reads as "Label - Model (library key)".
                        dict[token.SerialNumber] = $"{token.Label} - {token.Model} ({library.Key})";
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Returns a dictionary of all tokens, using the token serial number as the key and a 
        /// detail object as the value
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, TokenDetail> GetDetailedTokens(Dictionary<string, string> libraries)
        {
            var dict = new Dictionary<string, TokenDetail>();

            //Iterate through all providers in the configuration file and add all of their tokens to the response.
            foreach (var library in libraries)
            {
                if (!File.Exists(library.Value))
                    continue;

                using (var pkcsExplorer = new Pkcs11Explorer(library.Value))
                {
                    var tokens = pkcsExplorer.GetTokens();

                    foreach (var token in tokens)
                    {
                        // Same duplicate rule as GetTokens: a serial number seen twice keeps the last library.
                        dict[token.SerialNumber] = new TokenDetail()
                        {
                            ID = token.SerialNumber,
                            TokenName = $"{token.Label} - {token.Model} ({library.Key})",
                            LibraryName = library.Key,
                            LibraryPath = library.Value
                        };
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Gets all certificates from the requested token
        /// </summary>
        /// <param name="libraries"></param>
        /// <param name="tokenSerialNumber"></param>
        /// <param name="password"></param>
        public static List<TokenCertificate> GetCerts(Dictionary<string, string> libraries, string tokenSerialNumber, string password = null)
        {
            var certList = new List<TokenCertificate>();

            // Get all available libraries.
            foreach (var dll in libraries.Select(x => x.Value).ToList())
            {
                if (!File.Exists(dll))
                    continue;

                // Explore each library to see if the token with the requested serial number is found here.
                using (var pkcsExplorer = new Pkcs11Explorer(dll))
                {
                    var tokens = pkcsExplorer.GetTokens();
                    // Only the first token with this serial is used within this library. Later
                    // libraries are still searched, so a token reached through two libraries
                    // yields entries from both.
                    var token = tokens.FirstOrDefault(x => x.SerialNumber == tokenSerialNumber);
                    List<PrivateKey> privateKeys = null;
                    List<Certificate> certificates = null;

                    // If the requested token was not found in this library, move to the next one.
                    if (token == null)
                        continue;

                    // Get all of the cert objects for the requested token.
                    pkcsExplorer.GetTokenObjects(token, true, password, out privateKeys, out certificates);

                    // One list per token, shared by every TokenCertificate added below and filled
                    // for the whole loop. Each entry's path therefore ends up holding all
                    // certificates of the token, including later ones.
                    var certChain = new List<Org.BouncyCastle.X509.X509Certificate>();
                    for (int i = 0; i < certificates.Count; i++)
                    {
                        var cert = certificates[i];

                        // Doubled braces are literal, giving for example: Cert in
                        // token={label:'Sign', id:'01'}
                        LogHelper.Log.Debug($"Cert in token={{label:'{cert.Label}', id:'{cert.Id}'}}");

                        // Added before the id check so certificates without an id still appear in
                        // the path.
                        certChain.Add(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.Data));

                        // If the certificate has an id, look for the private key that matches it.
                        if (!String.IsNullOrEmpty(cert.Id))
                        {
                            var privateKey = privateKeys.FirstOrDefault(x => cert.Matches(x).Value);
                            if (privateKey == null)
                            {
                                LogHelper.Log.Error($"No matching private key found for certificate={{label:'{cert.Label}', id:'{cert.Id}'}}");
                                continue;
                            }

                            // The pin is left null here; the password travels on
                            // TokenCertificate.Password instead.
                            var tokenAtt = new TokenAttributes(dll, token.SerialNumber, token.Label, null, privateKey.Label, privateKey.Id);
                            var certificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.Data);

                            certList.Add(new TokenCertificate()
                            {
                                Name = cert.Label,
                                TokenAttributes = tokenAtt,
                                Certificate = certificate,
                                CertificatePath = certChain,
                                Password = password
                            });
                        }
                    }
                }
            }

            // Thrown when no library held the token, or when none of its certificates had an id
            // and a matching key.
            if (certList == null || certList.Count == 0)
                throw new Exception("Failed to locate the requested token and no alternative token could be found.");

            return certList;
        }
    }
}
