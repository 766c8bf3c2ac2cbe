// Stand-in for the Pkcs11Interop.PDF package, which is not served here: only what the project calls.

namespace Net.Pkcs11Interop.PDF
{
    /// <summary>
    /// Hash algorithm that Pkcs11RsaSignature uses before signing with RSA on the token.
    /// </summary>
    public enum HashAlgorithm
    {
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }
}
