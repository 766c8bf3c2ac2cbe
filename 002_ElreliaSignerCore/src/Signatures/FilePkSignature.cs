/*
 * Builds a detached PKCS#7/CMS signature for a byte array with an exportable RSA private key,
 * without calling a token. GetSignature hashes the data with SHA-256 and puts that hash, the
 * content type and the signing time into signed attributes. It then hashes their DER encoding,
 * wraps that hash as a DigestInfo and runs it through the private-key RSA operation in Encrypt.
 * The result is packed with the signer's issuer and serial number and the certificate path into a
 * SignedData whose content is left out, so the original bytes must be kept beside the signature.
 */
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Utils;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using System;
using System.Collections.Generic;

namespace Elrelia.Signer.Core.Signatures
{
    /// <summary>
    /// Firma del binario en formato P7 empleando una llave privada exportable
    /// </summary>
    public class FilePkSignature : ISignature<byte[]>
    {
        /// <summary>
        /// Bytes to be signed; they are only hashed and never embedded in the output.
        /// </summary>
        private byte[] data;
        private CertificateExportablePk certificate;
        /// <summary>
        /// Constructor de la firma binaria con llave privada
        /// </summary>
        /// <param name="data">Binario a Firmar</param>
        /// <param name="signingCertificate">Certificado con el cuál opera la firma</param>
        public FilePkSignature(byte[] data, CertificateExportablePk signingCertificate)
        {
            this.data = data;
            this.certificate = signingCertificate;
        }
        /// <summary>
        /// Consigue la firma del archivo.
        /// </summary>
        /// <returns></returns>
        public byte[] GetSignature()
        {
            HashAlgorithm hashAlgorithm = HashAlgorithm.SHA256;
            string oid = HashHelper.GetHashOid(hashAlgorithm);
            IDigest digest = HashHelper.GetHashGenerator(hashAlgorithm);
            // This hash of the raw data goes into the message-digest attribute, and a verifier
            // recomputes it from the file kept alongside the signature.
            byte[] messageDigest = HashHelper.ComputeDigest(digest, data);

            Asn1EncodableVector signedAttributesVector = new Asn1EncodableVector();
            
            signedAttributesVector.Add(
                new Org.BouncyCastle.Asn1.Cms.Attribute(
                    new DerObjectIdentifier(OidHelper.PKCS9AtContentType), new DerSet(new DerObjectIdentifier(OidHelper.PKCS7IdData))
                    ));
            
            signedAttributesVector.Add(
                new Org.BouncyCastle.Asn1.Cms.Attribute(
                    new DerObjectIdentifier(OidHelper.PKCS9AtMessageDigest), new DerSet(new DerOctetString(messageDigest))
                    ));
            
            // The signing time is taken in UTC at the moment of signing, so two calls on the same
            // data give different attributes and therefore different signatures.
            signedAttributesVector.Add(
                new Org.BouncyCastle.Asn1.Cms.Attribute(
                    new DerObjectIdentifier(OidHelper.PKCS9AtSigningTime), new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(new DerUtcTime(DateTime.UtcNow)))
                    ));

            DerSet signedAttributes = new DerSet(signedAttributesVector);

            // The RSA operation covers the DER encoding of the attribute set rather than the data
            // itself, as CMS requires when signed attributes are present.
            byte[] signedAttributesHash = HashHelper.ComputeDigest(digest, signedAttributes.GetDerEncoded());
            byte[] digestInfoBytes = HashHelper.CreateDigestInfo(signedAttributesHash, oid);


            byte[] signedDigest = null;

            signedDigest = Encrypt(digestInfoBytes, certificate.Pk);


            SignerInfo signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(certificate.SigningCertificate.IssuerDN, certificate.SigningCertificate.SerialNumber)),
                new AlgorithmIdentifier(new DerObjectIdentifier(oid), null),
                signedAttributes,
                new AlgorithmIdentifier(new DerObjectIdentifier(OidHelper.PKCS1RsaEncryption), null),
                new DerOctetString(signedDigest),
                null);

            Asn1EncodableVector digestAlgorithmsVector = new Asn1EncodableVector();
            digestAlgorithmsVector.Add(new AlgorithmIdentifier(new DerObjectIdentifier(oid), null));

            ContentInfo encapContentInfo = new ContentInfo(new DerObjectIdentifier(OidHelper.PKCS7IdData), null);

            Asn1EncodableVector certificatesVector = new Asn1EncodableVector();
            // Every certificate of the path is re-encoded into the SignedData so a verifier can
            // build the chain from the signature alone.
            foreach (Org.BouncyCastle.X509.X509Certificate c in certificate.CertificatePath)
                certificatesVector.Add(Org.BouncyCastle.Asn1.X509.X509CertificateStructure.GetInstance(
                    Asn1Object.FromByteArray(c.GetEncoded())));

            Asn1EncodableVector signerInfosVector = new Asn1EncodableVector();
            signerInfosVector.Add(signerInfo.ToAsn1Object());

            SignedData signedData = new SignedData(
                new DerSet(digestAlgorithmsVector),
                encapContentInfo,
                new BerSet(certificatesVector),
                null,
                new DerSet(signerInfosVector));

            ContentInfo contentInfo = new ContentInfo(new DerObjectIdentifier(OidHelper.PKCS7IdSignedData), signedData);

            return contentInfo.GetDerEncoded();
        }

        /// <summary>
        /// Encripta un binario con la llave dada.
        /// </summary>
        /// <param name="data">Datos a encriptar</param>
        /// <param name="key">Llave para la encriptación</param>
        /// <returns>Retorna el arreglo de bytes encriptados</returns>
        static byte[] Encrypt(byte[] data, AsymmetricKeyParameter key)
        {
            // PKCS#1 v1.5 padding over raw RSA with the private key is the signing primitive. With
            // a 2048-bit key the engine takes up to 245 bytes per block (256 minus 11 bytes of
            // padding), so a SHA-256 DigestInfo goes through in one step, with ptr at 0 and
            // bufferSize equal to its length.
            IAsymmetricBlockCipher engine = new Org.BouncyCastle.Crypto.Encodings.Pkcs1Encoding(new RsaEngine());
            engine.Init(true, key);
            int blockSize = engine.GetInputBlockSize();

            List<byte> encrypted = new List<byte>();
            for (int ptr = 0; ptr < data.Length; ptr += blockSize)
            {
                int bufferSize = Math.Min(blockSize, data.Length - ptr * blockSize);
                encrypted.AddRange(engine.ProcessBlock(data, ptr, bufferSize));
            }

            return encrypted.ToArray();
        }
    }
}
