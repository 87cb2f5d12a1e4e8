using System.Linq;
using EPiServer.Core.PropertySettings;
using EPiServer.Editor.TinyMCE;
using EPiServer.Framework.Initialization;
using EPiServer.Web.Hosting;
using Newtonsoft.Json;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.EPiServer;
using QuasaRo.EPiServer.Common;
using Xunit;

namespace QuasaRo.Tests.Cms
{
    public class CmsAddOnTests
    {
        [Fact]
        public void PropertyMediaValueRoundTripsThroughJsonMediaReferenceConverter()
        {
            var converter = new JsonMediaReferenceConverter();
            var reference = new MediaReference { Id = 42 };
            reference.Effects.Add(new ResizeEffect(100, 50, ResizeMode.ScaleToFill));
            var property = new PropertyMedia(reference);

            // the edit UI gets the value as a string and posts it back as an object
            var sent = JsonConvert.DeserializeObject<string>(JsonConvert.SerializeObject(property.Value, converter));
            var back = JsonConvert.DeserializeObject<MediaReference>(sent, converter);
            var edited = new PropertyMedia { Value = back };

            var value = (MediaReference)edited.Value;
            Assert.Equal(42, value.Id);
            var effect = Assert.IsType<ResizeEffect>(value.Effects.Single());
            Assert.Equal(100, effect.Width);
            Assert.Equal(ResizeMode.ScaleToFill, effect.ResizeMode);
        }

        [Fact]
        public void JsonMediaReferenceConverterReadsAList()
        {
            var converter = new JsonMediaReferenceConverter();
            var list = JsonConvert.DeserializeObject<MediaReferenceList<MediaReference>>("[{\"Id\":3},{\"Id\":7}]", converter);

            Assert.Equal(new[] { 3, 7 }, list.Select(r => r.Id).ToArray());
        }

        /// <summary>Runs the CMS start-up in an ASP.NET application domain, where virtual path providers can be registered.</summary>
        public class HostedStart : System.MarshalByRefObject
        {
            public string[] Run()
            {
                var engine = new InitializationEngine(new[] { typeof(QuasaRoAddOnModule).Assembly, typeof(global::EPiServer.Web.InitializationModule).Assembly });
                engine.Initialize();
                // a second start finds the buttons in place and adds no further copy
                new InitializationEngine(new[] { typeof(QuasaRoAddOnModule).Assembly }).Initialize();

                var quasaRo = new PropertySettingsRepository().GetGlobals(typeof(TinyMCESettings)).Where(s => s.DisplayName.Contains("(QuasaRo)")).ToList();
                var provider = VirtualPathHandler.GetProvider("QuasaRo.AddOn.EPiCMS7.TinyMcePlugin");
                return new[]
                {
                    quasaRo.Count + " " + quasaRo[0].IsDefault,
                    string.Join(",", ((TinyMCESettings)quasaRo[0].PropertySettings).ToolbarRows[0].Buttons),
                    VirtualPathHandler.VirtualPathForProvider(provider)
                };
            }
        }

        [Fact]
        public void ModuleInitializationRegistersTinyMceSettingsAndPluginFolder()
        {
            // the web application's bin folder gets the test's assemblies
            var testDir = System.IO.Path.GetDirectoryName(new System.Uri(typeof(CmsAddOnTests).Assembly.CodeBase).LocalPath);
            var appDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "quasaro-cms-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(appDir, "bin"));
            foreach (var dll in System.IO.Directory.GetFiles(testDir, "*.dll"))
                System.IO.File.Copy(dll, System.IO.Path.Combine(appDir, "bin", System.IO.Path.GetFileName(dll)));
            string[] result;
            try
            {
                var host = (HostedStart)System.Web.Hosting.ApplicationHost.CreateApplicationHost(typeof(HostedStart), "/", appDir);
                result = host.Run();
            }
            finally
            {
                System.IO.Directory.Delete(appDir, true);
            }

            Assert.Equal("1 True", result[0]);
            // the buttons go in front of the first separator of the default toolbar, behind a separator of their own
            Assert.Equal("bold,italic,separator,quasaroButton,quasaroEditorButton,separator,bullist,numlist,separator,link,unlink", result[1]);
            Assert.Equal("~/util/editor/tinymce/plugins/quasaro/", result[2]);
        }
    }
}
