using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Elrelia.Signer.Core.DataStructures
{
    public class Result
    {
        /// <summary>
        /// Indicates the success condition of the operation
        /// </summary>
        public int SuccessState { get; set; } = (int)ResultStates.Failure;

        /// <summary>
        /// Indicates the error codes of the operation
        /// </summary>
        public List<int> Codes { get; set; } = new List<int>();

        /// <summary>
        /// A string describing the message of this operation
        /// </summary>
        public string Message { get; set; } = "Ok";

        /// <summary>
        /// When an exception is caught, it is passed and access via this property.
        /// </summary>
        public Exception HandledException { get; set; } = null;

        public Result() { }

        /// <summary>
        /// Create a result with a corresponding error code and the default Failure result state
        /// </summary>
        public Result(int code)
        {
            this.Codes = new List<int>() { code };
        }

        /// <summary>
        /// Create a result from the provided list of similar results
        /// </summary>
        public Result(List<Result> inners)
        {
            // Worst state wins because Success < Warning < Failure; e.g. Success, Warning, Failure
            // gives 2. An empty list gives Success with no codes and an empty message.
            this.SuccessState = inners.Aggregate(RESULT_OK, (accum, curr) => Math.Max(accum, curr.SuccessState));
            // Codes are concatenated in order; duplicates are kept.
            this.Codes = inners.Aggregate(new List<int>(), (accum, curr) => { accum.AddRange(curr.Codes); return accum; });
            this.Message = inners.Aggregate(new StringBuilder(), (accum, curr) => accum.AppendLine(curr.Message)).ToString();
            this.HandledException = null;

            if (inners.Any(x => x.HandledException != null))
            {
                var exceptions = inners.Where(x => x.HandledException != null).Select(x => x.HandledException);
                // Only messages survive, each followed by the separator line. Stack traces and
                // exception types are dropped.
                var exceptionMessage = exceptions.Aggregate(new StringBuilder(), (accum, curr) => accum.AppendLine(curr.Message).AppendLine(LineSeparator));
                this.HandledException = new Exception(exceptionMessage.ToString());
            }
        }

        /// <summary>
        /// Combines two results into one
        /// </summary>
        public static Result operator +(Result a, Result b)
        {
            // A null operand throws inside the list constructor.
            return new Result(new List<Result>() { a, b });
        }

        /// <summary>
        /// Simple enum in which success conditions are represented.
        /// </summary>
        public enum ResultStates : int { Success = 0, Warning, Failure }
        public const int RESULT_OK = (int)ResultStates.Success;
        public const int RESULT_WARNING = (int)ResultStates.Warning;
        public const int RESULT_FAIL = (int)ResultStates.Failure;
        private static string LineSeparator = "================";
    }
}
