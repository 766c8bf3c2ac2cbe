namespace Elrelia.Signer.API.DataTransferObjects.Certificates
{
    /// <summary>
    /// CAPI certificate store certificates. Data is in the Windows Store rather than a a hardware device. 
    /// </summary>
    public class StoreCertificateDTO: CertificateDTO
    {
    }
}
