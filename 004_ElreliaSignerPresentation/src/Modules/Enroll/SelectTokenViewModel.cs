/*
 * Drives the enrollment choice of token and slot through a chain of property setters. Enabling
 * token mode lists the tokens, choosing a token reads its PKCS#11 slots, and choosing a slot
 * prompts for the token password and logs in. Each change clears the selections that depend on it,
 * so the chosen slot belongs to the session data built for the current token. On Next, that
 * session data and the selected slot are handed to the enroll service. Message dialogs report a
 * missing token, unreadable slots or a rejected password.
 */
using Elrelia.Signer.API.DataTransferObjects.Certificates;
using Elrelia.Signer.Enroll;
using Elrelia.Signer.Enroll.Model;
using Elrelia.Signer.Enroll.Pkcs11.Extentions.Pkcs11Interop;
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using MahApps.Metro.Controls.Dialogs;
using Net.Pkcs11Interop.Common;
using Prism.Commands;
using Prism.Regions;
using System.Collections.Generic;
using System.Linq;

namespace Elrelia.Signer.Presentation.Modules.Enroll
{
    public class SelectTokenViewModel : BaseStepViewModel
    {
        public Prism.Commands.DelegateCommand ListTokenCommand { get; set; }

        private bool _isTokenCertificate;
        public bool IsTokenCertificate
        {
            get { return _isTokenCertificate; }
            // Setting true reloads the list even when the value was already true. Setting false
            // leaves the current list and selections in place.
            set { SetProperty(ref _isTokenCertificate, value);
                if(value==true)
                {
                    ListTokens();
                }
            }
        }

        private Dictionary<string, TokenDetailDTO> _tokens;

        public Dictionary<string, TokenDetailDTO> Tokens
        {
            get { return _tokens; }
            set { SetProperty(ref _tokens, value); }
        }

        /// <summary>
        /// Nullable so the selection can be cleared. Every set, including to null, runs
        /// ListSlotsInToken, which resets the slot first.
        /// </summary>
        private KeyValuePair<string, TokenDetailDTO>? _selectedToken;

        public KeyValuePair<string, TokenDetailDTO>? SelectedToken
        {
            get { return _selectedToken; }
            set
            {
                SetProperty(ref _selectedToken, value);
                ListSlotsInToken();
            }
        }

        /// <summary>
        /// Maps each slot object to its label; for example, a slot with SlotId 3 becomes "Slot 3".
        /// </summary>
        private Dictionary<Pkcs11Slot, string> _tokenSlots;

        public Dictionary<Pkcs11Slot, string> TokenSlots
        {
            get { return _tokenSlots; }
            set { SetProperty(ref _tokenSlots, value); }
        }

        /// <summary>
        /// The cleared state is the default pair, whose Key is null. CanNavigateNext and
        /// LoginToSlot both test for this.
        /// </summary>
        private KeyValuePair<Pkcs11Slot, string> _selectedTokenSlot;

        public KeyValuePair<Pkcs11Slot, string> SelectedTokenSlot
        {
            get { return _selectedTokenSlot; }
            // Every set, including a reset to the default pair, calls LoginToSlot, which returns
            // at once for a null key.
            set { SetProperty(ref _selectedTokenSlot, value);
                LoginToSlot();
            }
        }

        /// <summary>
        /// Created anew for each selected token with its library path and name. The loaded library
        /// object is added once slots are read, and the whole object is passed on at Next.
        /// </summary>
        private TokenSessionData _sessionData;

        private IDialogCoordinator _dialogCoordinatorService;
        private IEnrollProcessService _enrollProcessService;

        public SelectTokenViewModel(IRegionManager regionManager, IRegionNavigationJournal navigationJournal,
            IDialogCoordinator dialogCoordinatorService,
            IEnrollProcessService enrollProcessService)
            : base(regionManager, navigationJournal)

        {
            _dialogCoordinatorService = dialogCoordinatorService;
            _enrollProcessService = enrollProcessService;
            ListTokenCommand = new DelegateCommand(ListTokens);
            // Re-evaluates CanNavigateNext whenever the mode, selected token or selected slot
            // changes, so Next stays disabled until a token and a slot are chosen.
            NavigateWizzardCommand
                .ObservesProperty(() => IsTokenCertificate)
                .ObservesProperty(() => SelectedToken)
                .ObservesProperty(() => SelectedTokenSlot);
            this.StepRegion = RegionNames.StepEnrollRegion;
        }

