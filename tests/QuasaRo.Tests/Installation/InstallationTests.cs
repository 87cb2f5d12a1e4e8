using System;
using System.IO;
using System.Reflection;
using System.Xml;
using QuasaRo.Installation.Common;
using Xunit;

namespace QuasaRo.Tests.Installation
{
    public class InstallationTests
    {
        static void RunCmdlet(object cmdlet)
        {
            // what the PowerShell host does for each pipeline record
            try
            {
                cmdlet.GetType().GetMethod("ProcessRecord", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cmdlet, null);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        [Fact]
        public void MergeEPiXmlFile_writes_connection_string_into_config_file()
        {
            var folder = Path.Combine(Path.GetTempPath(), "c051-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var config = Path.Combine(folder, "QuasaRo.Core.Host.exe.config");
            File.WriteAllText(config, "<configuration><connectionStrings><add name=\"Other\" connectionString=\"x\" /></connectionStrings></configuration>");
            try
            {
                RunCmdlet(new MergeEPiXmlFileCmdlet
                {
                    DestinationFilePath = config,
                    SourceXml = "<configuration><connectionStrings><add name=\"QuasaRo\" connectionString=\"Data Source=127.0.0.1;Initial Catalog=QuasaRo\" /></connectionStrings></configuration>"
                });

                var doc = new XmlDocument();
                doc.Load(config);
                Assert.Equal("Data Source=127.0.0.1;Initial Catalog=QuasaRo",
                    doc.SelectSingleNode("/configuration/connectionStrings/add[@name='QuasaRo']/@connectionString").Value);
                Assert.NotNull(doc.SelectSingleNode("/configuration/connectionStrings/add[@name='Other']"));
                Assert.Single(Directory.GetFiles(folder)); // the backup is removed on commit
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MergeEPiXmlFile_without_source_is_refused()
        {
            Assert.Throws<ArgumentException>(() => RunCmdlet(new MergeEPiXmlFileCmdlet { DestinationFilePath = "web.config" }));
        }

        [Fact]
        public void Wizard_page_refuses_empty_idp_url()
        {
            var wizard = new QuasaRo.Installation.RegisterIdpInCore.Wizard();
            wizard.Pages.Add(wizard.ConfigPage);

            Assert.False(wizard.Next());
            Assert.Equal(0, wizard.CurrentStepIndex);

            wizard.ConfigPage.IdpBaseUri = new Uri("https://idp.example.local/");
            Assert.False(wizard.Next()); // no core instance selected
            var instances = (System.Windows.Forms.ComboBox)typeof(QuasaRo.Installation.RegisterIdpInCore.ConfigPage)
                .GetField("cbCoreInstances", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(wizard.ConfigPage);
            instances.SelectedIndex = instances.Items.Add(new DirectoryInfo(Path.GetTempPath()));
            Assert.True(wizard.Next());
        }

        [Fact]
        public void Core_wizard_places_a_new_instance_in_a_folder_of_its_own_name()
        {
            // below .\Cores, where the "Register Idp in Core" page lists the instances
            var wizard = new QuasaRo.Installation.Core.Wizard { InstanceName = "Demo2" };
            Assert.Equal(@".\Cores\Demo2", wizard.InstanceFolder);
        }
    }
}
