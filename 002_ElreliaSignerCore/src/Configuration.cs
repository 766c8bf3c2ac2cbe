/*
 * Loads, saves, resets and upgrades the signing settings kept as an XML file in the application
 * data folder, and defines the settings types that file holds: token providers, timestamp service,
 * proxy and visible stamp appearance. Load tries the current reader, then the older-format reader,
 * and builds and writes a default set only when both return null. A loaded object older than the
 * running assembly's major version then goes through Migrate, which fills gaps and saves. Restore
 * deletes the file so that the next Load falls back to defaults. AppearanceTemplate supplies a
 * fixed catalog of stamp layouts, built in code by id rather than read from the file.
 */
using Elrelia.Signer.Core.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Elrelia.Signer.Core.Utils.CRLogger;
using System.Reflection;
using System.Xml.Serialization;

namespace Elrelia.Signer.Core
{
    public class Configuration
    {
        /// <summary>
        /// Base name passed to XmlHelper for both reading and writing. Restore also builds the path
        /// to delete from it, and Save returns it. Changing it orphans settings already written
        /// under the old name.
        /// </summary>
        private static string Filename = "signature-config-v2";

        public List<Provider> Providers { get; set; }

        public Tsa Tsa { get; set; }

        public Appearance Appareance { get; set; }

        public bool CheckCrl { get; set; }

        public bool CheckOcsp { get; set; }

        public int RestrictionLevel { get; set; }

        /// <summary>
        /// Holds a ProvidersKeys value that should match some Provider.Key in Providers, not a list
        /// index. The defaults select the key of the first default provider.
        /// </summary>
        public int SelectedProviderKey { get; set; }

        private List<AppearanceTemplate> Templates { get; set; }

        public ProxyConfiguration Proxy { get; set; }

        /// <summary>
        /// Major version of the assembly that last wrote these settings. Load compares it with the
        /// running assembly to decide whether Migrate runs. Fresh defaults get the current major,
        /// so they are never migrated.
        /// </summary>
        public int Version { get; set; }

        /// <summary>
        /// Text used when naming output files in SignWorker.SignMultiple. Migrate forces it back to
        /// "_signed" for any settings older than version 14.
        /// </summary>
        public string Suffix { get; set; }

        public List<SignTemplate> SignTemplates { get; set; }

        public string AcroField { get; set; }

        public static Configuration Load()
        {
            // Created first so that both the reads and the default write below have an existing
            // folder.
            if(!Directory.Exists(Constants.APP_DATA_PATH))
            {
                Directory.CreateDirectory(Constants.APP_DATA_PATH);
            }

            // Reader for the current format. A null result means there is no usable file here, and
            // the legacy reader is tried next.
            Configuration config = XmlHelper.GetObjectfromXML<Configuration>(typeof(Configuration), Filename);

            if (config == null)
                config = XmlHelper.GetObjectFromXML_Old<Configuration>(typeof(Configuration), Filename);

            // Both readers returned null, for example on first run or after Restore. Defaults are
            // built and persisted at once, so the next Load reads a file.
            if (config == null)
            {
                config = new Configuration
                {
                    Appareance = new Appearance
                    {
                        OptionalField2 = "",
                        OptionalField3 = "",
                        Page = "1",
                        OptionalField1 = "",
                        WatermarkFrom = "",
                        WatermarkName = "",
                        TemplateID = 1,
                        StampTitleType = 2,
                        PositionX = 20,
                        PositionY = 20,
                        MarginX = 0,
                        MarginY = 0,
                        SignatureBoxHeight = 25,
                        SignatureBoxWidth = 100,
                        IncludeDate = true,
                    },
                    Tsa = new Tsa
                    {
                        Url = "http://tsa.timestamp-authority.example/servicioTS",
                        Active = true,
                        ShouldContinueOnError = false,
                        ShouldTryHttp = true
                    },
                    Providers = new List<Provider> {
                        new Provider {
                            // Library paths are built from the system directory when the defaults
                            // are created. A saved file therefore keeps the paths of the machine
                            // that wrote it.
                            Hardware = Environment.SystemDirectory + "\\asepkcs.dll",
                            Name = "Athena Token USB",
                            Key = ProvidersKeys.Athena_Token_USB
                        },
                        new Provider {
                            Hardware = Environment.SystemDirectory + "\\etpkcs11.dll",
                            Name = "Safenet Token USB",
                            Key = ProvidersKeys.Safenet_Token_USB
                        },
                        new Provider {
                            Hardware = Environment.SystemDirectory + "\\eps2003csp11.dll",
                            Name = "Feitian ePass2003 Token",
                            Key = ProvidersKeys.Feitian_ePass2003_Token
                        }
                    },
                    Proxy = new ProxyConfiguration
                    {
                        UsesProxy = false,
                        ProxyURL = "",
                        ConnectionUsername = "",
                        ConnectionPassword = ""
                    },
                    SelectedProviderKey = ProvidersKeys.Athena_Token_USB,
                    Suffix = "_signed",
                    Version = Assembly.GetAssembly(typeof(Configuration)).GetName().Version.Major,
                    CheckCrl = true,
                    CheckOcsp = true
                };

                XmlHelper.SetXMLForObject(config, Filename);
            }

            // Example: settings with Version 1, loaded by a build whose major version is 14, go
            // through Migrate. Settings with Version 14 or higher are returned as read.
            if (config.Version < Assembly.GetAssembly(typeof(Configuration)).GetName().Version.Major)
                config = Migrate(config);

            return config;
        }

