using System;
using System.Collections.Generic;
using System.Linq;

namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// Main API result class, used to both return results from API mehtod calls and to communicate errors to the API. A list of codes may be relevant in complex API calls. 
    /// </summary>
    public class ResultDTO
    {
        /// <summary>
        /// Codes not listed here are looked up in the core HandledException codes by GetCodeName.
        /// </summary>
        public enum ResultCodes
        {
            Ok = 0,

            APIMissingCertificate = 1001,
            CoreBaseError = 9999,

            /// <summary>
            /// Negative so it cannot clash with the positive core codes.
            /// </summary>
            UnhandledErrorCode = -10000
        }

        /// <summary>
        /// The integer values are what SuccessState stores, so keep them stable.
        /// </summary>
        public enum ResultStates
        {
            Success = 0,
            Warning = 1,
            Failure = 2
        }

        /// <summary>
        /// If an exception is suppiosed to be handled elsewhere (by the user for example see the multisign operation for a case of this) then it's sent along with the result to prevent fatal errors.
        /// </summary>
        public Exception HandledException {get;set;}

        /// <summary>
        /// Short resume of the result code(s). If there are multiple codes, this property serves as a string of the success state of the whole operation. 
        /// </summary>
        public int SuccessState { get; set; } = (int)ResultStates.Failure;

        /// <summary>
        /// Ample list of codes that helps NOC technicians and developers find bugs in the API. 
        /// </summary>
        public List<int> Codes { get; set; } = new List<int>();

        /// <summary>
        /// The actual first code or the only code of the result.
        /// </summary>
        public int Code
        {
            get
            {
                // Returns 0 (Ok) when Codes is empty, so an empty list cannot be told apart from
                // success by Code alone.
                return Codes.FirstOrDefault();
            }
        }

        /// <summary>
        /// Name of the first or only code of the result. Helps for finding bugs.
        /// </summary>
        public string CodeName
        {
            get {
                return GetCodeName(Code);
            }
        }

        /// <summary>
        /// All the code names of the codes in this result. Helps finding bugs.
        /// </summary>
        public List<string> CodeNames
        {
            get
            {
                return Codes.Select((x) => { return GetCodeName(x); }).ToList();
            }
        }

        /// <summary>
        /// Removes the need of translating all codes.
        /// </summary>
        /// <param name="Code"></param>
        /// <returns></returns>
        private string GetCodeName(int Code)
        {
            // The API enum is checked first, so a value defined in both enums gets its API name; a
            // value in neither gives null.
            return Enum.GetName(typeof(ResultCodes),Code) ?? Enum.GetName(typeof(Core.HandledException.Codes), Code);
        }


        /// <summary>
        /// Message defaults to "Ok" even though SuccessState defaults to Failure; set both
        /// explicitly.
        /// </summary>
        public string Message { get; set; } = "Ok";

        public ResultDTO()
        {
        }

        /// <summary>
        /// Replaces the default empty list with a single code; SuccessState is still Failure unless
        /// it is set.
        /// </summary>
        public ResultDTO(int code)
        {
            this.Codes = new List<int>() { code };
        }
    }
}
