/*
 * Holds enrollment proxy settings: whether a proxy is used, its URL, whether default credentials
 * apply, and a connection username and password.
 */
namespace Elrelia.Signer.API.DataTransferObjects.Enroll
{
    public class ProxyConfigurationDTO
    {
        public bool UsesProxy { get; set; }
        public string ProxyURL { get; set; }
        public bool UsesDefaultCredentials { get; set; }
        public string ConnectionUsername { get; set; }
        public string ConnectionPassword { get; set; }
    }
}
