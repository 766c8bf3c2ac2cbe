using System;
using System.Collections.Generic;

namespace Elrelia.Signer.API.DataTransferObjects
{
    /// <summary>
    /// Configuration selected by the user that will be persisted on file and most usually loaded every time the app is opened. 
    /// </summary>
    public class ConfigurationDTO{

        /// <summary>
        /// Is the same shape as the enroll configuration's providers; SelectedProviderKey refers to
        /// one of their Keys.
        /// </summary>
        public List<ProviderDTO> Providers { get; set; }

        public TsaDTO Tsa { get; set; }

        /// <summary>
        /// The property name is spelled Appareance; mapping and persistence rely on this exact
        /// name.
        /// </summary>
        public AppearanceDTO Appareance { get; set; }
        
        public bool CheckCrl { get; set; }

        public bool CheckOcsp { get; set; }

        /// <summary>
        /// For DoD only restriction. CertSign only recognizes ids until 4 as of June 2022.
        /// </summary>
        public int RestrictionLevel { get; set; }

        /// <summary>
        /// Expected to match the Key of one entry in Providers.
        /// </summary>
        public int SelectedProviderKey { get; set; }

        public ProxyConfigurationDTO Proxy { get; set; }

        /// <summary>
        /// Signature number when doing multisignature. Version 1 means the document has only been signed once etc.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// For multisignature purposes. 
        /// </summary>
        public string Suffix { get; set; }

        public List<SignTemplateDTO> SignTemplates { get; set; }

        /// <summary>
        /// Name of the form field to sign into, if any; its use is left to the core stamp helpers.
        /// </summary>
        public string AcroField { get; set; }

    }
}
