/*
 * Lets the user pick a certificate from the store through the service administrator and returns it
 * paired with its name.
 */
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using System.Collections.Generic;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class StoreCertificateExplorerService : IStoreCertificateExplorerService
    {
        private IServiceAdministrator _serviceAdministrator;

        public StoreCertificateExplorerService(
            IServiceAdministrator serviceAdministrator)
        {
            this._serviceAdministrator = serviceAdministrator;
        }

        public KeyValuePair<StoreCertificateDTO, string> SelectCertificate()
        {
            _serviceAdministrator.SelectCertificateInStore();
            var cert = (StoreCertificateDTO)_serviceAdministrator.GetSelectedCertificate();
            // When nothing is selected the default pair comes back, with both key and name null,
            // which callers can test through its key.
            return cert != null ? new KeyValuePair<StoreCertificateDTO, string>(cert, cert.Name) : new KeyValuePair<StoreCertificateDTO, string>();
        }

    }
}