        public async void ListTokens()
        {
            // Clearing the token before the await also runs ListSlotsInToken, which resets the
            // slot and returns because no token is selected.
            Waiting = true;
            TokenSlots = null;
            SelectedToken = null;
            Tokens = await _enrollProcessService.GetDetailedTokenListAsync();
            // Any failure while showing the message is swallowed so that Waiting is still reset.
            if (Tokens.Count == 0)
            {
                try
                {
                    await _dialogCoordinatorService.ShowMessageAsync(this, "Token no encontrado",
                                    "Verifique que hay algún token conectado al puerto usb. En caso que haya compruebe que el driver está instalado correctamente.");
                }
                catch { }
            }

            Waiting = false;
        }

        public async void ListSlotsInToken()
        {
            // The slot of the previous token (or of the list before a reload) is cleared, so Next
            // never passes a slot that does not belong to the new session data.
            SelectedTokenSlot = new KeyValuePair<Pkcs11Slot, string>();
            if (SelectedToken == null)
            {
                return;
            }
            Waiting = true;
            var tokenDetail = SelectedToken.Value.Value;

            try
            {
                // A new session object per token keeps library data from a previously selected
                // token out of this one.
                _sessionData = new TokenSessionData();
                _sessionData.Library = tokenDetail.LibraryPath;
                _sessionData.LibraryName = tokenDetail.LibraryName;
                // The callback receives the loaded library and its slot list. Slots are published
                // only when at least one is found.
                new TokenManagerHelper(_sessionData).GetAllSlot((_library, lSlot) =>
                {
                    if (lSlot != null && lSlot.Count > 0)
                    {
                        // For a library whose name contains "safenet" in any letter case, only the
                        // first slot is kept. For example, three slots found give a one-entry
                        // dictionary, which is then selected automatically.
                        if (tokenDetail.LibraryName.ToLowerInvariant().Contains("safenet"))
                        {
                            lSlot = lSlot.Take(1).ToList();
                        }

                        TokenSlots = lSlot.ToDictionary(
                            x => x,
                            x => "Slot " + x.SlotInfo.SlotId);

                        _sessionData.LibraryObject = _library;
                        // A single slot is selected automatically, and the SelectedTokenSlot
                        // setter then opens the password dialog.
                        if (TokenSlots.Count == 1)
                        {
                            SelectedTokenSlot = TokenSlots.FirstOrDefault();
                        }
                    }
                });
            }
            catch
            {
                // Any failure while reading slots drops the token selection, which also keeps Next
                // disabled, and the user is told.
                SelectedToken = null;
                try
                {
                    await _dialogCoordinatorService.ShowMessageAsync(this, "Token no disponible",
                                    "No se pudieron leer los slots del token. Compruebe que el driver está instalado correctamente.");
                }
                catch { }
            }
            finally
            {
                // Waiting is cleared on success and on failure alike.
                Waiting = false;
            }
        }

        public async void LoginToSlot()
        {
            // Returning for the cleared slot stops the resets below from reopening the dialog.
            if (SelectedTokenSlot.Key == null) return;
            LoginDialogData result = await _dialogCoordinatorService.ShowLoginAsync(this, "Autenticación",
                "Ingrese la contraseña del token", new LoginDialogSettings { ShouldHideUsername = true });
            // A cancelled dialog returns null; with no password no login is done, so the selection
            // is cleared as after a failed login.
            if (result != null && result.Password != null)
            {
                try
                {
                    // Logs in to the chosen slot as the normal user with the typed password.
                    SelectedTokenSlot.Key.Login(CKU.CKU_USER, result.Password);
                }
                catch (System.Exception ex)
                {
                    // After the message, clearing the slot disables Next again.
                    await _dialogCoordinatorService.ShowMessageAsync(this, "Acceso inválido",
                                    "La contraseña no es válida.");
                    SelectedTokenSlot = new KeyValuePair<Pkcs11Slot, string>();
                }
            }
            else
            {
                SelectedTokenSlot = new KeyValuePair<Pkcs11Slot, string>();
            }
        }

        internal override void OnNavigateNext()
        {
            // Passes the token session data and the chosen slot to the enroll service.
            _enrollProcessService.FinishSlotSelectionStep(_sessionData, SelectedTokenSlot.Key);
        }

        /// <summary>
        /// Next needs both a token and a slot; for example, a token with no readable slots leaves
        /// the slot key null, so Next stays disabled.
        /// </summary>
        internal override bool CanNavigateNext(string arg) => _selectedToken != null && SelectedTokenSlot.Key != null;

        internal override bool ValidateBeforeNavigateNext() => true;

        public override void OnNavigatedTo(Prism.Regions.NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            _regionManager.RequestNavigate(RegionNames.StepEnrollProgressRegion, "WizardProgress",
               new NavigationParameters("process=enroll&step=2"));
            // Setting the mode on every arrival reloads the token list, even if it was already on.
            IsTokenCertificate = true;
        }

    }
}
