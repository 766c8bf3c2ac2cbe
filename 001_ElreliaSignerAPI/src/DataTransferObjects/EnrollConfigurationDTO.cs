using System.Collections.Generic;

namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// Configuration selected by the user that will be persisted on file and most usually loaded every time the app is opened. 
    /// </summary>
    public class EnrollConfigurationDTO
    {
        /// <summary>
        /// Port range bounds, 9011 to 9020 inclusive, ten ports.
        /// </summary>
        public const int minPort = 9011;
        public const int maxPort = 9020;

        /// <summary>
        /// A second range, 10016 to 10020, five ports, separate from the one above.
        /// </summary>
        public const int minSafePort = 10016;
        public const int maxSafePort = 10020;

        public bool HttpsMode { get; set; }

        public ProxyConfigurationDTO Proxy { get; set; }

        /// <summary>
        /// Expected to match the Key of one entry in Providers.
        /// </summary>
        public int SelectedProviderKey { get; set; }

        public List<ProviderDTO> Providers { get; set; }
    }
}
