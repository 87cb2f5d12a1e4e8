using System.Threading.Tasks;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// The consent settings service.
    /// </summary>
    public interface IConsentSettingsService : IService
    {
        /// <summary>
        /// Get the settings.
        /// </summary>
        /// <returns>
        /// The consent agreement settings.
        /// </returns>
        ConsentAgreementSettings GetSettings();

        /// <summary>
        /// Save the settings.
        /// </summary>
        /// <param name="settings">
        /// The settings.
        /// </param>
        Task SaveSettingsAsync(ConsentAgreementSettings settings);

        /// <summary>
        /// Get email template by type
        /// </summary>
        /// <param name="type"></param>
        /// <returns>
        /// The consent agreement mail template.
        /// </returns>
        ConsentAgreementMailTemplate GetMailTemplate(ConsentAgreementMailTemplateTypes type);
        /// <summary>
        /// Stores the template under its type, so there is one template for each
        /// ConsentAgreementMailTemplateTypes value.
        /// </summary>
        Task SaveMailTemplateAsync(ConsentAgreementMailTemplateTypes type, ConsentAgreementMailTemplate template);
        /// <summary>
        /// Returns the built-in template for the type in the given language. This is separate from
        /// the saved template that GetMailTemplate returns.
        /// </summary>
        ConsentAgreementMailTemplate GetDefaultMailTemplate(ConsentAgreementMailTemplateTypes type, string lang);
    }
}
