/*
 * Signs any file as a detached PKCS#7: the source is copied unchanged to the destination and the
 * signature is written next to it.
 */
using System.IO;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Signatures;
using Elrelia.Signer.Core.Utils;

namespace Elrelia.Signer.Core.Signers
{
   public class FileSigner : Signer
    {

        public FileSigner(string source, string destination, Certificate cert) : base(source, destination, cert)
        {
        }

        public override void Sign(Configuration signatureData)
        {
            base.Sign(signatureData);
            byte[] data = File.ReadAllBytes(source);
            byte[] signature =
                SignatureFactory.GetFileSignature(
                    data,
                    cert).GetSignature();

            File.WriteAllBytes(destination, data);
            // ChangeExtension swaps only the last extension, so a destination of "out/report.docx"
            // gets its signature in "out/report.p7s".
            File.WriteAllBytes(Path.ChangeExtension(destination, ".p7s"), signature);
        }

        
    }
}
