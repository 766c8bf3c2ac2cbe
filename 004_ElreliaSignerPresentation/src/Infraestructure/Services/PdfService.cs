/*
 * Supplies PDF page sizes and page preview images by passing each request on to the injected
 * IServiceAdministrator. The first-page and last-page helpers call LoadPageImage with the fixed
 * page numbers 1 and 0. Each async method runs the matching synchronous call on a thread-pool
 * thread.
 */
using Elrelia.Signer.API;
using System;
using System.Threading.Tasks;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class PdfService : IPdfService
    {
        private IServiceAdministrator _serviceAdministrator;

        public PdfService(IServiceAdministrator serviceAdministrator)
        {
            _serviceAdministrator = serviceAdministrator;
        }

        public Tuple<double, double> GetPageSize(string InputPDFFile)
        {
            return _serviceAdministrator.GetPageSize(InputPDFFile);
        }

        public string LoadFirstPageImage(string InputPDFFile)
        {
            return LoadPageImage(InputPDFFile, 1);
        }

        public async Task<string> LoadFirstPageImageAsync(string InputPDFFile)
        {
            // Uses the same page number 1 as the synchronous version, so both paths give the same
            // preview.
            return await LoadPageImageAsync(InputPDFFile, 1);
        }

        public string LoadLastPageImage(string InputPDFFile)
        {
            // 0 is the code for getting last page
            return LoadPageImage(InputPDFFile, 0);
        }

        public async Task<string> LoadLastPageImageAsync(string InputPDFFile)
        {
            // Passes 0 here as well, so the async path asks for the last page the same way as
            // LoadLastPageImage.
            return await LoadPageImageAsync(InputPDFFile, 0);
        }

        public string LoadPageImage(string InputPDFFile, int pageNumber)
        {
            // Every page-preview method ends here, so any rule about which page numbers are valid
            // is up to the administrator.
            return _serviceAdministrator.GetPagePreview(InputPDFFile, pageNumber);
        }

        public async Task<string> LoadPageImageAsync(string InputPDFFile, int pageNumber)
        {
            // Task.Run only moves the blocking call off the caller's thread, and any exception it
            // throws comes out at the await.
            return await Task.Run(() => LoadPageImage(InputPDFFile, pageNumber));
        }
    }
}
