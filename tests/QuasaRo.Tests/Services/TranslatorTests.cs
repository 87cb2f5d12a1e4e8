using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Core.Translator.Azure;
using Xunit;

namespace QuasaRo.Tests.Services
{
    public class TranslatorTests : IClassFixture<TranslatorStandIn>
    {
        public TranslatorTests(TranslatorStandIn standIn)
        {
            Environment.SetEnvironmentVariable("CUSTOMCONNSTR_" + AzureTranslator.ConnectionStringName, "endpoint=" + standIn.BaseUrl + ";apikey=key");
        }

        [Fact]
        public void Translate_GivesOneEntryPerTextWithEachLanguage()
        {
            var result = AzureTranslator.Translate(new List<string> { "dog", "a cat" }, new[] { "sv", "de" });

            Assert.Equal(2, result.Count);
            Assert.Equal(new[] { "sv", "de" }, result[1].Translations.Select(t => t.To));
            Assert.Equal("[sv] a cat", result[1].Translations[0].Text.Single());
        }
    }
}
