using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;
using QuasaRo.Tests.DataAccess;
using Xunit;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class TaxonomyAndConsentTests
    {
        readonly ServiceFixture _f;

        public TaxonomyAndConsentTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        [Fact]
        public void CategoryTreeIsSavedAndDeleted()
        {
            var categories = _f.Service<ICategoryService>();
            var root = categories.Save(new Category { Name = "Animals" });
            var child = categories.Save(new Category { Name = "Cats", ParentId = root.Id });

            var tree = categories.GetCategories();
            Assert.Contains(tree.Single(c => c.Id == root.Id).Categories ?? new System.Collections.Generic.List<Category>(), c => c.Id == child.Id);

            categories.Delete(child.Id);
            Assert.DoesNotContain(categories.GetCategories().SelectMany(c => c.Categories ?? new System.Collections.Generic.List<Category>()), c => c.Id == child.Id);
        }

        [Fact]
        public void LanguageIsCreatedAndDeleted()
        {
            var languages = _f.Service<ILanguageService>();
            var language = languages.Create("fi");
            Assert.Contains(languages.GetAllLanguages(), l => l.LanguageCode == "fi");

            languages.Delete(language.Id);
            Assert.DoesNotContain(languages.GetAllLanguages(), l => l.LanguageCode == "fi");
        }

        [Fact]
        public void DefaultConsentMailTemplateComesFromTheResources()
        {
            var settings = _f.Service<IConsentSettingsService>();
            var template = settings.GetDefaultMailTemplate(ConsentAgreementMailTemplateTypes.ConsentReminderToUser, "en");

            Assert.Equal("Reminder: your consent is requested", template.Subject);
            Assert.Equal("Review consent", template.ButtonText);
            Assert.Contains("reminder", template.Body);
        }
    }
}
