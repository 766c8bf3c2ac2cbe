/*
 * Selectable digest algorithms; the token signer is created with SHA256.
 */
namespace Elrelia.Signer.Core.Utils
{
    public enum HashAlgorithm
    {
        SHA1,
        SHA256,
        SHA384,
        SHA512,
        MD5
    }
}
