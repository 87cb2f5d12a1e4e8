/*
 * Manages the language list: it reads all languages, creates one by code and deletes one by id.
 * Create and delete go through ThrowUnlessRole for the Administrator role.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DataAccess;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service;
internal class LanguageService : ServiceBase, IInnerLanguageService
{
	public LanguageService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
	{
	}

	public virtual IList<Language> GetAllLanguages()
	{
		IList<DbLanguage> all = LanguageRepository.GetAll();
		// A null result from the repository is passed on as null, not as an empty list.
		if (all == null)
		{
			return null;
		}
		return all.ToLanguageList();
	}

	public virtual Language Create(string languageCode)
	{
		ThrowUnlessRole(GlobalRoles.Administrator, null);
		// An empty code is rejected with the same ArgumentNullException as null.
		if (string.IsNullOrEmpty(languageCode))
		{
			throw new ArgumentNullException("languageCode");
		}
		// Create is idempotent: an existing language with this code is returned as is, and no
		// second row is created.
		DbLanguage dbLanguage = GetDbLanguage(languageCode);
		if (dbLanguage == null)
		{
			dbLanguage = new DbLanguage
			{
				LanguageCode = languageCode
			};
			LanguageRepository.Create(dbLanguage);
		}
		return dbLanguage.ToLanguage();
	}

	public virtual void Delete(int id)
	{
		ThrowUnlessRole(GlobalRoles.Administrator, null);
		LanguageRepository.Delete(id);
	}

	public virtual DbLanguage GetDbLanguage(string languageCode)
	{
		return LanguageRepository.Get(languageCode);
	}
}
