/*
 * Round-trips the settings through SelvarenConfigurationManager's config file and checks
 * SelvarenConfigValidator against good and bad values. The tests that write the file delete it in
 * finally, so the next test starts with no file at that one shared path.
 */
using System.IO;
using Selvaren.Configuration;
using Xunit;

namespace Selvaren.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void Saved_settings_load_back_and_pass_validation()
        {
            var config = TestSupport.Config();
            config.PushOrdersEnabled = true;
            try
            {
                SelvarenConfigurationManager.SaveConfiguration(config);
                var loaded = SelvarenConfigurationManager.LoadConfiguration();

                Assert.Equal(config.AnalyzerListenPort, loaded.AnalyzerListenPort);
                Assert.Equal("EQ-TEST-1", loaded.EquipmentId);
                Assert.True(loaded.PushOrdersEnabled);
                Assert.True(new SelvarenConfigValidator(loaded).Validate().IsValid);
            }
            finally
            {
                File.Delete(SelvarenConfigurationManager.GetConfigFilePath());
            }
        }

        [Fact]
        public void Validator_reports_every_bad_field()
        {
            // Three fields are made bad and exactly three errors are expected. The server URL uses
            // the ftp scheme, EquipmentId holds a space and '!', and port 70000 lies above the TCP
            // limit of 65535.
            var config = TestSupport.Config("ftp://127.0.0.1");
            config.EquipmentId = "bad id!";
            config.AnalyzerListenPort = 70000;

            var result = new SelvarenConfigValidator(config).Validate();

            Assert.False(result.IsValid);
            Assert.Equal(3, result.Errors.Count);
            // Only the EquipmentId error is matched by its text.
            Assert.Contains(result.Errors, e => e.Contains("недопустимые символы"));
        }

        [Fact]
        public void Broken_config_file_loads_as_null()
        {
            try
            {
                // Text that is not valid JSON makes LoadConfiguration return null, not throw.
                File.WriteAllText(SelvarenConfigurationManager.GetConfigFilePath(), "{not json");
                Assert.Null(SelvarenConfigurationManager.LoadConfiguration());
            }
            finally
            {
                File.Delete(SelvarenConfigurationManager.GetConfigFilePath());
            }
        }
    }
}
