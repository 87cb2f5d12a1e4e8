/*
 * Reads and saves consent agreement settings and mail templates for users with the AgreementsUser
 * role. Reads come from ApplicationInstance. Saves write through DbApplicationSettingsHelper and
 * then raise a CacheEventHub notification for the matching cache event type. Saving settings also
 * re-sets the scheduled jobs, and default templates come from ConsentAgreementMailTemplateUtil.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Core.Service.Properties;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
	internal class ConsentSettingsService : ConsentServiceBase, IInnerConsentSettingsService
	{
		/// <summary>
		/// Application setting key under which all custom mail templates are stored together as one
		/// dictionary keyed by template type.
		/// </summary>
		internal const string ConsentAgreementMailTemplatesKey = "ConsentAgreementMailTemplates";

		public ConsentSettingsService(IServiceContext serviceContext, QuasaRo.Common.Services.IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
		{
		}

		public virtual ConsentAgreementSettings GetSettings()
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
			return ApplicationInstance.ConsentAgreementSettings;
		}

		public virtual Task SaveSettingsAsync(ConsentAgreementSettings settings)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
			DbApplicationSettingsHelper.ConsentAgreementSettings = settings;
			CacheEventHub.Instance.Notify(this, CacheEventType.ConsentAgreementSettingsModified, null);

			var scheduledJobHelper = IVObjectFactory.GetInstance<IScheduledJobHelper>();
			scheduledJobHelper.SetJobs();

			// All the work above is synchronous, so the returned task is already completed.
			return Task.CompletedTask;
		}

		public virtual ConsentAgreementMailTemplate GetMailTemplate(ConsentAgreementMailTemplateTypes type)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
			return ApplicationInstance.GetConsentAgreementMailTemplate(type);
		}

		public virtual async Task SaveMailTemplateAsync(ConsentAgreementMailTemplateTypes type, ConsentAgreementMailTemplate template)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

			// A missing setting gives an empty dictionary, so the first template saved creates the
			// setting.
			var mailTemplates = await DbApplicationSettingsHelper.GetObjectAsync<Dictionary<ConsentAgreementMailTemplateTypes, ConsentAgreementMailTemplate>>(ConsentAgreementMailTemplatesKey) ?? new Dictionary<ConsentAgreementMailTemplateTypes, ConsentAgreementMailTemplate>();

			// A null template removes an existing entry. A null template for a type not yet
			// present falls to the Add branch and stores a null entry.
			if (template==null && mailTemplates.ContainsKey(type))
			{
				mailTemplates.Remove(type);
			}
			else if (mailTemplates.ContainsKey(type))
			{
				mailTemplates[type] = template;
			}
			else
			{
				mailTemplates.Add(type, template);
			}

			// The whole dictionary is written back, replacing every stored template at once.
			await DbApplicationSettingsHelper.SetObjectAsync(ConsentAgreementMailTemplatesKey, mailTemplates);
			CacheEventHub.Instance.Notify(this, CacheEventType.ConsentAgreementMailTemplatesModified, null);
		}

		/// <summary>
		/// Performs no role check before delegating.
		/// </summary>
		public virtual ConsentAgreementMailTemplate GetDefaultMailTemplate(ConsentAgreementMailTemplateTypes type, string lang)
		{
			return ConsentAgreementMailTemplateUtil.GetDefaultMailTemplate(type, lang);
		}
	}
}
