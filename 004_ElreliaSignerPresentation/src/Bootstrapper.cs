/*
 * Prism bootstrapper that builds the Unity container and starts the WPF shell. Prism calls
 * ConfigureContainer before CreateShell, so every view, service and extension registered there can
 * be injected into MainWindow and its view model. Views are registered under navigation names, and
 * stateful process services are registered as container singletons. CreateShell resolves the main
 * window, and InitializeShell then shows it.
 */
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Practices.Unity;
using Elrelia.Signer.API;
using Elrelia.Signer.Presentation.Infraestructure.Commands;
using Elrelia.Signer.Presentation.Infraestructure.Services;
using Elrelia.Signer.Presentation.Modules.Configuration;
using Elrelia.Signer.Presentation.Modules.Enroll;
using Elrelia.Signer.Presentation.Modules.Events;
using Elrelia.Signer.Presentation.Modules.Hash;
using Elrelia.Signer.Presentation.Modules.Home;
using Elrelia.Signer.Presentation.Modules.Login;
using Elrelia.Signer.Presentation.Modules.Shared;
using Elrelia.Signer.Presentation.Modules.Sign;
using Elrelia.Signer.Presentation.Modules.Verify;
using Prism.Unity;
using System.Windows;

namespace Elrelia.Signer.Presentation
{
    internal class Bootstrapper : UnityBootstrapper
    {
        /// <summary>
        /// Create Shell view needed to start the application.
        /// </summary>
        /// <returns>Shell view (Dependency Object)</returns>
        protected override DependencyObject CreateShell()
        {
            // Resolving through the container lets Unity inject the window's constructor
            // dependencies.
            return Container.Resolve<MainWindow>();
        }

        /// <summary>
        /// Make window visible.
        /// </summary>
        protected override void InitializeShell()
        {
            // Shows the application's main window rather than the returned shell object, so it
            // relies on the shell created above having become Application.Current.MainWindow.
            Application.Current.MainWindow.Show();
        }

        /// <summary>
        /// Configure Unity container
        /// </summary>
        protected override void ConfigureContainer()
        {
            // The base call keeps Prism's default registrations, such as the region manager and
            // event aggregator, which MainWindowViewModel's constructor asks for.
            base.ConfigureContainer();

            // Login
            Container.RegisterTypeForNavigation<Login>("Login");
            // Each string is the key that region navigation uses to find the view. Names must stay
            // unique, because registering the same name again replaces the earlier mapping.
            Container.RegisterTypeForNavigation<ResetPassword>("ResetPassword");
            // Home
            Container.RegisterTypeForNavigation<Home>("Home");

            // Shared            
            Container.RegisterTypeForNavigation<WizardProgress>("WizardProgress");

            // Sign            
            Container.RegisterTypeForNavigation<SignProcess>("SignProcess");
            Container.RegisterTypeForNavigation<SelectFiles>("SelectFiles");
            Container.RegisterTypeForNavigation<SelectCertificate>("SelectCertificate");
            Container.RegisterTypeForNavigation<Review>("Review");
            Container.RegisterTypeForNavigation<Sign>("Sign");
            
            // Verify            
            Container.RegisterTypeForNavigation<VerifyProcess>("VerifyProcess");
            Container.RegisterTypeForNavigation<SelectVerifyMode>("SelectVerifyMode");
            // SelectCertFile is registered under the name SelectVerifyCert, so navigation must
            // request that name, not the class name.
            Container.RegisterTypeForNavigation<SelectCertFile>("SelectVerifyCert");
            Container.RegisterTypeForNavigation<SelectVerifyFiles>("SelectVerifyFiles");
            Container.RegisterTypeForNavigation<Verify>("Verify");

            // Enroll
            Container.RegisterTypeForNavigation<AwaitConnection>("AwaitConnection");
            Container.RegisterTypeForNavigation<SelectToken>("SelectToken");
            Container.RegisterTypeForNavigation<EnrollProcess>("EnrollProcess");
            // The Modules.Enroll prefix pins the view class, because the simple name Enroll is
            // ambiguous at this point.
            Container.RegisterTypeForNavigation<Modules.Enroll.Enroll>("Enroll");

            // Hash
            Container.RegisterTypeForNavigation<HashProcess>("HashProcess");
            Container.RegisterTypeForNavigation<SelectHashFiles>("SelectHashFiles");
            Container.RegisterTypeForNavigation<SelectHashAlgorithm>("SelectHashAlgorithm");
            Container.RegisterTypeForNavigation<Hash>("Hash");

            // Events            
            Container.RegisterTypeForNavigation<EventsPanel>("EventsPanel");
            Container.RegisterTypeForNavigation<EventsFilters>("EventsFilters");

            // Configuration            
            Container.RegisterTypeForNavigation<ConfigurationPanel>("ConfigurationPanel");
            Container.RegisterTypeForNavigation<QuickConfiguration>("QuickConfiguration");
            Container.RegisterTypeForNavigation<Appearance>("Appearance");
            Container.RegisterTypeForNavigation<SignatureInformation>("SignatureInformation");
            Container.RegisterTypeForNavigation<SignatureVerifications>("SignatureVerifications");
            Container.RegisterTypeForNavigation<TimeStampAuthority>("TimeStampAuthority");
            Container.RegisterTypeForNavigation<Proxy>("Proxy");
            Container.RegisterTypeForNavigation<Webservice>("Webservice");
            Container.RegisterTypeForNavigation<FactoryRestore>("FactoryRestore");
            Container.RegisterTypeForNavigation<SignaturePreview>("SignaturePreview");
            Container.RegisterTypeForNavigation<Utilities>("Utilities");

            // Registered without a name or lifetime manager, so each resolve builds a new dialog,
            // and navigation by name cannot reach it.
            Container.RegisterType<TemplatesDialog>();
            
            // Commands            
            Container.RegisterType<IApplicationCommands, ApplicationCommands>(new ContainerControlledLifetimeManager());

            // Services
            Container.RegisterType<IConfigurationService, ConfigurationService>(new ContainerControlledLifetimeManager());
            // ContainerControlledLifetimeManager makes one shared instance per container, so
            // process services keep their state across every view that receives them. Services
            // registered without it, such as the file explorer, PDF and mapper services, are built
            // anew on each resolve.
            Container.RegisterType<ISignProcessService, SignProcessService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IEnrollProcessService, EnrollProcessService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IFileExplorerService, FileExplorerService>();
            Container.RegisterType<IStoreCertificateExplorerService, StoreCertificateExplorerService>();
            Container.RegisterType<ITokenExplorerService, TokenExplorerService>();
            Container.RegisterType<IDialogCoordinator, DialogCoordinator>();
            Container.RegisterType<IPdfService, PdfService>();
            Container.RegisterType<IMapperService, MapperService>();
            Container.RegisterType<IReportingService, ReportingService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IVerifyProcessService, VerifyProcessService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IHashProcessService, HashProcessService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IApplicationService, ApplicationService>(new ContainerControlledLifetimeManager());
            // FlyoutService is resolved at this point and that one object is registered. Anything
            // it depends on must therefore already be registered above, because the Core
            // registrations below come later.
            Container.RegisterInstance<IFlyoutService>(Container.Resolve<FlyoutService>());

            // Core
            Container.RegisterType<IServiceAdministrator, ServiceAdministrator>(new ContainerControlledLifetimeManager());
            // Adds the extension's registrations last, still before Prism creates the shell.
            Container.AddNewExtension<APIUnityExtension>();
        }
    }
}
