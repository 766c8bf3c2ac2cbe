/*
 * Backs the signature appearance settings screen. It renders one page of a chosen PDF as a preview
 * image, places the stamp on that preview in preview units, and lets the user pick or edit a
 * signing template and a watermark image. On entry, the base class loads the configuration and
 * calls InitNestedProperty, which binds the stored appearance and fills Templates. OnNavigatedTo
 * then runs Init, which renders the preview and converts the stored size and position into preview
 * units through convertFactor and percentages. Save reverses those conversions before the base
 * class writes the configuration, and a change of page or orientation in the appearance model
 * re-renders the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Elrelia.Signer.Presentation.Infraestructure.Commands;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Infraestructure.Utils;
using Elrelia.Signer.Presentation.Model;
using Microsoft.Practices.Unity;
using Prism.Commands;
using Prism.Regions;
using System.Collections.ObjectModel;
using System.IO;

namespace Elrelia.Signer.Presentation.Modules.Configuration
{
    class AppearanceViewModel : BaseConfigurationViewModel
    {
        private AppearanceModel _appearanceModel;
        /// <summary>
        /// Stamp size and position in preview units; Init converts them from AppearanceModel and
        /// Save converts them back.
        /// </summary>
        private double _stampWidth;
        private double _stampHeight;
        private double _stampPositionX;
        private double _stampPositionY;
        /// <summary>
        /// True when navigation asked for a preview; Init then takes the document from the sign
        /// process instead of the one last chosen here.
        /// </summary>
        private bool _isPreview;
        /// <summary>
        /// Choice lists from the configuration model, keyed by an int that AppearanceModel's
        /// selections are matched on.
        /// </summary>
        private Dictionary<int, object> _signatureTitles;
        private Dictionary<int, object> _signaturePages;
        private Dictionary<int, object> _signatureTemplates;
        /// <summary>
        /// Path of the document shown in the preview; PreviewPdf does nothing while it is null or
        /// empty.
        /// </summary>
        private string _pdfSource;
        private ImageBrush _pdfPreview;
        /// <summary>
        /// Size of the preview area; the width stays 210 and the height follows the rendered page's
        /// aspect ratio.
        /// </summary>
        private int _previewHeight;
        private int _previewWidth;
        private ObservableCollection<SignTemplateModel> _templates;
        private SignTemplateModel _selectedTemplate;

        private IPdfService _pdfService;
        private IFileExplorerService _fileExplorerService;
        private ISignProcessService _signProcessService;
        private IMapperService _mapperService;
        private IUnityContainer _container;

        public AppearanceModel AppearanceModel
        {
            get { return _appearanceModel; }
            set
            {
                // The handler is taken off the old model first, so a replaced model no longer
                // re-renders this preview.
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

        public double StampWidth
        {
            get { return _stampWidth; }
            set
            {
                SetProperty(ref _stampWidth, value);
            }
        }

        public double StampHeight
        {
            get { return _stampHeight; }
            set
            {
                SetProperty(ref _stampHeight, value);
            }
        }

        public double StampPositionX
        {
            get { return _stampPositionX; }
            set
            {
                SetProperty(ref _stampPositionX, value);
            }
        }

        public double StampPositionY
        {
            get { return _stampPositionY; }
            set
            {
                SetProperty(ref _stampPositionY, value);
            }
        }

        public bool IsPreview
        {
            get { return _isPreview; }
            set
            {
                SetProperty(ref _isPreview, value);
            }
        }

        public Dictionary<int, object> SignatureTitles
        {
            get { return _signatureTitles; }
            set
            {
                SetProperty(ref _signatureTitles, value);
            }
        }

        public Dictionary<int, object> SignaturePages
        {
            get { return _signaturePages; }
            set
            {
                SetProperty(ref _signaturePages, value);
            }
        }

        public Dictionary<int, object> SignatureTemplates
        {
            get { return _signatureTemplates; }
            set
            {
                SetProperty(ref _signatureTemplates, value);
            }
        }

        public string PdfSource
        {
            get { return _pdfSource; }
            set
            {
                SetProperty(ref _pdfSource, value);
            }
        }

        public ImageBrush PdfPreview
        {
            get { return _pdfPreview; }
            set
            {
                SetProperty(ref _pdfPreview, value);
            }
        }

        public int PreviewHeight
        {
            get { return _previewHeight; }
            set
            {
                SetProperty(ref _previewHeight, value);
            }
        }

        public int PreviewWidth
        {
            get { return _previewWidth; }
            set
            {
                SetProperty(ref _previewWidth, value);
            }
        }

        public ObservableCollection<SignTemplateModel> Templates
        {
            get
            {
                return _templates;
            }

            set
            {
                SetProperty(ref _templates, value);
            }
        }

        public SignTemplateModel SelectedTemplate
        {
            get
            {
                return _selectedTemplate;
            }

            set
            {
                SetProperty(ref _selectedTemplate, value);
            }
        }

        public DelegateCommand CreateTemplate
        {
            get;
            set;
        }

        public DelegateCommand EditTemplate
        {
            get;
            set;
        }

        public DelegateCommand CloseCommand { get; private set; }
        public DelegateCommand SaveCommand { get; private set; }
        public DelegateCommand SelectSourceFileCommand { get; private set; }
        public DelegateCommand SelectWatermakCommand { get; private set; }
        public DelegateCommand PreviewPdfCommand { get; private set; }

        /// <summary>
        /// Preview units per stored unit for stamp size; Init sets it and Save divides it out
        /// again.
        /// </summary>
        private double convertFactor = 1.0d;

        public AppearanceViewModel(
            IUnityContainer container,
            IRegionManager regionManager,
            IConfigurationService configurationService,
            IApplicationCommands applicationCommands,
            IPdfService pdfService,
            IFileExplorerService fileExplorerService,
            ISignProcessService signProcessService,
            IMapperService mapperService)
            : base(regionManager, configurationService, applicationCommands)
        {
            PreviewPdfCommand = new DelegateCommand(() =>
            {
                PreviewPdf();
            });

            SelectSourceFileCommand = new DelegateCommand(SelectSourceFile);
            SelectWatermakCommand = new DelegateCommand(SelectWatermarkFile);

            _pdfService = pdfService;
            _fileExplorerService = fileExplorerService;
            _signProcessService = signProcessService;
            _mapperService = mapperService;
            _container = container;

            // Opens the template dialog on a new template whose key groups start empty, and hands
            // it LoadTemplates as the callback, so the list here can be rebuilt to include the new
            // template.
            CreateTemplate = new DelegateCommand(() =>
            {
                var templateDialog = _container.Resolve<TemplatesDialog>();
                if (templateDialog != null)
                {
                    var newTemplate = new SignTemplateModel()
                    {
                        Subject = new SignTemplateKeysModel(),
                        SubjectAlternativeNames = new SignTemplateKeysModel()
                    };

                    templateDialog.ShowDialog(newTemplate, LoadTemplates);
                }
            });

            EditTemplate = new DelegateCommand(() =>
            {
                // Without a selection there is nothing to edit.
                if (SelectedTemplate == null)
                {
                    return;
                }

                // The template is looked up by name in the configuration model rather than taken
                // from Templates, so the dialog gets that model's instance; if no name matches,
                // nothing opens.
                var selectedTemplateModel = _configurationService
                    .getSignatureConfigurationModel()
                    .SignTemplates
                    .FirstOrDefault(x => x.Name == SelectedTemplate.Name);

                if (selectedTemplateModel != null)
                {
                    // Null key groups are replaced with empty ones before the dialog receives the
                    // template.
                    if (selectedTemplateModel.Subject == null)
                    {
                        selectedTemplateModel.Subject = new SignTemplateKeysModel();
                    }

                    if (selectedTemplateModel.SubjectAlternativeNames == null)
                    {
                        selectedTemplateModel.SubjectAlternativeNames = new SignTemplateKeysModel();
                    }

                    var templateDialog = _container.Resolve<TemplatesDialog>();
                    // No callback is passed, so Templates is not rebuilt after an edit.
                    templateDialog.ShowDialog(selectedTemplateModel, null);
                }
            });

            // An empty list exists from construction, so bindings have a collection before the
            // first navigation.
            Templates = new ObservableCollection<SignTemplateModel>();
        }

        protected override void InitNestedProperty()
        {
            // AppearanceModel must be set before LoadTemplates, which matches the selected
            // template against its SeletedSignTemplate.
            AppearanceModel = SignatureConfigurationModel.Appearance;
            LoadTemplates();
        }

        private void LoadTemplates()
        {
            // Templates come from the stored configuration as transfer objects; a missing list is
            // treated as empty.
            var templates = _configurationService.getSignatureConfiguration().SignTemplates;

            if (templates == null)
            {
                templates = new List<API.DataTransferObjects.SignTemplateDTO>();
            }

            // A new collection is built on each call, so the setter raises a change and the view
            // rebinds; a null Subject or SubjectAlternativeNames turns every one of its flags to
            // false.
            Templates = new ObservableCollection<SignTemplateModel>();
            templates.ForEach(x =>
            {
                Templates.Add(new SignTemplateModel()
                {
                    IdTemplate = x.IdTemplate,
                    Name = x.Name,
                    Subject = new SignTemplateKeysModel()
                    {
                        CommonName = x.Subject?.CommonName ?? false,
                        Organization = x.Subject?.Organization ?? false,
                        SerialNumber = x.Subject?.SerialNumber ?? false,
                    },
                    SubjectAlternativeNames = new SignTemplateKeysModel()
                    {
                        CommonName = x.SubjectAlternativeNames?.CommonName ?? false,
                        Organization = x.SubjectAlternativeNames?.Organization ?? false,
                        SerialNumber = x.SubjectAlternativeNames?.SerialNumber ?? false,
                    },
                    TemplateID = x.TemplateID,
                    WatermarkFrom = x.WatermarkFrom
                });
            });

            // Reselects by name the template saved in the appearance; with no match,
            // SelectedTemplate becomes null.
            SelectedTemplate = Templates.FirstOrDefault(x => x.Name == AppearanceModel.SeletedSignTemplate);
        }

        private void Init()
        {
            // The preview starts at 210 by 297 units; PreviewPdf may then change the height to the
            // page's own aspect ratio, and the Y position below uses that height.
            PreviewWidth = 210;
            PreviewHeight = 297;

            // The sign process's file is taken before rendering, so the preview shows it.
            if (IsPreview)
            {
                PdfSource = _signProcessService.GetFileSource();
            }

            PreviewPdf();

            var model = _configurationService.getSignatureConfigurationModel();
            SignaturePages = model.SignaturePages;
            SignatureTemplates = model.SignatureTemplates;
            SignatureTitles = model.SignatureTitles;

            //Select Current value
            AppearanceModel.StampTitleType = SignatureTitles.FirstOrDefault(x => x.Key == AppearanceModel.StampTitleType.Key);
            AppearanceModel.Page = SignaturePages.FirstOrDefault(x => x.Key == AppearanceModel.Page.Key);
            AppearanceModel.TemplateID = SignatureTemplates.FirstOrDefault(x => x.Key == AppearanceModel.TemplateID.Key);

            // With a PDF, stamp sizes scale by the preview width over the page width from
            // GetPageSize. Otherwise a page width of 600 is assumed, so 210 / 600 = 0.35 and a
            // stored width of 200 shows as 70.
            if (!string.IsNullOrEmpty(PdfSource) && PdfSource.ToLower().Contains(".pdf"))
            {
                var pdfSize = _pdfService.GetPageSize(PdfSource);
                convertFactor = PreviewWidth / pdfSize.Item1;
            }
            else
            {
                convertFactor = PreviewWidth / 600.0d;
            }
            StampWidth = AppearanceModel.Width * convertFactor;
            StampHeight = AppearanceModel.Height * convertFactor;

            // Positions are stored as percentages of the preview width and height rather than
            // scaled by convertFactor.
            StampPositionX = PreviewHelper.GetFromPercentaje(PreviewWidth, AppearanceModel.PositionX);
            StampPositionY = PreviewHelper.GetFromPercentaje(PreviewHeight, AppearanceModel.PositionY);
        }

        private void AppearanceOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // A change of page or orientation re-renders the preview; other appearance properties
            // leave it as it is.
            if (propertyChangedEventArgs.PropertyName == GetPropertyName(() => AppearanceModel.Page))
            {
                PreviewPdfCommand.Execute();
            }

            if (propertyChangedEventArgs.PropertyName == GetPropertyName(() => AppearanceModel.Landscape))
            {
                PreviewPdfCommand.Execute();
            }
        }

        public void SelectSourceFile()
        {
            // The result replaces PdfSource even when it is empty; the preview is only redrawn for
            // a non-empty path.
            PdfSource = _fileExplorerService.SelectFile();

            if (!string.IsNullOrEmpty(PdfSource))
            {
                PreviewPdf();
            }
        }

        public void SelectWatermarkFile()
        {
            // The image path goes straight into the appearance model, which the base save writes.
            AppearanceModel.WatermarkFrom = _fileExplorerService.SelectImage();
        }

        public void PreviewPdf()
        {
            // The path is kept here and set back after the page image is loaded.
            var dataFile = PdfSource;
            if (string.IsNullOrEmpty(PdfSource))
            {
                return;
            }
            // The old preview is cleared first, so a page that yields no image leaves no stale
            // preview.
            PdfPreview = null;

            string pageImagePath;
            // Page key 1 selects the first page; any other key renders the last page.
            if (AppearanceModel.Page.Key == 1)
            {
                pageImagePath = _pdfService.LoadFirstPageImage(PdfSource);
            }
            else
            {
                pageImagePath = _pdfService.LoadLastPageImage(PdfSource);
            }

            PdfSource = dataFile;

            if (pageImagePath == null)
            {
                return;
            }

            // OnLoad makes EndInit read the whole image, so the stream can be closed right after
            // the brush is built.
            var image = new BitmapImage();
            var fileStream = File.OpenRead(pageImagePath);
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = fileStream;
            image.EndInit();

            PdfPreview = new ImageBrush(image);

            fileStream.Close();
            fileStream.Dispose();

            // The file is read again for its pixel size, and the preview height becomes the width
            // times height over width: a 1000 by 1414 image gives 210 * 1.414 = 296 after
            // truncation.
            float ratio = 1.0f;
            using (var fsh = File.OpenRead(pageImagePath))
            {
                var decoder = BitmapDecoder.Create(fsh, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.Default);
                ratio = ((float)decoder.Frames[0].PixelHeight) / ((float)decoder.Frames[0].PixelWidth);
                PreviewHeight = (int)(PreviewWidth * ratio);
            }
        }

        private void Close()
        {
        }

        /// <summary>
        /// Converts the preview values back to stored units before the base save writes the
        /// configuration; _saved stops a second run only until the save command clears it.
        /// </summary>
        public override void Save()
        {
            if (_saved)
            {
                return;
            }

            // Sizes go back through convertFactor, the inverse of Init, so 70 at 0.35 is stored as
            // 200. X is taken as a percentage of the fixed width 210, so 105 becomes 50, while Y
            // uses the current preview height.
            AppearanceModel.Width = StampWidth / convertFactor;
            AppearanceModel.Height = StampHeight / convertFactor;
            AppearanceModel.PositionX = (float)StampPositionX * 100 / 210;
            AppearanceModel.PositionY = PreviewHelper.GetPercentaje(PreviewHeight, StampPositionY);
            // A null selection stores a null template name.
            AppearanceModel.SeletedSignTemplate = SelectedTemplate?.Name;

            // Copies X into the configuration model that the base save writes.
            SignatureConfigurationModel.Appearance.PositionX = AppearanceModel.PositionX;

            // Templates are reread from storage, so edits saved by the dialogs are kept rather
            // than overwritten by this screen's list; a stored null list stays null.
            SignatureConfigurationModel.SignTemplates = _configurationService.getSignatureConfiguration().SignTemplates?.Select(x => new SignTemplateModel
            {
                Name = x.Name,
                Subject = new SignTemplateKeysModel
                {
                    CommonName = x.Subject?.CommonName ?? false,
                    Organization = x.Subject?.Organization ?? false,
                    SerialNumber = x.Subject?.SerialNumber ?? false,
                },
                SubjectAlternativeNames = new SignTemplateKeysModel
                {
                    CommonName = x.SubjectAlternativeNames?.CommonName ?? false,
                    Organization = x.SubjectAlternativeNames?.Organization ?? false,
                    SerialNumber = x.SubjectAlternativeNames?.SerialNumber ?? false,
                },
                TemplateID = x.TemplateID,
                WatermarkFrom = x.WatermarkFrom,
                IdTemplate = x.IdTemplate,
            }).ToList();

            base.Save();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The base call runs first, so the configuration, AppearanceModel and Templates are
            // loaded before Init.
            base.OnNavigatedTo(navigationContext);
            if (navigationContext.Parameters["preview"] != null)
            {
                // bool.Parse throws on any text other than true or false.
                IsPreview = bool.Parse(navigationContext.Parameters["preview"].ToString());
            }
            else
            {
                // A navigation without it is not a preview, whatever an earlier one was.
                IsPreview = false;
            }
            Init();
        }
    }
}
