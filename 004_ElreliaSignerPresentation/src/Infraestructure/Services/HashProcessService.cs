/*
 * Collects a hash job's source path and algorithm from separate wizard steps, then asks the
 * service administrator to hash that source. The steps only store state, so FinishSelectFileStep
 * or ShortcutFromSign and FinishSelectAlgorithmStep must run before Hash or ObtainHashes. A
 * shortcut flag marks that the path came from the signing flow, and reading it clears it.
 */
using Elrelia.Signer.API;
using Elrelia.Signer.API.DataTransferObjects;
using System;
using System.Collections.Generic;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class HashProcessService : IHashProcessService
    {
        private HashAlgorithm _hashAlgorithm;
        private string _fileSource;
        private bool _hasActiveShortcut = false;
        /// <summary>
        /// Read-once flag: the getter returns the current value and resets it to false, so a second
        /// read after ShortcutFromSign gives false.
        /// </summary>
        public bool HasActiveShortcut { get { bool hasShorcut = this._hasActiveShortcut; this._hasActiveShortcut = false; ; return hasShorcut; } }

        private Dictionary<string, string> _hashResults = new Dictionary<string, string>();

        private IServiceAdministrator _serviceAdministrator;

        public HashProcessService(IServiceAdministrator serviceAdministrator)
        {
            this._serviceAdministrator = serviceAdministrator;
        }

        public void FinishSelectFileStep(string filePaths)
        {
            this._fileSource = filePaths;
        }

        public void FinishSelectAlgorithmStep(object algorithm)
        {
            // The argument must hold a HashAlgorithm value; any other type makes the cast throw
            // InvalidCastException.
            this._hashAlgorithm = (HashAlgorithm)algorithm;
        }

        public void ShortcutFromSign(string fileSource)
        {
            this._hasActiveShortcut = true;
            this._fileSource = fileSource;
        }

        public Dictionary<string, string> Hash(Action<string> outputHandler)
        {
            // The handler is registered first so it is in place before GetHashForSource runs;
            // unlike ObtainHashes, the results are not kept in _hashResults.
            this._serviceAdministrator.RegisterEventOutput(outputHandler);
            return this._serviceAdministrator.GetHashForSource(this._fileSource, this._hashAlgorithm);
        }

        public Dictionary<string, string> ObtainHashes()
        {
            this._hashResults = this._serviceAdministrator.GetHashForSource(this._fileSource, this._hashAlgorithm);
            return this._hashResults;
        }

        public Dictionary<int, object> GetAlgorithmTypes()
        {
            var hashNames = Enum.GetNames(typeof(HashAlgorithm));
            var hashValues = Enum.GetValues(typeof(HashAlgorithm));
            var hashTypes = new Dictionary<int, object>();

            // Enum.GetNames and Enum.GetValues both order by value, so index i pairs each name
            // with its own value; keys are the integer values.
            for (int i = 0; i <= hashNames.Length - 1; i++)
            {
                hashTypes.Add((int)hashValues.GetValue(i), hashNames[i]);
            }

            return hashTypes;
        }

        public int GetSourceMode()
        {
              // Returns 1 only when the path is a directory; a null, empty or non-directory path
              // gives 0.
              if (String.IsNullOrEmpty(this._fileSource))
                return  0;

            if (_serviceAdministrator.IsDirectory(this._fileSource))
                return 1;

            return 0;
        }

        public String GetSourcePath()
        {
            return this._fileSource;
        }

        public bool GetActiveShortcut()
        {
           return this.HasActiveShortcut;
        }
    }
}
