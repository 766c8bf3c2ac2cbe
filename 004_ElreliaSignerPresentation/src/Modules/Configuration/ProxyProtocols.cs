/*
 * Lowercase scheme strings for the proxy protocol choices.
 */
namespace Elrelia.Signer.Presentation.Modules.Configuration
{
    public static class ProxyProtocols
    {
        public const string Http = "http";
        public const string Https = "https";
    }
}
