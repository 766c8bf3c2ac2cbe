using System.Text;
using Elrelia.Signer.Core.Utils;

namespace Elrelia.Signer.API.DataTransferObjects.Certificates  {
    /// <summary>
    /// PKCS11 based certificate that is a hardware asset. 
    /// </summary>
    public class TokenCertificateDTO : CertificateDTO
    {
        /// <summary>
        /// Certificate's actual serial number. 
        /// </summary>
        public long SerialNumber { get; set; }

        /// <summary>
        /// The subject's CN
        /// </summary>
        public override string Name
        {
            // Derived from SubjectDN on every read; the override has no setter, so assigning Name
            // through the base type is not possible at compile time here.
            get
            {
                return CertificateInfoHelper.GetCN(this.SubjectDN);
            }
        }

        /// <summary>
        /// A user friendly state description of the certificate. 
        /// </summary>
        public string LongDescription
        {
            // Built fresh on every read from SubjectDN; the user-facing labels are in Spanish.
            get
            {
                StringBuilder description = new StringBuilder();

                description.AppendLine("Certificado: " + CertificateInfoHelper.GetCN(this.SubjectDN));
                description.AppendLine("Organización: " + CertificateInfoHelper.GetOrganization(this.SubjectDN));
                description.AppendLine("Origen: " + CertificateInfoHelper.GetPlace(this.SubjectDN));
                // The serial shown here comes from the subject DN, not from the SerialNumber
                // property.
                description.AppendLine("Numero de Serie: " + CertificateInfoHelper.GetSerialNumber(this.SubjectDN));

                return description.ToString();
            }
        }
    }
}
