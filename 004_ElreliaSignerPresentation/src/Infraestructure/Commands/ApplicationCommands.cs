/*
 * Holds five application-wide composite commands, each created once with the instance, so view
 * models that register child commands on the same instance share them; a composite can execute
 * only when its registered children can, and executing it runs each of them.
 */
using Prism.Commands;

namespace Elrelia.Signer.Presentation.Infraestructure.Commands
{
    public class ApplicationCommands : IApplicationCommands
    {
		/// <summary>
		/// Only getters are exposed, so the composite instances can't be swapped after creation.
		/// </summary>
		private CompositeCommand _discardChangesCommand = new CompositeCommand();
		public CompositeCommand DiscardChangesCommand
		{
			get { return this._discardChangesCommand; }
		}

		private CompositeCommand _saveChangesCommand = new CompositeCommand();
		public CompositeCommand SaveChangesCommand
		{
			get { return this._saveChangesCommand; }
		}

		private CompositeCommand _showFlyoutCommand = new CompositeCommand();
		public CompositeCommand ShowFlyoutCommand
		{
			get { return this._showFlyoutCommand; }
		}

		private CompositeCommand _refreshConfigurationCommand = new CompositeCommand();
		public CompositeCommand RefreshConfigurationCommand
		{
			get { return this._refreshConfigurationCommand; }
		}

		private CompositeCommand _refreshEventFiltersCommand = new CompositeCommand();
		public CompositeCommand RefreshEventFiltersCommand
		{
			get { return this._refreshEventFiltersCommand; }
		}
	}
}
