/*
 * Carries four settable strings about a token and its library; the empty constructor leaves each
 * one null.
 */
namespace Elrelia.Signer.Core.Pkcs11Helper
{
    public class TokenDetail
    {
        public string ID { get; set; }
        public string TokenName { get; set; }
        public string LibraryName { get; set; }
        public string LibraryPath { get; set; }

        public TokenDetail() { }
    }
}
