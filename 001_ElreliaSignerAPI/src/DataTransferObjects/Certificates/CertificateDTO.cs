namespace Elrelia.Signer.API.DataTransferObjects.Certificates
{
    /// <summary>
    /// Represents both a certificate store or a token certificate. 
    /// </summary>
    public abstract class CertificateDTO{

        /// <summary>
        /// The name and serial is found the the subject of the certificate.
        /// </summary>
        public string SubjectDN { get; set; }

        /// <summary>
        /// Display name of the certificate.
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Tooltip or secondary name of the certificate. 
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Id by which this certificate can be selected in the .NET APi. Note as of 2022 CertSign doesn't accept it's root certificates as of import to CAPI paths. This applies to older certificates. 
        /// </summary>
        public string Key { get; set; }
    }
}
