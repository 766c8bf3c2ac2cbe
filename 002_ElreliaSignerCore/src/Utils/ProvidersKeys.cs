namespace Elrelia.Signer.Core.Utils
{
    /// <summary>
    /// Keys of the token providers (Provider.Key) of the default configuration.
    /// </summary>
    public static class ProvidersKeys
    {
        public const int Athena_Token_USB = 1;

        public const int Safenet_Token_USB = 2;

        public const int Feitian_ePass2003_Token = 3;
    }
}