        /// <summary>
        /// Overwrites the settings file with the current state and returns the base name, not a
        /// full path.
        /// </summary>
        public string Save()
        {
            XmlHelper.SetXMLForObject(this, Filename);
            return Filename;
        }

        public static Configuration Restore()
        {
            // With the file gone, both readers in Load come back null, so Load rebuilds, writes
            // and returns the defaults.
            File.Delete(Constants.APP_DATA_PATH + Filename);

            return Load();
        }

        /// <summary>
        /// Each step checks the stored version against its own threshold, so settings several
        /// versions old pass through every step that applies. Example: Version 1 with a null Proxy
        /// and a box height and width of 0 gets an empty direct proxy and a 55 by 200 box. Its
        /// suffix is reset to "_signed", its version is set to the current major, and it is saved
        /// so the steps don't repeat.
        /// </summary>
        public static Configuration Migrate(Configuration config)
        {
            if (config.Version < 2)
            {
                if (config.Proxy == null)
                {
                    config.Proxy = new ProxyConfiguration
                    {
                        ConnectionPassword = "",
                        ConnectionUsername = "",
                        ProxyURL = "",
                        UsesProxy = false
                    };
                }

                // Heights or widths of 1 or less count as unset in old settings; larger values are
                // kept.
                if (config.Appareance.SignatureBoxHeight <= 1)
                    config.Appareance.SignatureBoxHeight = 55;
                if (config.Appareance.SignatureBoxWidth <= 1)
                    config.Appareance.SignatureBoxWidth = 200;
            }

            if(config.Version < 14)
            {
                config.Suffix = "_signed";
            }

            // The version is stamped and saved only after all steps. An exception before this
            // point leaves the stored version unchanged, so the steps run again on the next Load.
            config.Version = Assembly.GetAssembly(typeof(Configuration)).GetName().Version.Major;
            config.Save();

            return config;
        }
    }

    public class Provider
    {
        public string Name { get; set; }

        public string Hardware { get; set; }

        public int Key { get; set; }

        /// <summary>
        /// Returns Name, so code that shows a Provider as text displays its name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    public class Tsa
    {
        public bool Active { get; set; }

        public string Url { get; set; }

        public bool ShouldContinueOnError { get; set; }

        /// <summary>
        /// Unlike the other flags here, this one is true on any instance where it is never set.
        /// </summary>
        public bool ShouldTryHttp { get; set; } = true;
    }

    public class ProxyConfiguration
    {
        public bool UsesProxy { get; set; }

        public string ProxyURL { get; set; }

        /// <summary>
        /// Computed, not stored: true whenever ConnectionUsername is null or empty. Clearing the
        /// user name is therefore what switches to default credentials.
        /// </summary>
        public bool UsesDefaultCredentials => string.IsNullOrEmpty(ConnectionUsername);

        public string ConnectionUsername { get; set; }

        public string ConnectionPassword { get; set; }
    }

    public class Appearance
    {
        public bool Visible { get; set; }

        public string Page { get; set; }

        public int TemplateID { get; set; }

        public bool Landscape { get; set; }

        public double PositionX { get; set; }

        public double PositionY { get; set; }

        public int MarginX { get; set; }

        public int MarginY { get; set; }

        public double SignatureBoxWidth { get; set; }

        public double SignatureBoxHeight { get; set; }

        public string WatermarkName { get; set; }

        public string WatermarkFrom { get; set; }

        public int StampTitleType { get; set; }

        public bool IncludeDate { get; set; }

        /// <summary>
        /// These XmlSerializer attributes fix the element names, so the properties can be renamed,
        /// but the names given here must stay the same for existing files to be read.
        /// </summary>
        [XmlElement(ElementName = "Reason")]
        public string OptionalField1 { get; set; }

