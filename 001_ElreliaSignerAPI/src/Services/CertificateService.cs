/*
 * Lists PKCS#11 tokens and the certificates on them, and lets one certificate be selected from a
 * token or from the local certificate store. The provider set is read from either the signer
 * configuration or the enrolment configuration, through matching overloads.
 * `ListCertificatesInToken` caches the certificates it loads, and `SelectCertificateInToken`
 * searches only that cache, so a listing must come first. The selected certificate and its DTO are
 * held together as shared state, read back through the getters and acted on by
 * `ProcessCertificate`.
 */
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using Elrelia.Signer.API.Interfaces;
using Elrelia.Signer.Core;
using Elrelia.Signer.Core.Certificates;
using Elrelia.Signer.Core.Pkcs11Helper;
using Elrelia.Signer.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elrelia.Signer.API.Services
{
    public class CertificateService : ICertificateService
    {
        IMapperService _mapperService;

        private IConfigurationService ConfigurationService { get; set; }
        private IEnrollService EnrollService { get; set; }

        /// <summary>
        /// The selected entity and its DTO are always assigned together, so they describe the same
        /// certificate, or both are null after an empty store selection.
        /// </summary>
        private Certificate SelectedCertificateEntity { get; set; }
        private CertificateDTO SelectedCertificateDTO { get; set; }
        /// <summary>
        /// Filled only by `ListCertificatesInToken`; until then it is null, and
        /// `SelectCertificateInToken` fails when LINQ runs over it.
        /// </summary>
        private List<CertificateToken> LoadedTokenCertificates { get; set; }
        public CertificateService(IConfigurationService configurationService, IEnrollService enrollService, IMapperService mapperService)
        {
            ConfigurationService = configurationService;
            EnrollService = enrollService;
            _mapperService = mapperService;
        }
        public Dictionary<string, string> ListTokens(ConfigurationDTO configuration = null)
        {
            // A null argument means the saved configuration is loaded fresh on each call.
            configuration = configuration ?? ConfigurationService.LoadConfiguration();
            // Maps provider name to its hardware value; `ToDictionary` throws if two providers
            // share a name.
            var providers = configuration.Providers.ToList().ToDictionary(x => x.Name, x => x.Hardware);
            TokenHelper.GetTokens(providers);
            return TokenHelper.GetTokens(providers);
        }

        public Dictionary<string, TokenDetailDTO> ListDetailedTokens(ConfigurationDTO configuration = null)
        {
            configuration = configuration ?? ConfigurationService.LoadConfiguration();
            return TokenHelper.GetDetailedTokens(configuration.Providers.ToList().ToDictionary(x => x.Name, x => x.Hardware))
                .ToDictionary(x => x.Key, x => _mapperService.Map<TokenDetail, TokenDetailDTO>(x.Value));
        }

        public Dictionary<string, TokenDetailDTO> ListDetailedTokens(EnrollConfigurationDTO configuration = null)
        {
            configuration = configuration ?? EnrollService.LoadConfiguration();
            return TokenHelper.GetDetailedTokens(configuration.Providers.ToList().ToDictionary(x => x.Name, x => x.Hardware))
                .ToDictionary(x => x.Key, x => _mapperService.Map<TokenDetail, TokenDetailDTO>(x.Value));
        }
        public List<TokenCertificateDTO> ListCertificatesInToken(string tokenID, string tokenPassword = null, ConfigurationDTO configuration = null)
        {
            configuration = configuration ?? ConfigurationService.LoadConfiguration();
            var providers = configuration.Providers.ToList().ToDictionary(x => x.Name, x => x.Hardware);

            // Replaces any earlier cache, so a later selection can only match certificates from
            // the most recent token listed.
            LoadedTokenCertificates = TokenHelper.GetCerts(providers, tokenID, tokenPassword).Select(x => new CertificateToken(x)).ToList();

            return LoadedTokenCertificates.Select(x => _mapperService.Map<CertificateToken, TokenCertificateDTO>(x)).ToList();
        }
        public List<TokenCertificateDTO> ListCertificatesInToken(string tokenID, string tokenPassword = null, EnrollConfigurationDTO configuration = null)
        {
            configuration = configuration ?? EnrollService.LoadConfiguration();
            var providers = configuration.Providers.ToList().ToDictionary(x => x.Name, x => x.Hardware);

            LoadedTokenCertificates = TokenHelper.GetCerts(providers, tokenID, tokenPassword).Select(x => new CertificateToken(x)).ToList();

            return LoadedTokenCertificates.Select(x => _mapperService.Map<CertificateToken, TokenCertificateDTO>(x)).ToList();
        }

        public void SelectCertificateInToken(TokenCertificateDTO tokenCertificateDTO)
        {
            // Matches on the serial number's `LongValue`; if several certificates share a serial,
            // the first in token order wins.
            var selectedEntity = LoadedTokenCertificates.FirstOrDefault(x => x.SigningCertificate.SerialNumber.LongValue == tokenCertificateDTO.SerialNumber);

            if (selectedEntity == null)
            {
                // The earlier selection is left unchanged when no match is found.
                throw new Exception("Invalid token certificate. No matching Serial Number found");
            }
            SelectedCertificateEntity = selectedEntity;
            // The DTO is built again from the cached entity, so fields the caller changed on the
            // passed DTO are not kept.
            SelectedCertificateDTO = _mapperService.Map<CertificateToken, TokenCertificateDTO>(selectedEntity);
        }

        public void SelectCertificatesInStore()
        {
            var certificateStore = CertificateStoreHelper.SelectLocalStoreCertificate();
            // A null result from the store helper is treated as no choice and clears any earlier
            // selection.
            if (certificateStore == null)
            {
                SelectedCertificateEntity = null;
                SelectedCertificateDTO = null;
            }
            else
            {
                var certificate = new CertificateStore(certificateStore);
                SelectedCertificateEntity = certificate;
                // The store DTO is kept in the same `CertificateDTO` slot as token DTOs, so
                // callers get either kind through `GetSelectedCertificateDTO`.
                SelectedCertificateDTO = _mapperService.Map<CertificateStore, StoreCertificateDTO>(certificate);
            }
            // Logs the serial number, or "none" when the selection was cleared.
            Core.Utils.CRLogger.TreeLogger.Instance.ReportProgress("Selected Certificate from Store (SN): " + (certificateStore == null ? "none" : certificateStore.SerialNumber), false);
        }

        public CertificateDTO GetSelectedCertificateDTO()
        {
            return SelectedCertificateDTO;
        }
        public Certificate GetSelectedCertificate()
        {
            return SelectedCertificateEntity;
        }

        /// <summary>
        /// Processes the selected certificate, if any.
        /// </summary>
        public void ProcessCertificate()
        {
            SelectedCertificateEntity?.ProcessCert();
        }
    }
}
