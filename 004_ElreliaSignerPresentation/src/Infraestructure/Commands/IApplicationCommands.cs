/*
 * Application-wide Prism composite commands; executing one runs every child command registered
 * with it, so several views share save, discard, flyout and refresh actions.
 */
using Prism.Commands;

namespace Elrelia.Signer.Presentation.Infraestructure.Commands
{
    public interface IApplicationCommands
    {
        CompositeCommand DiscardChangesCommand { get; }
        CompositeCommand SaveChangesCommand { get; }
        CompositeCommand ShowFlyoutCommand { get; }
        CompositeCommand RefreshConfigurationCommand { get; }
        CompositeCommand RefreshEventFiltersCommand { get; }
    }
}
