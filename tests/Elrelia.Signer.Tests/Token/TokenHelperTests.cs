/*
 * Tests TokenHelper's token listing, certificate reading and PIN login on a SoftHSM token through
 * real PKCS#11 libraries. Libraries gives the library map every test passes, including a path that
 * does not exist, so each call must skip that path. Serial finds the test token's serial through
 * GetTokens, and Cert reads the expected certificates from the test data directory. One test
 * writes an extra CA certificate to the token with pkcs11-tool and deletes it in finally, so the
 * token stays as the other tests expect.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elrelia.Signer.Core.Pkcs11Helper;
using Elrelia.Signer.Tests.Support;
using Net.Pkcs11Interop.Common;
using Org.BouncyCastle.X509;
using Xunit;

namespace Elrelia.Signer.Tests.Token
{
    // TokenHelper on the SoftHSM token "ElreliaTest" (keys and certificates 01 "Elrelia Signer", 02 "Elrelia Other").
    public class TokenHelperTests
    {
        internal static Dictionary<string, string> Libraries()
        {
            // The value of TestEnv.Dir is read and discarded before TestEnv.SoftHsmLibrary is
            // taken.
            _ = TestEnv.Dir;
            return new Dictionary<string, string> { { "Missing", "/nonexistent/libtoken.so" }, { "SoftHSM", TestEnv.SoftHsmLibrary } };
        }

        internal static string Serial()
        {
            // Single fails the test if no token label or more than one starts with "ElreliaTest -
            // "; the key is the token's serial.
            return TokenHelper.GetTokens(Libraries()).Single(x => x.Value.StartsWith("ElreliaTest - ")).Key;
        }

        private static X509Certificate Cert(string name)
        {
            return new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(TestEnv.Dir, name + ".der")));
        }

        [Fact]
        public void GetTokensAndDetailedTokensListTheTokenAndSkipAMissingLibrary()
        {
            var tokens = TokenHelper.GetTokens(Libraries());
            var detailed = TokenHelper.GetDetailedTokens(Libraries());

            // The listed name ends with the map's name for the library in parentheses, here
            // "SoftHSM".
            string serial = tokens.Single(x => x.Value == "ElreliaTest - SoftHSM v2 (SoftHSM)").Key;
            Assert.Equal("ElreliaTest - SoftHSM v2 (SoftHSM)", detailed[serial].TokenName);
            Assert.Equal(TestEnv.SoftHsmLibrary, detailed[serial].LibraryPath);
            Assert.Equal("SoftHSM", detailed[serial].LibraryName);
            // The missing library adds no entry and makes neither call throw.
            Assert.DoesNotContain(detailed.Values, x => x.LibraryName == "Missing");
        }

        [Fact]
        public void GetCertsFindsBothCertificatesWithTheirKeys()
        {
            var certs = TokenHelper.GetCerts(Libraries(), Serial(), TestEnv.Pin);

            // Sorted by name, since the order GetCerts returns is not part of what is checked.
            Assert.Equal(new[] { "Elrelia Other", "Elrelia Signer" }, certs.Select(x => x.Name).OrderBy(x => x));
            var signer = certs.Single(x => x.Name == "Elrelia Signer");
            Assert.Equal(Cert("signer"), signer.Certificate);
            Assert.Equal("01", signer.TokenAttributes.CkaId);
            // Each entry carries the PIN it was read with.
            Assert.Equal(TestEnv.Pin, signer.Password);
            Assert.Equal(Cert("other"), certs.Single(x => x.Name == "Elrelia Other").Certificate);
            Assert.Equal("02", certs.Single(x => x.Name == "Elrelia Other").TokenAttributes.CkaId);
        }

        [Fact]
        public void ReadTokenCertPicksTheCertificateAndItsKeyByIdSkippingAMissingLibrary()
        {
            // Looks up only by CKA_ID across all library paths, the missing one included.
            var token = TokenHelper.ReadTokenCert("02", TestEnv.Pin, Libraries().Values.ToList());

            Assert.Equal(Cert("other"), token.Certificate);
            Assert.Equal("Elrelia Other", token.TokenAttributes.CkaLabel);
            Assert.Equal("02", token.TokenAttributes.CkaId);
            // With only the token's two certificates the path has two entries; the next test adds
            // the CA and sees three.
            Assert.Equal(2, token.CertificatePath.Count);
        }

        [Fact]
        public void GetTokensAndDetailedTokensListATokenOnceWhenTwoLibrariesExposeIt()
        {
            var libraries = Libraries();
            // A second map name for the same library file; the token must still be listed once in
            // both lists.
            libraries.Add("SoftHSM again", TestEnv.SoftHsmLibrary);

            Assert.Single(TokenHelper.GetTokens(libraries), x => x.Value.StartsWith("ElreliaTest - "));
            Assert.Single(TokenHelper.GetDetailedTokens(libraries).Values, x => x.TokenName.StartsWith("ElreliaTest - "));
        }

        // The token also holds the CA certificate (id 00, no key), so each certificate's place differs from its key's.
        [Fact]
        public void ReadTokenCertPairsEachCertificateWithItsKeyBesideACaCertificate()
        {
            // pkcs11-tool logs in to the ElreliaTest token through the same SoftHSM library with
            // the test PIN.
            string module = "--module " + TestEnv.SoftHsmLibrary + " --token-label ElreliaTest --login --pin " + TestEnv.Pin;
            // The CA certificate goes in with id 00 and no matching key, so pairing by position
            // would give each certificate the wrong key.
            TestEnv.Run("pkcs11-tool", module + " --write-object \"" + Path.Combine(TestEnv.Dir, "ca.der") + "\" --type cert --id 00 --label \"Elrelia CA\"");
            try
            {
                var other = TokenHelper.ReadTokenCert("02", TestEnv.Pin, Libraries().Values.ToList());
                var signer = TokenHelper.ReadTokenCert("01", TestEnv.Pin, Libraries().Values.ToList());

                Assert.Equal(3, other.CertificatePath.Count);
                Assert.Equal((Cert("other"), "Elrelia Other", "02"), (other.Certificate, other.TokenAttributes.CkaLabel, other.TokenAttributes.CkaId));
                Assert.Equal((Cert("signer"), "Elrelia Signer", "01"), (signer.Certificate, signer.TokenAttributes.CkaLabel, signer.TokenAttributes.CkaId));
            }
            finally
            {
                // Removes the CA object even if an assertion failed, so later tests see only the
                // two certificates.
                TestEnv.Run("pkcs11-tool", module + " --delete-object --type cert --id 00");
            }
        }

        [Fact]
        public void GetCertsWithAWrongPinFailsWithPinIncorrect()
        {
            // A wrong PIN surfaces as the Pkcs11Exception from login carrying CKR_PIN_INCORRECT,
            // not as an empty list.
            var e = Assert.Throws<Pkcs11Exception>(() => TokenHelper.GetCerts(Libraries(), Serial(), "9999"));
            Assert.Equal(CKR.CKR_PIN_INCORRECT, e.RV);
        }
    }
}
