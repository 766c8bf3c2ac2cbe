/*
 * Declares the certificate operations: listing tokens and the certificates in a token, choosing a
 * certificate from the store or a token, and reading the current choice. The listing methods take
 * an optional configuration, with overloads for the general and the enroll configuration.
 * SignatureService relies on GetSelectedCertificate and treats a null result as no certificate
 * chosen.
 */
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using Elrelia.Signer.Core.Certificates;
using System;
using System.Collections.Generic;

namespace Elrelia.Signer.API.Interfaces
{
    public interface ICertificateService
    {

        Dictionary<String, String> ListTokens(ConfigurationDTO configuration = null);

        Dictionary<String, TokenDetailDTO> ListDetailedTokens(ConfigurationDTO configuration = null);

        Dictionary<String, TokenDetailDTO> ListDetailedTokens(EnrollConfigurationDTO configuration = null);

        List<TokenCertificateDTO> ListCertificatesInToken(string tokenID, string tokenPassword = null, ConfigurationDTO configuration = null);

        List<TokenCertificateDTO> ListCertificatesInToken(string tokenID, string tokenPassword = null, EnrollConfigurationDTO configuration = null);

        void SelectCertificatesInStore();

        void SelectCertificateInToken(TokenCertificateDTO tokenCertificateDTO);

        CertificateDTO GetSelectedCertificateDTO();

        Certificate GetSelectedCertificate();

        void ProcessCertificate();
    }

}
