using Elrelia.Signer.API.DataTransferObjects.Certificates;

namespace Elrelia.Signer.API.DataTransferObjects.Certificates
{
    /// <summary>
    /// Helper DTO for tokens. About to be deprecated and substituted. 
    /// </summary>
    public class TokenDTO
    {
    }
}
