/*
 * Renders PDF pages (first, last or numbered) to images returned as strings, in synchronous and
 * asynchronous forms, and reads a page size as a pair of doubles.
 */
using System;
using System.Threading.Tasks;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IPdfService
    {
        Task<string> LoadFirstPageImageAsync(string InputPDFFile);

        Task<string> LoadLastPageImageAsync(string InputPDFFile);

        Task<string> LoadPageImageAsync(string InputPDFFile, int pageNumber);

        string LoadFirstPageImage(string InputPDFFile);

        string LoadLastPageImage(string InputPDFFile);

        string LoadPageImage(string InputPDFFile, int pageNumber);


        Tuple<Double, Double> GetPageSize(string InputPDFFile);

    }
}
