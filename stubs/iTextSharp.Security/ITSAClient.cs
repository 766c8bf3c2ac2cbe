// Adapter, not a served library: iText 5's ITSAClient, which iTextSharp.LGPLv2.Core (iText 4.1.6) lacks.
// The port's MakeSignature takes its own ITsaClient; AsTsaClient hands an ITSAClient on to it.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using iTextSharp.text.pdf;

namespace iTextSharp.text.pdf.security
{
    /// <summary>A time-stamp authority client as iText 5 calls it.</summary>
    public interface ITSAClient
    {
        int GetTokenSizeEstimate();

        IDigest GetMessageDigest();

        /// <summary>Returns the time-stamp token for the imprint (the signature value hashed with GetMessageDigest()).</summary>
        byte[] GetTimeStampToken(byte[] imprint);
    }

    public static class TsaClientAdapter
    {
        /// <summary>The port's ITsaClient for an ITSAClient (null for null).</summary>
        public static ITsaClient AsTsaClient(this ITSAClient client)
        {
            return client == null ? null : new PortTsaClient(client);
        }

        class PortTsaClient : ITsaClient
        {
            readonly ITSAClient client;

            public PortTsaClient(ITSAClient client)
            {
                this.client = client;
            }

            public int GetTokenSizeEstimate()
            {
                return client.GetTokenSizeEstimate();
            }

            public byte[] GetTimeStampToken(PdfPkcs7 caller, byte[] imprint)
            {
                // The port hands a SHA-1 of the signature value; iText 5 stamps the signature value
                // hashed with the client's own digest, so that is what the client gets.
                byte[] signatureValue = Asn1OctetString.GetInstance(caller.GetEncodedPkcs1()).GetOctets();
                return client.GetTimeStampToken(DigestAlgorithms.Digest(client.GetMessageDigest(), signatureValue));
            }
        }
    }
}
