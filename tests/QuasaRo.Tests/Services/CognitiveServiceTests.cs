using System;
using System.IO;
using System.Linq;
using QuasaRo.Common;
using QuasaRo.Core.CognitiveService.Azure;
using Xunit;

namespace QuasaRo.Tests.Services
{
    public class CognitiveServiceTests : IClassFixture<ComputerVisionStandIn>
    {
        readonly ComputerVisionStandIn _standIn;

        public CognitiveServiceTests(ComputerVisionStandIn standIn)
        {
            _standIn = standIn;
            Environment.SetEnvironmentVariable("CUSTOMCONNSTR_" + CognitiveService.ConnectionStringName, "endpoint=" + standIn.BaseUrl + "/;apikey='key;1'");
        }

        /// <summary>Writes the header of a 120 x 80 colour PNG, all the stand-in reads of it.</summary>
        static string ImageUrl(byte[] content = null)
        {
            var path = Path.Combine(Path.GetTempPath(), "quasaro-cv-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(path, content ?? new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 120, 0, 0, 0, 80, 8, 2, 0, 0, 0, 0, 0, 0, 0 });
            return new Uri(path).AbsoluteUri;
        }

        [Fact]
        public void AnalyzeImage_ReturnsTagsCategoriesAndCaptions()
        {
            var result = CognitiveService.AnalyzeImage(ImageUrl());

            Assert.Equal(new[] { "png", "landscape", "small" }, result.Tags.Select(t => t.Name));
            Assert.Equal("abstract_landscape", result.Categories.Single().Name);
            Assert.Equal("a small landscape png image", result.Description.Captions.Single().Text);
            Assert.False(result.Color.IsBlackAndWhite);
        }

        [Fact]
        public void RetrieveAreaOfInterest_IsRelativeToTheImage()
        {
            var area = CognitiveService.RetrieveAreaOfInterest(ImageUrl());

            Assert.Equal(20.0 / 120, area.X, 6);
            Assert.Equal(0, area.Y);
            Assert.Equal(80.0 / 120, area.Width, 6);
            Assert.Equal(1, area.Height);
        }

        [Fact]
        public void ErrorBodyOfTheService_BecomesApiException()
        {
            var ex = Assert.Throws<CognitiveServicesApiException>(() => CognitiveService.AnalyzeImage(ImageUrl(new byte[] { 1, 2, 3 })));

            Assert.Equal("InvalidImageFormat", ex.Code);
        }

        [Fact]
        public void MissingApiKey_IsConfigurationError()
        {
            var helper = new ComputerVisionApiHelper();
            Environment.SetEnvironmentVariable("CUSTOMCONNSTR_" + CognitiveService.ConnectionStringName, "endpoint=" + _standIn.BaseUrl);
            try
            {
                Assert.Throws<QuasaRoConfigurationException>(() => helper.Config);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CUSTOMCONNSTR_" + CognitiveService.ConnectionStringName, null);
            }
        }
    }
}
