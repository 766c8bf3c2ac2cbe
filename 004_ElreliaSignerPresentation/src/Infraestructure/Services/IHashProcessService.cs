using System;
using System.Collections.Generic;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public interface IHashProcessService
    {
        //Actions.
        void FinishSelectFileStep(string filePaths);

        void FinishSelectAlgorithmStep(object algorithm);
 

        /// <summary>
        /// Starts hashing with a file passed on from the signing flow.
        /// </summary>
        void ShortcutFromSign(string fileSource);

        /// <summary>
        /// Realiza el proceso de Hash y retorna los hashes obtenidos.
        /// </summary>
        /// <param name="outputHandler">Manejador de salida de datos.</param>
        /// <returns>Diccionario con los hashes obtenidos</returns>
        Dictionary<string, string> Hash(Action<String> outputHandler);
        //Properties
        Dictionary<string, string> ObtainHashes();

        Dictionary<int, object> GetAlgorithmTypes();



        int GetSourceMode();

        string GetSourcePath();

        bool GetActiveShortcut();
  


    }
}
