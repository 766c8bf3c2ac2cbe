/*
 * Backs the review step of the signing wizard. It gathers the source, destination, certificate,
 * signature title and page from the sign-process and configuration services, builds a PDF preview
 * with the signature stamp, and lists the document's signature fields. FillView runs on navigation
 * and whenever the shared refresh command fires; it sets the paths and the single-file flag first,
 * then calls Preview and SetAcroFields, which read them. Template and signature-field choices are
 * written straight back through the configuration service, and page changes on the current
 * appearance model rerun the preview.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using iTextSharp.text.pdf;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Commands;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Model;
using MahApps.Metro.Controls.Dialogs;
using Prism.Commands;
using Prism.Regions;
using Bitmap = System.Drawing.Bitmap;

namespace Elrelia.Signer.Presentation.Modules.Sign
{
    public class ReviewViewModel : BaseStepViewModel
    {
        /// <summary>
        /// The PDF actually previewed: the source itself for a single file, otherwise the PDF the
        /// file explorer service picks from the source directory.
        /// </summary>
        private string _previewPdfPath;
        private AppearanceModel _appearanceModel;
        /// <summary>
        /// Stays hidden until SetAcroFields finds at least one signature field in the source PDF.
        /// </summary>
        private Visibility _acroFieldsVisibility = Visibility.Hidden;

        #region PrismProperties
        private bool _isFile;
        private bool _showPreview;
        #endregion PrismProperties

        #region Required Info for Signature

        private string _sourcePath;
        private string _destinationPath;
        private int _previewHeight;
        private int _previewWidth;
        private ImageBrush _pdfPreview;
        private string _certificate;

        #endregion

        #region Already setted Signature Information

        private string _signatureTitle;
        private string _page;
        private ImageBrush _signatureStamp;

        #endregion

        private string _selectedAcroField;
        private List<string> _acroFields;

        #region Services

        private readonly IDialogCoordinator _dialogCoordinatorService;
        private readonly ISignProcessService _signProcessService;
        private readonly IConfigurationService _configurationService;
        private readonly IPdfService _pdfService;
        private readonly IFileExplorerService _fileExplorerService;
        private readonly IApplicationCommands _applicationCommands;

        #endregion

        private List<SignTemplateDTO> _templates;
        private SignTemplateDTO _selectedTemplate;
        /// <summary>
        /// Loaded once in the constructor; the template and signature-field setters write into it
        /// and persist it. FillView reads a fresh model for the appearance instead.
        /// </summary>
        private SignatureConfigurationModel _signatureConfigurationModel;

        // Frees the GDI bitmap that Bitmap.GetHbitmap creates; nothing else releases it.
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #region PrismProperties

        /// <summary>
        /// Detaches the handler from the old model before swapping, so repeated FillView calls
        /// never stack subscriptions. Even when the same instance is assigned again it ends with
        /// exactly one handler, and each page change runs Preview once.
        /// </summary>
        public AppearanceModel AppearanceModel
        {
            get { return _appearanceModel; }
            set
            {
                if (_appearanceModel != null)
                {
                    _appearanceModel.PropertyChanged -= AppearanceOnPropertyChanged;
                }
                SetProperty(ref _appearanceModel, value);

                if (_appearanceModel != null)
                {
                    _appearanceModel.PropertyChanged += AppearanceOnPropertyChanged;
                }
            }
        }
        public bool IsFile
        {
            get { return _isFile; }
            set { SetProperty(ref _isFile, value); }
        }
        public bool ShowPreview
        {
            get { return _showPreview; }
            set { SetProperty(ref _showPreview, value); }
        }

        public string SourcePath
        {
            get { return _sourcePath; }
            set { SetProperty(ref _sourcePath, value); }
        }
        public string DestinationPath
        {
            get { return _destinationPath; }
            set { SetProperty(ref _destinationPath, value); }
        }
        public int PreviewHeight
        {
            get { return _previewHeight; }
            set { SetProperty(ref _previewHeight, value); }
        }
        public int PreviewWidth
        {
            get { return _previewWidth; }
            set { SetProperty(ref _previewWidth, value); }
        }
        public ImageBrush PdfPreview
        {
            get { return _pdfPreview; }
            set { SetProperty(ref _pdfPreview, value); }
        }
        public string Certificate
        {
            get { return _certificate; }
            set { SetProperty(ref _certificate, value); }
        }

        public string SignatureTitle
        {
            get { return _signatureTitle; }
            set { SetProperty(ref _signatureTitle, value); }
        }
        public string Page
        {
            get { return _page; }
            set { SetProperty(ref _page, value); }
        }
        public ImageBrush SignatureStamp
        {
            get { return _signatureStamp; }
            set { SetProperty(ref _signatureStamp, value); }
        }

        public List<SignTemplateDTO> Templates
        {
            get { return _templates; }
            set { SetProperty(ref _templates, value); }
        }

        /// <summary>
        /// A null selection is shown but never persisted. In the constructor, a saved name that
        /// matches no template yields null, so the saved name is left unchanged.
        /// </summary>
        public SignTemplateDTO SelectedTemplate
        {
            get { return _selectedTemplate; }
            set
            {
                SetProperty(ref _selectedTemplate, value);
                if (_selectedTemplate != null)
                {
                    _signatureConfigurationModel.Appearance.SeletedSignTemplate = _selectedTemplate.Name;
                    _configurationService.SaveSelectedSignTemplate(_signatureConfigurationModel.Appearance.SeletedSignTemplate);
                }
            }
        }

        /// <summary>
        /// Persists on every assignment, including null and empty. SetAcroFields assigns these when
        /// the document has no signature fields or the saved one is missing, which clears the
        /// stored field.
        /// </summary>
        public string SelectedAcroField
        {
            get { return _selectedAcroField; }
            set
            {
                SetProperty(ref _selectedAcroField, value);
                _signatureConfigurationModel.AcroField = value;
                _configurationService.SaveAcroField(_signatureConfigurationModel.AcroField);
            }
        }
        public List<string> AcroFields
        {
            get { return _acroFields; }
            set { SetProperty(ref _acroFields, value); }
        }
        public Visibility AcroFieldsVisibility
        {
            get { return _acroFieldsVisibility; }
            set { SetProperty(ref _acroFieldsVisibility, value); }
        }

        #endregion PrismProperties

        public DelegateCommand QuickConfigurationCommand { get; private set; }
        public DelegateCommand RefreshConfigurationCommand { get; private set; }

        /// <summary>
        /// _signatureConfigurationModel has to be loaded before SelectedTemplate is assigned,
        /// because that setter dereferences it.
        /// </summary>
        public ReviewViewModel(
            IRegionManager regionManager,
            IRegionNavigationJournal navigationJournal,
            IDialogCoordinator dialogCoordinatorService,
            ISignProcessService signProcessService,
            IConfigurationService configurationService,
            IApplicationCommands applicationCommands,
            IPdfService pdfService,
            IFileExplorerService fileExplorerService) : base(regionManager, navigationJournal)
        {
            _dialogCoordinatorService = dialogCoordinatorService;
            _signProcessService = signProcessService;
            _configurationService = configurationService;
            _applicationCommands = applicationCommands;
            _pdfService = pdfService;
            _fileExplorerService = fileExplorerService;

            QuickConfigurationCommand = new DelegateCommand(QuickConfiguration);
            RefreshConfigurationCommand = new DelegateCommand(FillView);

            // Registering with the application-wide composite command lets other parts of the app
            // re-run FillView on this view model.
            _applicationCommands.RefreshConfigurationCommand.RegisterCommand(RefreshConfigurationCommand);

            _signatureConfigurationModel = _configurationService.getSignatureConfigurationModel();
            // A missing template list becomes an empty one, so the lookup below returns null
            // instead of throwing.
            Templates = _configurationService.getSignatureConfiguration().SignTemplates ?? new List<SignTemplateDTO>();
            SelectedTemplate = Templates.FirstOrDefault(x => x.Name == _signatureConfigurationModel.Appearance.SeletedSignTemplate);
        }

        /// <summary>
        /// Lists the source PDF's signature fields and shows the selector only when at least one
        /// exists. On a read error the previous document's list is cleared and the selector
        /// hidden.
        /// </summary>
        void SetAcroFields()
        {
            try
            {
                // The file is read twice: one copy feeds the reader, the other serves as the
                // stamper's in-memory output, so nothing is written to disk.
                using (var readerStream = new MemoryStream(File.ReadAllBytes(_signProcessService.GetFileSource())))
                {
                    using (var readerStampStream = new MemoryStream(File.ReadAllBytes(_signProcessService.GetFileSource())))
                    {
                        using (var reader = new PdfReader(readerStream))
                        {
                            using (var pdfStamper = new PdfStamper(reader, readerStampStream))
                            {
                                var acroFields = pdfStamper.AcroFields;
                                if (acroFields != null)
                                {
                                    // Keeps only fields whose type is signature and takes their
                                    // names.
                                    AcroFields = acroFields.Fields.ToList()
                                                    .Where(x => acroFields.GetFieldType(x.Key) == iTextSharp.text.pdf.AcroFields.FIELD_TYPE_SIGNATURE)
                                                    .Select(x => x.Key)
                                                    .ToList();
                                    if (AcroFields.Any())
                                    {
                                        AcroFieldsVisibility = Visibility.Visible;
                                        // The leading empty entry offers a "no field" choice.
                                        // Example: fields Sig1 and Sig2 with Sig2 saved give ["",
                                        // "Sig1", "Sig2"] and select Sig2; a saved name not in the
                                        // list selects null.
                                        AcroFields.Insert(0, string.Empty);
                                        SelectedAcroField = AcroFields.FirstOrDefault(x => x == _signatureConfigurationModel?.AcroField);
                                    }
                                    else
                                    {
                                        SelectedAcroField = string.Empty;
                                        AcroFieldsVisibility = Visibility.Hidden;
                                    }
                                }
                                else
                                {
                                    SelectedAcroField = string.Empty;
                                    AcroFieldsVisibility = Visibility.Hidden;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing file or an unreadable PDF, lands here. The
                // selected field is left as it was.
                AcroFields = new List<string>();
                AcroFieldsVisibility = Visibility.Hidden;
            }
        }
        #region INavigationAware

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);

            // Tells the progress indicator that this is step 3.
            _regionManager.RequestNavigate(RegionNames.StepProgressRegion, "WizardProgress", new NavigationParameters("step=3"));
            FillView();
        }
        #endregion INavigationAware

        private void AppearanceOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only a change to Page reruns the preview; other appearance properties are ignored
            // here.
            if (propertyChangedEventArgs.PropertyName == GetPropertyName(() => AppearanceModel.Page))
            {
                Preview();
            }
        }

        /// <summary>
        /// SourcePath and IsFile must be set before Preview, which uses them to resolve the PDF
        /// path.
        /// </summary>
        private void FillView()
        {
            SourcePath = _signProcessService.GetFileSource();
            DestinationPath = _signProcessService.GetFileDestination();
            IsFile = _signProcessService.GetSourceType() == (int)FileSelectionType.SingleFile;
            Certificate = _signProcessService.GetCurrentCertificateName();

            var signatureConfigurationModel = _configurationService.getSignatureConfigurationModel();
            AppearanceModel = signatureConfigurationModel.Appearance;
            SignatureTitle = _signProcessService.GetSignatureTitle(signatureConfigurationModel.Appearance.StampTitleType.Key);
            // SignaturePages is indexed by the appearance page's key, and the value found there is
            // shown as text.
            Page = signatureConfigurationModel.SignaturePages[signatureConfigurationModel.Appearance.Page.Key].ToString();
            Preview();
            SetAcroFields();
        }

        /// <summary>
        /// Being async void, callers cannot await it. FillView may go on to SetAcroFields while the
        /// stamp is still loading, and the preview navigation happens only after it arrives.
        /// </summary>
        public async void Preview()
        {
            if (IsFile)
            {
                _previewPdfPath = SourcePath;
            }
            else
            {
                _previewPdfPath = _fileExplorerService.GetPdfFileDirectory(SourcePath);
            }
            // Not a PDF: hide the preview and skip both the stamp and the preview navigation.
            if (!_fileExplorerService.IsPdf(_previewPdfPath))
            {
                ShowPreview = false;
                return;
            }

            ShowPreview = true;
            var image = await _signProcessService.GetSignatureStampAsync();
            // A null stamp leaves the previous SignatureStamp in place.
            if (image != null)
            {
                // The GDI bitmap is converted to a WPF BitmapSource so an ImageBrush can show it;
                // the GDI handle is deleted and the System.Drawing copy disposed once converted.
                var bitmap = new Bitmap(image);
                var hBitmap = bitmap.GetHbitmap();
                var bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());

                DeleteObject(hBitmap);
                bitmap.Dispose();
                SignatureStamp = new ImageBrush(bitmapSource);
            }

            // The preview view receives the resolved PDF path as a navigation parameter, added as a
            // value so characters such as '&', '#', '%' or '=' in the path are kept.
            var previewParameters = new NavigationParameters();
            previewParameters.Add("path", _previewPdfPath);
            _regionManager.RequestNavigate(RegionNames.PreviewRegion, "SignaturePreview", previewParameters);
        }

        /// <summary>
        /// Opens the quick-configuration flyout through the application-wide command.
        /// </summary>
        private void QuickConfiguration()
        {
            _applicationCommands.ShowFlyoutCommand.Execute(ViewNames.QuickConfiguration);
        }
        /// <summary>
        /// The review step places no condition on moving forward.
        /// </summary>
        internal override bool CanNavigateNext(string arg)
        {
            return true;
        }
    }
}
