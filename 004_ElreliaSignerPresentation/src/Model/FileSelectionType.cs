/*
 * Whether one file or a whole directory was picked; values start at 1.
 */
namespace Elrelia.Signer.Presentation.Model
{
    public enum FileSelectionType
    {
        SingleFile = 1,
        Directory = 2
    }
}
