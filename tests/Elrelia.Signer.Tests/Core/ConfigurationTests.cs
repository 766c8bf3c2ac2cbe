/*
 * Checks that settings written by Save come back through Load, that Restore brings back the
 * factory values, and that Migrate fills in an old configuration and saves it. Both tests use the
 * one stored file and end with Restore, so the next test starts from factory values.
 */
using Elrelia.Signer.Core;
using Xunit;

namespace Elrelia.Signer.Tests.CoreLibrary
{
    // The configuration file of the application data folder: Load, Save, Restore and Migrate.
    public class ConfigurationTests
    {
        [Fact]
        public void SavedChangesLoadBackAndRestoreGivesFactoryValues()
        {
            // Starting from Restore means the saved file holds factory values plus only the three
            // changes below.
            Configuration config = Configuration.Restore();
            config.Suffix = "_firmado";
            config.CheckOcsp = false;
            config.Appareance.TemplateID = 2;
            config.Save();

            Configuration loaded = Configuration.Load();
            Assert.Equal("_firmado", loaded.Suffix);
            Assert.False(loaded.CheckOcsp);
            Assert.Equal(2, loaded.Appareance.TemplateID);
            Assert.Equal(3, loaded.Providers.Count);

            Configuration restored = Configuration.Restore();
            Assert.Equal("_signed", restored.Suffix);
            Assert.True(restored.CheckOcsp);
            Assert.Equal(1, restored.Appareance.TemplateID);
        }

        [Fact]
        public void MigrateCompletesAnOldConfigurationAndSavesIt()
        {
            Configuration old = Configuration.Restore();
            // These values are what Migrate is expected to replace: after it, Load gives a proxy
            // that is off, a 55 by 200 box and the "_signed" suffix.
            old.Version = 1;
            old.Proxy = null;
            old.Suffix = "";
            old.Appareance.SignatureBoxHeight = 0;
            old.Appareance.SignatureBoxWidth = 1;

            Configuration.Migrate(old);

            Configuration loaded = Configuration.Load();
            Assert.False(loaded.Proxy.UsesProxy);
            Assert.Equal(55, loaded.Appareance.SignatureBoxHeight);
            Assert.Equal(200, loaded.Appareance.SignatureBoxWidth);
            Assert.Equal("_signed", loaded.Suffix);
            Configuration.Restore();
        }
    }
}
