/*
 * Manages consent agreements and their uploaded files. Agreement records go through
 * ConsentAgreementRepository and file metadata through ConsentAgreementFileRepository. File
 * contents go into a blob container, where each file's blob is named by its numeric file id.
 * Uploading takes three calls in order: CreateConsentAgreementFileAsync stores a metadata row and
 * returns its id, AppendToConsentAgreementFileAsync adds chunks of bytes, and
 * CompleteConsentAgreementFileAsync checks the whole file and marks it completed, or deletes it if
 * it fails the type checks. File operations that change anything refuse locked or archived
 * agreements and reject a found file whose ConsentAgreementId differs from the given agreement id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Abstractions;
using QuasaRo.Core.Common;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Lib.IO;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Service.Properties;
using QuasaRo.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Common.Lib.StructureMap;
using Microsoft.Extensions.DependencyInjection;

namespace QuasaRo.Core.Service
{
	internal class ConsentAgreementService : ConsentServiceBase, IInnerConsentAgreementService
	{
		private IConsentAgreementFileRepository _consentAgreementFileRepository;
		/// <summary>
		/// Created on first use and reused for the rest of this service instance's life.
		/// </summary>
		protected IConsentAgreementFileRepository ConsentAgreementFileRepository
		{
			get { return _consentAgreementFileRepository ?? (_consentAgreementFileRepository = CreateRepository<IConsentAgreementFileRepository>()); }
		}

		private const string ConsentAgreementContainerName = "consentagreements";

		private IBlobContainer _blobContainer;
		/// <summary>
		/// Wraps a PDF validator; ValidateFile runs on the full contents when a file is completed
		/// and returns the file name that is then stored.
		/// </summary>
		private readonly FileTypeValidator _consentAgreementFileTypeValidator = new FileTypeValidator(new PdfFileTypeValidator());
		/// <summary>
		/// Resolved from the host's service provider when the service is constructed, not through
		/// the repository or service factories.
		/// </summary>
		private readonly IAllowedFileCheckHelper _allowedFileCheckHelper = QuasaRoHostUtil.Services.GetRequiredService<IAllowedFileCheckHelper>();

		public ConsentAgreementService(IServiceContext serviceContext, QuasaRo.Common.Services.IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
		{
		}

		/// <summary>
		/// The first call resolves blob storage, gets the container and creates it if it does not
		/// exist yet. The result is cached in _blobContainer, so later calls skip the existence
		/// check.
		/// </summary>
		private async Task<IBlobContainer> GetBlobContainerAsync()
		{
			if (_blobContainer == null)
			{
				var blobStorage = IVObjectFactory.GetInstance<IBlobStorage>();
				_blobContainer = blobStorage.GetBlobContainer(ConsentAgreementContainerName);
				if (!await _blobContainer.ExistsAsync())
				{
					await _blobContainer.CreateAsync();
				}
			}

			return _blobContainer;
		}

		public virtual async Task<ConsentAgreement> GetAsync(int id)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
			return (await ConsentAgreementRepository.GetByIdAsync(id)).ToConsentAgreement();
		}

		public virtual async Task<ConsentAgreement> CreateAsync(ConsentAgreement consentAgreement)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
			// Records a description of the action on the current request's operation context
			// before the record is stored.
			OwinContextObject.Update((RequestOperationContext c) => c.Description = "Consent agreement created");

			DbConsentAgreement dbConsentAgreement = new DbConsentAgreement(consentAgreement);
			await ConsentAgreementRepository.CreateAsync(dbConsentAgreement);
			return dbConsentAgreement.ToConsentAgreement();
		}

		public virtual async Task DeleteAsync(int id)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
			await ConsentAgreementRepository.DeleteAsync(id);
		}

		public virtual async Task<IList<ConsentAgreement>> ListAsync()
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
			return (await ConsentAgreementRepository.GetAllAsync()).Select(l => l.ToConsentAgreement()).ToList();
		}

		public virtual async Task<int> CreateConsentAgreementFileAsync(int id, string fileName)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

			// Checks run in order: the agreement must exist, be unlocked and not be archived. Only
			// then is the file name examined, so a missing agreement is reported even when the
			// file name is empty.
			var consentAgreement = await ConsentAgreementRepository.GetByIdAsync(id);
			if (consentAgreement == null)
			{
				throw new QuasaRoCoreException($"Cannot find consent agreement with id {id}");
			}

			if (consentAgreement.Locked)
			{
				throw new QuasaRoCoreException("Cannot create a consent agreement file for a locked consent agreement");
			}

			if (consentAgreement.Archived)
			{
				throw new QuasaRoCoreException("Cannot create a consent agreement file for an archived consent agreement");
			}

			if (string.IsNullOrWhiteSpace(fileName))
			{
				throw new ArgumentNullException(nameof(fileName));
			}

			// Path.GetExtension keeps the dot, so "consent.pdf" gives ".pdf"; a name without a
			// dot, such as "consent", gives an empty string and is rejected.
			var extension = Path.GetExtension(fileName);
			if (string.IsNullOrEmpty(extension))
			{
				throw new QuasaRoErrorException(QuasaRoErrorMessage.InvalidArguments, "Failed to find an extension for file name " + fileName);
			}
			var contentType = MediaContentService.LookupContentType(extension);
			if (contentType == null)
			{
				throw new QuasaRoErrorException(QuasaRoErrorMessage.InvalidArguments, "Failed to lookup content type from extension " + extension);
			}

			// Only the metadata row is written here; nothing is appended to the blob until the
			// first append call, and Completed keeps its default until
			// CompleteConsentAgreementFileAsync runs.
			var newFile = new DbConsentAgreementFile
			{
				Name = fileName,
				ConsentAgreementId = id,
				ContentType = contentType,
				LastModified = DateTimeOffset.UtcNow
			};
			await ConsentAgreementFileRepository.CreateAsync(newFile);
			// Callers pass the id read back after CreateAsync as fileId to the append, complete
			// and delete methods.
			return newFile.Id;
		}

		public virtual async Task AppendToConsentAgreementFileAsync(int id, int fileId, byte[] data)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

			var consentAgreement = await ConsentAgreementRepository.GetByIdAsync(id);
			if (consentAgreement == null)
			{
				throw new QuasaRoCoreException($"Cannot find consent agreement with id {id}");
			}

			if (consentAgreement.Locked)
			{
				throw new QuasaRoCoreException("Cannot append to a consent agreement file when its consent agreement is locked");
			}

			if (consentAgreement.Archived)
			{
				throw new QuasaRoCoreException("Cannot append to a consent agreement file when its consent agreement is archived");
			}

			// The file must exist, belong to agreement id and not be completed, so bytes can only
			// be added while an upload is in progress.
			var existing = await ConsentAgreementFileRepository.GetByIdAsync(fileId);

			if (existing == null)
			{
				throw new QuasaRoCoreException($"No consent agreement file with id {fileId} was found");
			}

			if (existing.ConsentAgreementId != id)
			{
				throw new QuasaRoCoreException($"Consent agreement file {fileId} does not belong to consent agreement {id}");
			}

			if (existing.Completed)
			{
				throw new QuasaRoCoreException("Cannot append data to completed file");
			}

			if (data == null || data.Length == 0)
			{
				throw new QuasaRoCoreException("You need to supply data to append to file");
			}

			var blobContainer = await GetBlobContainerAsync();
			// Each call adds data to the end of the blob named after the file id, so chunks must
			// be sent in order; file 42 is stored as blob "42".
			await blobContainer.AppendAsync(fileId.ToString(), data);
		}

		public virtual async Task CompleteConsentAgreementFileAsync(int id, int fileId)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

			var consentAgreement = await ConsentAgreementRepository.GetByIdAsync(id);
			if (consentAgreement == null)
			{
				throw new QuasaRoCoreException($"Cannot find consent agreement with id {id}");
			}

			if (consentAgreement.Locked)
			{
				throw new QuasaRoCoreException("Cannot complete a consent agreement file when its consent agreement is locked");
			}

			if (consentAgreement.Archived)
			{
				throw new QuasaRoCoreException("Cannot complete a consent agreement file when its consent agreement is archived");
			}

			var existing = await ConsentAgreementFileRepository.GetByIdAsync(fileId);

			if (existing == null)
			{
				throw new QuasaRoCoreException($"No consent agreement file with id {fileId} was found");
			}

			if (existing.ConsentAgreementId != id)
			{
				throw new QuasaRoCoreException($"Consent agreement file {fileId} does not belong to consent agreement {id}");
			}

			if (existing.Completed)
			{
				throw new QuasaRoCoreException("Cannot complete an already completed file");
			}

			// Reads the whole blob into memory. This call runs its own authorization check and
			// repeats the existence and ownership checks.
			var data = await GetConsentAgreementFileDataAsync(id, fileId);

			try
			{
				// A rejection here throws FileTypeValidationException, which the catch below
				// handles.
				if (!_allowedFileCheckHelper.IsAllowed(data.File.Name, data.File.ContentType))
				{
					throw new FileTypeValidationException($"File is not allowed {data.File.Name}, {data.File.ContentType}");
				}

				var newFileName = _consentAgreementFileTypeValidator.ValidateFile(data.File.Name, data.Data);
				// The update callback returns whether anything changed. It stores the validator's
				// file name if it differs and sets Completed, so a file is marked completed only
				// after both checks pass.
				await ConsentAgreementFileRepository.UpdateAsync(fileId, consentAgreementFile =>
				{
					bool changed = false;
					if (consentAgreementFile.Name != newFileName)
					{
						consentAgreementFile.Name = newFileName;
						changed = true;
					}

					if (!consentAgreementFile.Completed)
					{
						consentAgreementFile.Completed = true;
						changed = true;
					}

					return changed;
				});
			}
			catch (FileTypeValidationException ex)
			{
				// Only type validation failures are handled here: the partly uploaded file is
				// removed from blob storage and the database, then the original exception is
				// rethrown with its stack trace intact.
				Log.Warn($"Consent agreement {id} file {fileId} failed file type validation. Will be deleted", ex);
				await DeleteConsentAgreementFileAsync(id, fileId);
				throw;
			}
		}

		public virtual async Task DeleteConsentAgreementFileAsync(int id, int fileId)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);

			var consentAgreement = await ConsentAgreementRepository.GetByIdAsync(id);
			if (consentAgreement == null)
			{
				throw new QuasaRoCoreException($"Cannot find consent agreement with id {id}");
			}

			if (consentAgreement.Locked)
			{
				throw new QuasaRoCoreException("Cannot delete a consent agreement file when its consent agreement is locked");
			}

			if (consentAgreement.Archived)
			{
				throw new QuasaRoCoreException("Cannot delete a consent agreement file when its consent agreement is archived");
			}

			var existing = await ConsentAgreementFileRepository.GetByIdAsync(fileId);
			// A missing metadata row is not an error here, so deleting an already removed row
			// still deletes any blob with that id. A row that does exist must belong to agreement
			// id.
			if (existing != null && existing.ConsentAgreementId != id)
			{
				throw new QuasaRoCoreException($"Consent agreement file {fileId} does not belong to consent agreement {id}");
			}

			var blobContainer = await GetBlobContainerAsync();
			// The blob is deleted before the metadata row, so if blob deletion throws, the row
			// remains.
			await blobContainer.DeleteAsync(fileId.ToString());
			await ConsentAgreementFileRepository.DeleteAsync(fileId);
		}

		public virtual async Task<ConsentAgreementFileData> GetConsentAgreementFileDataAsync(int id, int fileId)
		{
			// Allowed for a consent user from the request context or for an AgreementsUser, while
			// the other methods require AgreementsUser.
			ThrowUnlessConsentUserOrAgreementsAdministrator();

			var existing = await ConsentAgreementFileRepository.GetByIdAsync(fileId);
			if (existing == null)
			{
				throw new QuasaRoCoreException($"No consent agreement file with id {fileId} was found");
			}

			if (existing.ConsentAgreementId != id)
			{
				throw new QuasaRoCoreException($"Consent agreement file {fileId} does not belong to consent agreement {id}");
			}

			var container = await this.GetBlobContainerAsync();
			var agreementFile = existing.ToConsentAgreementFile();
			var agreementFileData = new ConsentAgreementFileData()
			{
				File = agreementFile,
				Data = await container.ReadAllAsync(fileId.ToString())
			};
			return agreementFileData;
		}

		public virtual async Task<ConsentAgreement> UpdateAsync(ConsentAgreement consentAgreement)
		{
			ThrowUnlessRole(GlobalRoles.AgreementsUser, Resources.AgreementService_UserIsNotAuthorizedToAccessAgreements);
			// Only Name and Archived are copied from the input; the callback returns false when
			// neither differs.
			return (await ConsentAgreementRepository.UpdateAsync(consentAgreement.Id, ca =>
			{
				bool changed = false;
				if (ca.Name != consentAgreement.Name)
				{
					ca.Name = consentAgreement.Name;
					OwinContextObject.Update((RequestOperationContext c) => c.Description = "Renamed");
					changed = true;
				}

				if (ca.Archived != consentAgreement.Archived)
				{
					// When both the name and the archived state change, this later update
					// overwrites the "Renamed" description, so only the archive message is kept.
					if (consentAgreement.Archived)
					{
						OwinContextObject.Update((RequestOperationContext c) => c.Description = "Marked as archived");
					} 
					else if (!consentAgreement.Archived)
					{
						OwinContextObject.Update((RequestOperationContext c) => c.Description = "Marked as not archived");
					}
					ca.Archived = consentAgreement.Archived;
					changed = true;
				}

				return changed;
			})).ToConsentAgreement();
		}
	}
}
