/*
 * Hash choices for GetHashForSource, mapped to the core enum.
 */
namespace Elrelia.Signer.API.DataTransferObjects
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
