/*
 * Contract for reporting the running application's version as a string.
 */
namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IApplicationService
    {

        string GetApplicationVersion();
    }
}
