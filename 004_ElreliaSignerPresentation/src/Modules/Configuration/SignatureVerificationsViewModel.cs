/*
 * Builds the list of signature restriction levels for this settings view and keeps the
 * configuration model's chosen level pointing at an entry of that list. The constructor fetches
 * key/name pairs from the service administrator and turns each into a (key, label, description)
 * tuple, with RenameRestrictionLevels supplying the label. It then fills in each description by
 * key. On each navigation to the view, the base handling runs first, then Init swaps the model's
 * level for the list entry with the same key.
 */
using Elrelia.Signer.API;
using Elrelia.Signer.Presentation.Infraestructure.Commands;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Properties;
using Prism.Commands;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;

namespace Elrelia.Signer.Presentation.Modules.Configuration
{
	public class SignatureVerificationsViewModel : BaseConfigurationViewModel
	{
		/// <summary>
		/// Each entry is (level key, display label, description), and the list is built once in the
		/// constructor.
		/// </summary>
		List<Tuple<int, string, string>> _restrictionLevels;
		public List<Tuple<int, string, string>> RestrictionLevels
		{
			get { return _restrictionLevels; }
			set { SetProperty(ref _restrictionLevels, value); }
		}

		IServiceAdministrator _serviceAdministrator;

		public SignatureVerificationsViewModel(IRegionManager regionManager, IConfigurationService configurationService, IApplicationCommands applicationCommands, IServiceAdministrator serviceAdministrator) : base(regionManager, configurationService, applicationCommands)
		{
			_configurationService = configurationService;
			_serviceAdministrator = serviceAdministrator;

			var restrictionLevels = _serviceAdministrator.GetRestrictionLevels();
			RestrictionLevels =
				restrictionLevels
				.Select(x => new Tuple<int, string, string>(x.Key, RenameRestrictionLevels(x.Value), ""))
				.ToList();

			// Tuples are immutable, so each entry is replaced in place by a new tuple that carries
			// its description; an index loop allows assigning to the list while walking it.
			for (int i = RestrictionLevels.Count - 1; i >= 0; i--)
			{
				var restrictionLevel = RestrictionLevels[i].Item1;
				switch (restrictionLevel)
				{
					case 0:
						RestrictionLevels[i] = new Tuple<int, string, string>(RestrictionLevels[i].Item1, RestrictionLevels[i].Item2,
						  "Este nivel de restricción genera que la firma pierda validez si el archivo se ve modificado. No permite firmas adicionales.");
						break;
					case 1:
						RestrictionLevels[i] = new Tuple<int, string, string>(RestrictionLevels[i].Item1, RestrictionLevels[i].Item2,
						  "Este nivel de restricción permite que los campos de formulario en los archivos PDF se rellenen sin alterar la validez de la firma. No permite firmas adicionales.");
						break;
					case 2:
						RestrictionLevels[i] = new Tuple<int, string, string>(RestrictionLevels[i].Item1, RestrictionLevels[i].Item2,
						  "Este nivel de restricción permite que los campos de formulario en los archivos PDF se rellenen sin alterar la validez de la firma. Adicionalmente permite agregar anotaciones a los archivos. No permite firmas adicionales.");
						break;
					// Key 3 and any key outside 0–2 get the description that allows changes and
					// additional signatures, the same fallback the labels use.
					case 3:
					default:
						RestrictionLevels[i] = new Tuple<int, string, string>(RestrictionLevels[i].Item1, RestrictionLevels[i].Item2,
						  "Este nivel de restricción marca los archivos como validados por una firma, pero permite modificaciones y firmas adicionales.");
						break;
				}
			}
		}

		protected override void InitNestedProperty()
		{
		}

        void Init()
        {
            // First throws InvalidOperationException when the current key has no list entry, for
            // example a key of 5 when the service returns only 0–3.
            SignatureConfigurationModel.RestrictionLevel = RestrictionLevels.First(x => x.Item1 == SignatureConfigurationModel.RestrictionLevel.Item1);
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            Init();
        }

        /// <summary>
        /// Any name not matched here, including NOT_CERTIFIED, gets the additional-signatures
        /// label.
        /// </summary>
        string RenameRestrictionLevels(string restrictionLevel)
		{
			switch (restrictionLevel)
			{
				case "CERTIFIED_NO_CHANGES_ALLOWED":
					return "No permitir cambios";
				case "CERTIFIED_FORM_FILLING":
					return "Permitir formularios";
				case "CERTIFIED_FORM_FILLING_AND_ANNOTATIONS":
					return "Permitir formularios y anotaciones";
				case "NOT_CERTIFIED":
				default:
					return "Permitir firmas adicionales";
			}
		}
	}
}
