/*
 * Maps the suite's HashAlgorithm values to their standard dotted OIDs. Those OIDs are then used to
 * get BouncyCastle digests, to hash data and to wrap a hash in a DigestInfo for RSA signing, so
 * GetHashGenerator and CreateDigestInfo both depend on GetHashOid.
 */
namespace Elrelia.Signer.Core.Utils
{
    using System;
    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Security;

    public static class HashHelper
    {
        /// <summary>
        /// OID of the hash algorithm.
        /// </summary>
        public static string GetHashOid(HashAlgorithm hashAlgorithm)
        {
            switch (hashAlgorithm)
            {
                case HashAlgorithm.SHA1:
                    return "1.3.14.3.2.26";
                case HashAlgorithm.SHA256:
                    return "2.16.840.1.101.3.4.2.1";
                case HashAlgorithm.SHA384:
                    return "2.16.840.1.101.3.4.2.2";
                case HashAlgorithm.SHA512:
                    return "2.16.840.1.101.3.4.2.3";
                case HashAlgorithm.MD5:
                    return "1.2.840.113549.2.5";
                default:
                    // Any other enum value throws here, and therefore also throws from
                    // GetHashGenerator.
                    throw new NotSupportedException("Unsupported hash algorithm " + hashAlgorithm);
            }
        }

        public static IDigest GetHashGenerator(HashAlgorithm hashAlgorithm)
        {
            // DigestUtilities accepts an OID string as the algorithm name.
            return DigestUtilities.GetDigest(GetHashOid(hashAlgorithm));
        }

        /// <summary>
        /// Hashes the data; the digest is reset afterwards and can be used again.
        /// </summary>
        public static byte[] ComputeDigest(IDigest digest, byte[] data)
        {
            // The buffer is sized by the digest, for example 32 bytes for SHA-256.
            byte[] hash = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(data, 0, data.Length);
            // DoFinal writes the hash and resets the digest to its initial state.
            digest.DoFinal(hash, 0);
            return hash;
        }

        /// <summary>
        /// The DER DigestInfo (algorithm and hash) that PKCS#1 v1.5 signs.
        /// </summary>
        public static byte[] CreateDigestInfo(byte[] hash, string oid)
        {
            // The parameters are an explicit DER NULL. The OID must name the algorithm that
            // produced the hash, typically the result of GetHashOid.
            return new DigestInfo(new AlgorithmIdentifier(new DerObjectIdentifier(oid), DerNull.Instance), hash).GetDerEncoded();
        }
    }
}
