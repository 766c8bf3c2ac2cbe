using Elrelia.Signer.API.DataTransferObjects;
using System;
using System.Threading.Tasks;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IVerifyProcessService
    {
        string GetFileSource();

        /// <summary>
        /// selectionType holds a FileSelectionType value as an int.
        /// </summary>
        void FinishSelectFileStep(int selectionType, string source);



        /// <summary>
        /// Realiza el proceso de verificación del archivo seleccionado.
        /// </summary>
        /// <param name="outputHandler">Manejador de salida de datos.</param>
        /// <returns>ResultDTO que contiene la información del documento o el detalle del error</returns>
        Task<ResultDTO> Verify(Action<String> outputHandler);

        /// <summary>
        /// This certificate path is kept separately from the file being verified.
        /// </summary>
        void SetCertificatePath(string path);
        string GetCertificatePath();
    }
}