        [XmlElement(ElementName = "Contact")]
        public string OptionalField2 { get; set; }

        [XmlElement(ElementName = "Location")]
        public string OptionalField3 { get; set; }

        public string SeletedSignTemplate { get; set; }
    }

    public class AppearanceTemplate
    {
        public string Name { get; set; } = "Default";

        public string PreviewImage { get; set; } = "Template_Left_Optimized";

        public Color BackgroundColor { get; set; } = Color.White;

        public iTextSharp.text.Font TextFont { get; set; } = new iTextSharp.text.Font(iTextSharp.text.Font.TIMES_ROMAN, 12f, iTextSharp.text.Font.NORMAL);

        public int WatermarkPosition { get; set; } = 0;

        public int WatermarkTopBottomMargin { get; set; } = 0;

        public int WatermarkLeftRightMargin { get; set; } = 0;

        public int WatermarkSpacePercentage { get; set; } = 30;

        public int BorderWidth { get; set; } = 0;

        public Color BorderColor { get; set; } = Color.Black;

        public bool IgnoresText { get; set; } = false;

        /// <summary>
        /// Values of WatermarkPosition: where the watermark image goes beside the text.
        /// </summary>
        public static class WatermarkPositioning
        {
            public const int HIGH_TEXT_LOW_IMAGE = 0;
            public const int LOW_TEXT_HIGH_IMAGE = 2;
            public const int BACKGROUND_IMAGE_WITH_DEFAULT_TEXT_FORMATTING = 5;
        }

        /// <summary>
        /// Probes GetTemplate from id 0 upward and stops at the first null, so it counts only the
        /// contiguous ids starting at 0. With ids 0, 1 and 2 defined, it returns 3. A gap in the
        /// ids would hide every template after it. Each read of Count builds and discards every
        /// template it probes.
        /// </summary>
        public static int Count
        {
            get
            {
                int count = 0;
                while (GetTemplate(count) != null)
                {
                    count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Builds a new instance on every call, so a caller can change the returned template
        /// without affecting later calls. Any id outside 0 to 2, negatives included, returns null.
        /// </summary>
        public static AppearanceTemplate GetTemplate(int id)
        {
            switch (id)
            {
                case 0:
                    return new AppearanceTemplate
                    {
                        Name = "Left Optimized",
                        PreviewImage = "Template_Left_Optimized",
                        WatermarkPosition = AppearanceTemplate.WatermarkPositioning.LOW_TEXT_HIGH_IMAGE,
                        BackgroundColor = Color.White,
                        TextFont = new iTextSharp.text.Font(iTextSharp.text.Font.TIMES_ROMAN, 12f, iTextSharp.text.Font.NORMAL),
                        WatermarkTopBottomMargin = 2,
                        WatermarkLeftRightMargin = 2,
                        WatermarkSpacePercentage = 30,
                        BorderWidth = 2,
                        BorderColor = Color.Black,
                        IgnoresText = false
                    };
                case 1:
                    return new AppearanceTemplate
                    {
                        Name = "Right Optimized",
                        PreviewImage = "Template_Right_Optimized",
                        WatermarkPosition = AppearanceTemplate.WatermarkPositioning.HIGH_TEXT_LOW_IMAGE,
                        BackgroundColor = Color.White,
                        TextFont = new iTextSharp.text.Font(iTextSharp.text.Font.TIMES_ROMAN, 12f, iTextSharp.text.Font.NORMAL),
                        WatermarkTopBottomMargin = 2,
                        WatermarkLeftRightMargin = 2,
                        WatermarkSpacePercentage = 30,
                        BorderWidth = 2,
                        BorderColor = Color.Black,
                        IgnoresText = false
                    };
                // The only layout that puts the image behind the text, gives it 100 percent of the
                // space and sets IgnoresText.
                case 2:
                    return new AppearanceTemplate
                    {
                        Name = "Watermark Only",
                        PreviewImage = "Template_Watermark_Only",
                        WatermarkPosition = AppearanceTemplate.WatermarkPositioning.BACKGROUND_IMAGE_WITH_DEFAULT_TEXT_FORMATTING,
                        BackgroundColor = Color.White,
                        TextFont = new iTextSharp.text.Font(iTextSharp.text.Font.TIMES_ROMAN, 12f, iTextSharp.text.Font.NORMAL),
                        WatermarkTopBottomMargin = 2,
                        WatermarkLeftRightMargin = 2,
                        WatermarkSpacePercentage = 100,
                        BorderWidth = 2,
                        BorderColor = Color.Black,
                        IgnoresText = true
                    };
                default:
                    return null;
            }
        }
    }
}
