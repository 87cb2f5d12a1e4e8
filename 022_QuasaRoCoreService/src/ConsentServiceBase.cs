/*
 * Adds authorization checks for consent operations. They accept the consent user recorded on the
 * current request's operation context or, for one of the methods, the AgreementsUser global role.
 */
using System;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Lib;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
	internal abstract class ConsentServiceBase : ServiceBase
	{
		protected ConsentServiceBase(IServiceContext serviceContext, QuasaRo.Common.Services.IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
		{
		}

		protected void ThrowUnlessConsentUserOrAgreementsAdministrator(int? consentUserId = null)
		{
			if (MatchesContextUser(consentUserId))
			{
				return;
			}

			ThrowUnlessRole(QuasaRo.Common.Data.GlobalRoles.AgreementsUser, null);
		}

		/// <summary>
		/// True when the request context carries a ConsentUserId and either no id was asked for or
		/// the ids are equal; with context id 7, null and 7 match, 8 does not.
		/// </summary>
		private static bool MatchesContextUser(int? consentUserId)
		{
			var context = OwinContextObject.Get<Common.Data.RequestOperationContext>();
			if (context?.ConsentUserId!=null)
			{
				if (consentUserId == null)
				{
					return true;
				}

				if (consentUserId == context.ConsentUserId)
				{
					return true;
				}
			}

			return false;
		}

		protected void ThrowUnlessConsentUser(int? consentUserId = null)
		{
			if (MatchesContextUser(consentUserId))
			{
				return;
			}

			throw new UnauthorizedAccessException("User is not authorized to perform the requested action.");
		}
	}
}
