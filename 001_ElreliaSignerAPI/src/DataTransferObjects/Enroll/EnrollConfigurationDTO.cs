/*
 * Carries enrollment settings across the API: HTTPS mode, proxy settings, a provider list and a
 * selected provider key.
 */
using System.Collections.Generic;

namespace Elrelia.Signer.API.DataTransferObjects.Enroll
{
    public class EnrollConfigurationDTO
    {
        public bool HttpsMode { get; set; }
        public ProxyConfigurationDTO Proxy { get; set; }
        public int SelectedProviderKey { get; set; }
        public List<ProviderDTO> Providers { get; set; }
    }
}
