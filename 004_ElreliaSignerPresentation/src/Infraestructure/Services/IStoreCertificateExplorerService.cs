/*
 * Lets the user pick a certificate from the store, returning it paired with a string.
 */
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using System.Collections.Generic;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IStoreCertificateExplorerService
    {
        KeyValuePair<StoreCertificateDTO, string> SelectCertificate();
    }
}
