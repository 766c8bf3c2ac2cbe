/*
 * A node of a report tree: its text plus observable child nodes for binding.
 */
using System.Collections.ObjectModel;

namespace Elrelia.Signer.Presentation.Model
{
    public interface IReportTreeModel
    {
        string Contents { get; }
        ObservableCollection<ReportTreeModel> ExpandedReport { get; }
    }
}
