/*
 * Enum of three named results with explicit values 1, 2 and 3.
 */
namespace Elrelia.Signer.WindowsService.Helpers
{
    enum BindPortResult
    {
        FREE = 1,
        INSTALLED = 2,
        BUSSY = 3
    }
}
