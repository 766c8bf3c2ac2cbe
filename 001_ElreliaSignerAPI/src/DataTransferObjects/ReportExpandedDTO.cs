using System.Collections.Generic;

namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// A report that is in reality a tree of reports. Useful when there are multiple errors encapsulated in a single error (in a multisign operation for example).
    /// </summary>
    public class ReportExpandedDTO : ReportDTO
    {
        /// <summary>
        /// Holds the UI state only; it has no effect on the data.
        /// </summary>
        public bool IsActive { get; set; } = false; //Expanded or collapsed.

        /// <summary>
        /// Null rather than empty when there are no children; check for null before iterating.
        /// </summary>
        public List<ReportExpandedDTO> Children { get; set; } = null;
    }
}
