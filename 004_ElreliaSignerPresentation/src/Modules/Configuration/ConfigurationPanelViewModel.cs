/*
 * Hosts the configuration pages as a fixed list of tabs. Selecting a tab navigates the tab content
 * region to the view named by its CommandParameter, and entering the panel selects the first tab.
 * Leaving the panel runs the application-wide SaveChangesCommand, so the configuration pages
 * registered on it save their changes. A back command returns the main content region to Home.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Elrelia.Signer.Presentation.Infraestructure.Base;
using Elrelia.Signer.Presentation.Infraestructure.Commands;
using Elrelia.Signer.Presentation.Infraestructure.Constants;
using MahApps.Metro.Controls.Dialogs;
using Prism.Commands;
using Prism.Regions;

namespace Elrelia.Signer.Presentation.Modules.Configuration
{
    public class ConfigurationPanelViewModel : BaseTabedPageViewModel
    {
        private List<TabViewModel> _tabs;
        private TabViewModel _selectedTab;
        private IApplicationCommands _applicationCommands;

        public List<TabViewModel> Tabs
        {
            get { return _tabs; }
            set
            {
                SetProperty(ref _tabs, value);
            }
        }

        /// <summary>
        /// Setting a tab also navigates to its view. The setter reads CommandParameter, so it needs
        /// a non-null tab; entering always finds one, because initTab adds eight.
        /// </summary>
        public TabViewModel SelectedTab
        {
            get { return _selectedTab; }
            set
            {
                SetProperty(ref _selectedTab, value);
                NavigateTabCommand.Execute(_selectedTab.CommandParameter);
            }
        }

        public IApplicationCommands ApplicationCommands
        {
            get { return _applicationCommands; }
            set
            {
                SetProperty(ref _applicationCommands, value);
            }
        }

        public DelegateCommand<string> NavigateTabCommand { get; set; }
        public DelegateCommand GoBackCommand { get; set; }

        public ConfigurationPanelViewModel(IRegionManager regionManager, IApplicationCommands applicationCommands) : base(regionManager)
        {
            _applicationCommands = applicationCommands;
            NavigateTabCommand = new DelegateCommand<string>(TabNavigate);
            GoBackCommand = new DelegateCommand(GoBack);
            // Tabs are built in the constructor, so they exist before OnNavigatedTo picks the
            // first.
            initTab();
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            base.OnNavigatedTo(navigationContext);
            // Selecting the first tab navigates straight to its view, SignatureInformation.
            this.SelectedTab = Tabs.FirstOrDefault();
        }

        public override void OnNavigatedFrom(NavigationContext navigationContext)
        {
            base.OnNavigatedFrom(navigationContext);
            // Runs every save command registered on SaveChangesCommand, so an open configuration
            // page is written when the whole panel is left.
            _applicationCommands.SaveChangesCommand.Execute(null);
        }

        public void TabNavigate(string uri)
        {
            // Navigation goes through the region manager by view name, so each CommandParameter
            // has to match a view that can be navigated to in that region.
            _regionManager.RequestNavigate(RegionNames.TabContentRegion, uri);
        }

        private void initTab()
        {
            // A new list is built on each call, and the order of adding is the display order; the
            // first entry is the tab opened on entry.
            Tabs = new List<TabViewModel>();

            // Information
            Tabs.Add(new TabViewModel()
            {
                CommandParameter = "SignatureInformation",
                Tile = "Información de la firma",
                IconName = "Information",
            });

            // Appearance
            Tabs.Add(new TabViewModel()
            {
                CommandParameter = "Appearance",
                Tile = "Apariencia de la firma",
                IconName = "Group"
            });

            // Verifications
            Tabs.Add(new TabViewModel()
            {
                CommandParameter = "SignatureVerifications",
                Tile = "Verificaciones del certificado",
                IconName = "CheckBold",
                
            });

            // TimeStampAuthority
            Tabs.Add(new TabViewModel()
            {
                CommandParameter = "TimeStampAuthority",
                Tile = "Estampa de tiempo",
                IconName = "Clock"
            });

            // ProxyServer
            Tabs.Add(new TabViewModel()
            {
                CommandParameter = "Proxy",
                Tile = "Proxy",
                IconName = "Shield"
            });

            // Web Service
            Tabs.Add(new TabViewModel()
            {
                CommandParameter = "Webservice",
                Tile = "Servicios Web",
                IconName = "Cloud",
            });

            Tabs.Add(new TabViewModel()
            {
                CommandParameter = "Utilities",
                Tile = "Otros",
                IconName = "Tag",
            });

            Tabs.Add(new TabViewModel()
            {
                CommandParameter = "FactoryRestore",
                Tile = "Restaurar valores",
                IconName = "UndoVariant",
            });
        }

        private void GoBack()
        {
            // Leaves the tab region as it is and replaces the whole main content with Home, which
            // runs this panel's OnNavigatedFrom save.
            _regionManager.RequestNavigate(RegionNames.ContentRegion, "Home");
        }

        /// <summary>
        /// Plain data for one tab; CommandParameter is the view name that the SelectedTab setter
        /// passes to TabNavigate.
        /// </summary>
        public class TabViewModel
        {
            public string CommandParameter { get; set; }
            public string Tile { get; set; }
            public string IconName { get; set; }
        }
    }
}
