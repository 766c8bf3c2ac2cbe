/*
 * File-system contract for the UI: pickers that return a chosen path, existence checks, directory
 * listing, and PDF detection and lookup.
 */
using System.Collections.Generic;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IFileExplorerService
    {
        string SelectFile();

        string SelectDestination();

        string SelectDirectory();

        bool ExistFile(string path);

        bool ExistDirectory(string path);

        List<string> GetFilesFromDirectory(string path);

        string GetPdfFileDirectory(string path);

        bool IsPdf(string path);

        string SelectImage();
    }
}
