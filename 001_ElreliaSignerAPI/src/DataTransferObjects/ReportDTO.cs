using System;

namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// Reports are short data sets that are used to present global API errors to the client.
    /// </summary>
    public class ReportDTO
    {
        /// <summary>
        /// Values 0 to 3; LogLevel stores one of these as a plain int.
        /// </summary>
        public enum LogLevelTypes
        {
            Info = 0,
            Warning = 1,
            Error = 2,
            ErrorContainer = 3,
        }
        
        public int ReportID { get; set; }

        /// <summary>
        /// Defaults to Info.
        /// </summary>
        public int LogLevel { get; set; } = 0;

        public string Contents { get; set; } = "";

        public string Details { get; set; } = "";

        /// <summary>
        /// MinValue marks a report whose time was never set.
        /// </summary>
        public DateTime ReportTime { get; set; } = DateTime.MinValue;

        public string NodeID { get; set; } = "";

        public bool IsHeader { get; set; } = false;

    }
}
