/*
 * Binds eleven service interfaces to their implementations in the Unity container, then sets up
 * AutoMapper's static mapper for configuration objects. Unity builds ServiceAdministrator from
 * nine of these registrations, so the services it calls share the instances the container holds.
 * The mapper setup runs on every Initialize, so the newest container's setup replaces any earlier
 * one.
 */
using AutoMapper;
using Elrelia.Signer.API.DataTransferObjects;
using Elrelia.Signer.API.Interfaces;
using Elrelia.Signer.API.Services;
using Unity;
using Unity.Extension;
using Unity.Lifetime;

namespace Elrelia.Signer.API
{
    /// <summary>
    /// The API unity extension.
    /// </summary>
    public class APIUnityExtension : UnityContainerExtension
    {
        #region Methods

        /// <summary>
        /// The initialize.
        /// </summary>
        protected override void Initialize()
        {
            // ContainerControlledLifetimeManager makes each binding a per-container singleton: the
            // first resolve creates it and later resolves return it. ServiceAdministrator's
            // constructor, which installs the root certificate, therefore runs once per container.
            this.Container.RegisterType<IServiceAdministrator, ServiceAdministrator>(new ContainerControlledLifetimeManager());
            this.Container.RegisterType<IConfigurationService, ConfigurationService>(new ContainerControlledLifetimeManager());
            this.Container.RegisterType<IEnrollService, EnrollService>(new ContainerControlledLifetimeManager());
            this.Container.RegisterType<ICertificateService, CertificateService>(new ContainerControlledLifetimeManager());
            this.Container.RegisterType<ISignatureService, SignatureService>(new ContainerControlledLifetimeManager());
            this.Container.RegisterType<INetworkService, NetworkService>(new ContainerControlledLifetimeManager());
            this.Container.RegisterType<IVerificationService, VerificationService>(new ContainerControlledLifetimeManager());
            this.Container.RegisterType<IReportingService, ReportingService>(new ContainerControlledLifetimeManager());
            this.Container.RegisterType<IMapperService, MapperService>(new ContainerControlledLifetimeManager());
            this.Container.RegisterType<ISecurityService, SecurityService>(new ContainerControlledLifetimeManager());
            this.Container.RegisterType<IFileTransferService, FileTransferService>(new ContainerControlledLifetimeManager());

            // NetHelper.GetConfiguration maps with AutoMapper's static Mapper, set up here with the
            // facade; Reset lets every new container set it up again.
            Mapper.Reset();
            // Initialize replaces the whole static configuration, so any further maps must go
            // inside this same lambda.
            Mapper.Initialize(cfg => cfg.CreateMap<Core.Configuration, ConfigurationDTO>());
        }

        #endregion
    }
}
