/*
 * Keeps the file and certificate path chosen in the verification wizard and passes them to the
 * service administrator when Verify runs; values not set yet are passed as null.
 */
using System;
using System.Threading.Tasks;
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class VerifyProcessService : IVerifyProcessService
    {
        private string _fileSource;
        private string _certificatePath;
        private IServiceAdministrator _serviceAdministrator;

        public VerifyProcessService(
            IServiceAdministrator serviceAdministrator)
        {
            this._serviceAdministrator = serviceAdministrator;
        }

        /// <summary>
        /// The selection type is accepted but not stored; only the source path is kept.
        /// </summary>
        public void FinishSelectFileStep(int selectionType, string source)
        {
            this._fileSource = source;
        }

        public string GetFileSource()
        {
            return this._fileSource;
        }

        public async Task<ResultDTO> Verify(Action<string> outputHandler)
        {
            this._serviceAdministrator.RegisterEventOutput(outputHandler);
            // The second argument is always null; the certificate path is null unless
            // SetCertificatePath ran.
            return await this._serviceAdministrator.Verify(
                this._fileSource,
                null,
                this._certificatePath);
        }

        public void SetCertificatePath(string path)
        {
            this._certificatePath = path;
        }

        public string GetCertificatePath()
        {
            return this._certificatePath;
        }
    }
}
