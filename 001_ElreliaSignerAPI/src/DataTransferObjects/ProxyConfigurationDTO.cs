namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// Proxy configuration pass through. Useful if the user has a proxy server and no permisions to override system wide settings. 
    /// </summary>
    public class ProxyConfigurationDTO
    {
        /// <summary>
        /// The fields below only matter when UsesProxy is true.
        /// </summary>
        public bool UsesProxy { get; set; }

        public string ProxyURL { get; set; }

        /// <summary>
        /// When true, the username and password fields are presumably ignored in favour of the
        /// logged-on user's credentials.
        /// </summary>
        public bool UsesDefaultCredentials { get; set; }

        public string ConnectionUsername { get; set; }

        public string ConnectionPassword { get; set; }

    }
}
