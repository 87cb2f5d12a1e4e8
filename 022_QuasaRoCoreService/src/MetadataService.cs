using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.Service
{
	internal class MetadataService : ServiceBase, IInnerMetadataService
	{
		public MetadataService( IServiceContext serviceContext,IServiceFactory serviceFactory,IRepositoryFactory repositoryFactory) : base(serviceContext,serviceFactory,repositoryFactory)
		{
		}
		/// <summary>
		/// Ensures that the specified media item contains all mandatory metadata for its vault.
		/// </summary>
		/// <param name="mediaItemId">Id of media item to ensure</param>
		public virtual void ValidateMandatoryMetadataForItem(int mediaItemId)
		{
			DbMediaItem item = MediaItemRepository.GetMediaItem(mediaItemId, false);
			if(item == null)
			{	//NOTE: Illegal state
				throw new ItemNotFoundException(string.Format("Cannot find media item with id {0}", mediaItemId));
			}
			// A missing vault id becomes 0; a null vault or one without definitions means there is
			// nothing to check.
			var vault = ApplicationInstance.GetVault(item.VaultId.GetValueOrDefault(), true, false);
			if(vault?.MetadataDefinitions == null || vault.MetadataDefinitions.Count == 0)
			{	//NOTE: No metadata definition usage
				return;
			}
			List<VaultMetadataDefinition> mandatoryDefinitions = vault.MetadataDefinitions;
			bool someIsMandatory = mandatoryDefinitions.Any(x => x.IsMandatory);
			if(!someIsMandatory)
			{	//No mandatory definitions.
				return;
			}
			IList<DbMetadata> metadataList = MetadataRepository.Get(item.MediaVersion.Id);
			foreach(var definition in mandatoryDefinitions)
			{
				if(!definition.IsMandatory)
				{
					continue;
				}
				// A definition counts as present when a row exists for it whose value is not null
				// and whose text is non-empty; a null value or an empty string counts as missing.
				if(!metadataList.Any(x => x.MetadataDefinitionId == definition.MetadataDefinition.Id && (x.Value!=null && x.Value.ToString().Length > 0)))
				{
					throw new MandatoryMetadataException(string.Format("Missing mandatory metadata value for DbMediaVersion {0} and DbMetadataDefinition {1}",item.CurrentVersionId, definition.MetadataDefinition.Id));
				}
			}
		}

		/// <summary>
		///     Ensures that certain condidions is fullfilled before saving meta data.
		/// </summary>
		///   <param name="dbMetadata">
		/// Meta data to validate.
		/// </param>
		///   <param name="validateMetadataBusinessRules">
		/// If true additional business logic rules like readonly is SKipped. Should only be true if for
		/// example the UI has been shown a readonly warning.
		/// </param>
		public virtual void ValidateMetadata( DbMetadata dbMetadata,bool validateMetadataBusinessRules)
		{

			int metadataDefinitionId = dbMetadata.MetadataDefinitionId;

			if(dbMetadata.MetadataDefinition != null)
			{
				// A definition id of 0 or less means the id was not set, so the attached
				// definition's id is used; when both are set they must agree.
				if(metadataDefinitionId <= 0)
				{
					metadataDefinitionId = dbMetadata.MetadataDefinition.MetadataDefinitionId;
				} else if(dbMetadata.MetadataDefinition.MetadataDefinitionId != metadataDefinitionId)
				{
					throw new MalformedMetadataException("Ambiguous metadata definition. MetadataDefinitionId and DbMetadataDefinition.MetadataDefinitionId differs.");
				}
			}
			var metadataDefinition = MetadataDefinitionService.GetDbMetadataDefinition(metadataDefinitionId);
			if(metadataDefinition == null)
			{
				throw new ItemNotFoundException("Cannot find metadataDefinition {0}. It can have been removed.", metadataDefinitionId);
			}
	

			// When true, a value for a read-only definition is rejected.
			if(validateMetadataBusinessRules)
			{
				if(metadataDefinition.IsReadOnly)
				{
					throw new ReadonlyMetadataException("MetadataDefinition {0} is readonly, cannot change it's value.",metadataDefinition);
				}
			} 
			// A language-specific value is only allowed on multilingual definitions; a null
			// LanguageId is always allowed.
			if(dbMetadata.LanguageId != null && !metadataDefinition.IsMultilingual)
			{
				throw new NonMultilingualMetadataException("MetadataDefinition {0} is not multilingual, cannot supply a translation for it.",metadataDefinition);
			}
			//Check the meta data type (and throw exception if definition and meta data value types does not match).
			metadataDefinition.ValidateMetadataType(dbMetadata);
		}

		public virtual string GetTranslatedOrDefaultMetadata(int versionId, int metadataDefinitionId, string languageCode)
		{
			var metaTranslation = MetadataRepository.GetByMetadataDefinition(versionId, metadataDefinitionId);
			if(metaTranslation == null || metaTranslation.Count == 0)
			{
				return null;
			}
			string result;
			// Falls back from the most specific language code to broader ones, for example
			// "en-GB-x" tries "en-GB-x", then "en-GB", then "en", and finally the value with no
			// language.
			while(!string.IsNullOrEmpty(languageCode))
			{
				result = GetMetadataForLanguageCode(metaTranslation, languageCode);
				if(result != null)
				{
					return result;
				}
				//Cut off the last piece and try with that instead.
				int index = languageCode.LastIndexOf("-", StringComparison.Ordinal);
				// An index of 0 means the code starts with "-", so there is no shorter prefix
				// worth trying and the loop goes straight to the default.
				if (index <= 0)
				{
					break;
				}
				languageCode = languageCode.Substring(0, index);
			}

			//Default
			result = GetMetadataForLanguageCode(metaTranslation, null);
			return result;
		}

		private string GetMetadataForLanguageCode(IEnumerable<DbMetadata> metadata, string languageCode)
		{
			int? languageId = null;
			if (!string.IsNullOrEmpty(languageCode))
			{
				DbLanguage language = LanguageRepository.Get(languageCode);
				if (language == null)
				{
					// An unknown language code yields null, the same as having no value, so the
					// caller moves on to a broader code.
					return null; //LanguageCode is not valid.	
				}
				languageId = language.LanguageId;
			}

			// A null languageId matches only metadata stored without a language, which is the
			// default value.
			return metadata.FirstOrDefault(m => m.LanguageId == languageId)?.ToString();
		}

		internal virtual List<DbMetadata> ConvertRawMetadataToMetadata( int versionId,IEnumerable<RawMetadata> rawMetadataList )
		{
			List<DbMetadata> list = new List<DbMetadata>();

			var metaDataDefinitions = MetadataDefinitionService.GetAllDbMetadataDefinitions();
			var languageList = LanguageService.GetAllLanguages();
			foreach(RawMetadata rawMetadata in rawMetadataList)
			{
				try
				{
					var raw = rawMetadata;
					// Single throws when no definition or more than one matches type and name; the
					// catch below logs it and drops only that entry, so the returned list can be
					// shorter than the input.
					var metadata = metaDataDefinitions.Single(x => x.MetadataDefinitionType == raw.DefinitionType && x.Name == raw.Name).CreateMetadataInstance();
					metadata.Value = raw.Value;
					metadata.VersionId = versionId;
					if(!string.IsNullOrEmpty(rawMetadata.LanguageCode))
					{
						Language language = null;
						if (languageList != null)
						{
							language = languageList.SingleOrDefault(x => x.LanguageCode == raw.LanguageCode);
						}
						if(language == null)
						{
							throw new LanguageNotDefinedException("Language " + rawMetadata.LanguageCode + " is not defined in QuasaRo.");
						}
						metadata.LanguageId = language.Id;
					}
					list.Add(metadata);
				} catch(Exception e)
				{
					// One bad entry must not stop the rest from being converted.
					Log.Error(string.Format("Unable to convert RawMetadata {0} to an existing definition.",rawMetadata),e);
				}
			}
			return list;
		}



		/// <summary>
		/// Applies and saves metadata mapping on the supplied list with metadata.
		/// </summary>
		/// <param name="metadataList">List with metadata to apply and save mappings for</param>
		/// <param name="provider">Optional format provider.</param>
		internal virtual void ApplyMetadataMapping(IList<DbMetadata> metadataList, IFormatProvider provider)
		{
			var metaDataMappingDefinitions = MetadataDefinitionRepository.GetAllMetadataDefinitionMappings();
			IDictionary<int,DbMetadataDefinition> metadataDefinitions = MetadataDefinitionRepository.GetAll();

			foreach(var mappingDefinition in metaDataMappingDefinitions)
			{
				try
				{
					var current = mappingDefinition;
					// SingleOrDefault throws if the list holds two values for the same definition;
					// the catch logs it and skips only this mapping.
					var sourceMetadata = metadataList.SingleOrDefault(x => x.MetadataDefinitionId == current.SourceMetadataDefinitionId);
					if(sourceMetadata == null)
					{
						continue;
					}
					//Ensure that the mapped destination metadata does not exist already (we should not overwrite existing metadata)
					var newMetaData = metadataList.SingleOrDefault(x => x.MetadataDefinitionId == current.TargetMetadataDefinitionId);
					if(newMetaData != null)
					{
						continue;
					}
				
					// The indexer throws KeyNotFoundException for an unknown definition id; the
					// catch below logs it as a failed mapping.
					sourceMetadata.MetadataDefinition = metadataDefinitions[sourceMetadata.MetadataDefinitionId];
					var targetDefinition = metadataDefinitions[mappingDefinition.TargetMetadataDefinitionId];

					if(!MetadataMappingConfiguration.IsValidMapping(sourceMetadata.MetadataDefinition.MetadataType,
						targetDefinition.MetadataType))
					{
						throw new InvalidMappingException(
							string.Format("Mapping from meta data definition with id {0} to meta data definition with id {1} is not allowed. They have different meta data types.",
								sourceMetadata.MetadataDefinition.MetadataType, targetDefinition.MetadataType));
					}	
					newMetaData = targetDefinition.CreateMetadataInstance();
					newMetaData.VersionId = sourceMetadata.VersionId;
					
					newMetaData.MetadataDefinition = targetDefinition;
					// When the value cannot be converted to the target type, no target value is
					// added and nothing is logged.
					if(newMetaData.TryAssignValue(sourceMetadata, provider))
					{
						// Values added here are visible to later mappings in this loop, so one
						// mapping can feed the next, depending on the order the repository returns
						// them.
						metadataList.Add(newMetaData);
					}
				} catch(Exception e)
				{
					Log.Error(string.Format("ApplyMapping from definition {0} to definition {1} failed.",mappingDefinition.SourceMetadataDefinitionId,mappingDefinition.TargetMetadataDefinitionId),e);
				}
			}
		}

		/// <summary>
		/// Analyzes the initial version of the given mediaItem using the registered analysers and saves the resulting metadata values.
		/// </summary>
		/// <param name="mediaItem">Media item to analyse and save meata data for</param>
		/// <param name="content">Media content to analyse</param>
		[Obsolete("Use AnalyzeAndSaveMetadata(DbMediaVersion version, MediaContent content) instead")]
		public virtual void AnalyseAndSaveMetadata(DbMediaItem mediaItem, MediaContent content)
		{
			AnalyzeAndSaveMetadata(mediaItem.MediaVersion, content);
		}

		public virtual void AnalyzeAndSaveMetadata(DbMediaVersion version, MediaContent content)
		{
			if (version == null)
			{
				throw new ArgumentNullException("version");
			}
			if(content == null)
			{
				throw new ArgumentNullException("content");
			}
			var analysers = ApplicationInstance.ActiveMediaAnalysers.Select(x => x.Instance);
			List<RawMetadata> analyserMetaData = new List<RawMetadata>();
			foreach(IMediaAnalyser analyser in analysers)
			{
				IList<RawMetadata> metadata = null;
				try
				{
					metadata = analyser.ReadMetadata(content);
				}
				catch(Exception ex)
				{	//Make sure a crashing analyser don't prevent other analysers 
					Log.Error(
						string.Format("Unable to analyze content. Analyser:{0}, VersionId: {1}, MediaContentReferenceId:{2}", analyser.GetType().FullName, content.VersionId, content.MediaContentReferenceId), ex);
					
				}

				//Content is only ment to be analysed once but we want to make sure that if a definition exists for the same name (but not the same definition type) 
				//in several analysers that we will will not save it several times => We must filter out any metadata that has the same definitiontype and name our previous analysers.
				if(metadata != null && metadata.Count != 0)
				{
					// An earlier analyser wins: metadata with the same definition type and name
					// from a later analyser is dropped.
					metadata = FilterUniqueMetadataDefinitions(metadata, analyserMetaData);
					analyserMetaData.AddRange(metadata);
				}
				
			}
			SaveRawMetadata(version.Id, analyserMetaData);
		}
		/// <summary>
		/// Saves the supplied RawMetadata to the database. 
		/// </summary>
		/// Use this method when an external component (DAT/TDS Analyser) perform the analysing.
		/// <param name="versionId">VersionId for the metadata</param>
		/// <param name="rawMetadataList">List with metadata (typically as a result from PluginContext.ReadMetadata). Can be null or empty.</param>
		public virtual void SaveRawMetadata( int versionId, IList<RawMetadata> rawMetadataList )
		{
			// Null or empty input is a no-op, so no transaction is opened.
			if(rawMetadataList == null || rawMetadataList.Count == 0)
			{
				return;
			}
			// Aggregate throws on an empty sequence, which is why the empty check above comes
			// first.
			Log.Debug("rawMetadataList: " + rawMetadataList.Select(x=>string.Format("[{0},{1},{2}:{3}]",x.Name,x.DefinitionType,x.Type,x.Value)).Aggregate((a,b)=> a + "," + b));
			//Make sure that the needed definitions exist in the repository.
			MetadataDefinitionService.EnsureMetadataDefinition(rawMetadataList);
			//Convert list to assignable metadata
			var metaDataList = ConvertRawMetadataToMetadata(versionId, rawMetadataList);
			//Apply and save metadata mapping.
			ApplyMetadataMapping(metaDataList, null);

			SaveMetadata(metaDataList, null);
		}

		internal virtual List<RawMetadata> FilterUniqueMetadataDefinitions(IEnumerable<RawMetadata> listToFilter,IEnumerable<RawMetadata> globalList)
		{
			// SingleOrDefault throws if the global list already holds two entries with the same
			// type and name; callers keep that list unique by filtering before every AddRange.
			return listToFilter.Where(x => globalList.SingleOrDefault(y=>y.DefinitionType == x.DefinitionType && y.Name == x.Name) == null).ToList();
		}


		public virtual Dictionary<int, Media> GetOriginalMediaInformationDictionary(FindContext context)
		{
			var versions = context.OriginalContentReferences;
			IList<DbMediaContentReference> dbResults = versions.ToList();
			Dictionary<int, Media> dic = new Dictionary<int, Media>();

			var original = MediaFormatService.OriginalFormat;
            foreach(DbMediaContentReference reference in dbResults)
			{
				EnsureMediaInformationInOriginalMediaContentReference(reference, context.CorePublishInfo);
				var media = MediaContentService.CreateMediaInformation(reference, original, context.CorePublishInfo, context.MediaBaseUri);
				// Add throws ArgumentException if two references share a version id.
				dic.Add(reference.VersionId,media);
			}
			return dic;
		}

        [Obsolete("Use void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference originalReference, PublishInfo publishInfo) instead")]
        public virtual void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference originalReference, string publishIdentifier)
        {
            EnsureMediaInformationInOriginalMediaContentReference(originalReference, ApplicationInstance.GetCorePublishInfo(publishIdentifier));
        }

        [Obsolete("Use void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference originalReference, PublishInfo publishInfo) instead")]
        public virtual void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference reference, PublishInfo publishInfo, bool ignorePublishInfo)
        {
            EnsureMediaInformationInOriginalMediaContentReference(reference, ApplicationInstance.GetCorePublishInfo(publishInfo));
        }

        [Obsolete("Use void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference, CorePublishInfo) instead")]
        public virtual void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference reference, PublishInfo publishInfo)
        {
            EnsureMediaInformationInOriginalMediaContentReference(reference, ApplicationInstance.GetCorePublishInfo(publishInfo));
        }

        /// <summary>
        /// Ensures that the supplied DbMediaContentReference has populated Media or PublishedMedia depending on the publishInfo.
        /// The supplied DbMediaContentReference must reference the original format.
        /// </summary>
        /// <param name="reference">An OriginalMediaContentReference. </param>
        /// <param name="publishInfo">If supplied contents the "PublishedMedia" property will be populated if it's null. </param>
        public virtual void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference reference, CorePublishInfo publishInfo)
        {
            bool hasPublishInfo = (publishInfo != null);
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }
            // Only the original format is accepted; other formats throw before anything is read.
            if(reference.MediaFormatId != MediaFormatService.OriginalFormat.Id)
            {
                throw new ArgumentException(
                    string.Format(
                        "The supplied reference is not referring to the original format. Should be:{0} but was {1}",
                        MediaFormatService.OriginalFormat.Id, reference.MediaFormatId));
            }

            if(hasPublishInfo)
            {
                // Already populated when both the format id and the id are non-zero, so nothing is
                // fetched or stored again.
                if (reference.PublishedMedia != null && reference.PublishedMedia.MediaFormatId != default(int) && reference.PublishedMedia.Id != default(int))
                {
                    return;
                }
            }
            else
            {	//No publish info supplied
                if (reference.Media != null && reference.Media.MediaFormatId != default(int) && reference.Media.Id != default(int))
                {
                    return;
                }
            }
            var storageType = MediaStorageService.GetMediaStorage(reference.MediaStorageTypeId.GetValueOrDefault());
            var metaData = MetadataRepository.GetMetadata(new[] {reference.VersionId});
            //In all cases refetch the media information for the assets if it is supplied the populate logic will only run for publish media.
            reference.Media = null;
            reference.PublishedMedia = null;
            MediaContentService.PopulateOriginalMediaInformation(reference, storageType, metaData,publishInfo);
            // Without publish info the reference itself is updated; with it, only the published
            // media information is stored.
            if(!hasPublishInfo)
            {	//No publish info supplied
                //If it does not have any metadata we need to store the new MediaInformation
                MediaContentRepository.UpdateReference(reference);
                if(reference.Media == null)
                {	//Could not create PublishMetadata
                    throw new QuasaRoCoreException(string.Format("Error in creating MediaInformation for version {0} and format {1}",reference.VersionId,reference.MediaFormatId));
                }
            }else
            {
                MediaContentService.StorePublishedMediaInformation(reference, publishInfo);
                if(reference.PublishedMedia == null)
                {	//Could not create PublishMetadata
                    throw new QuasaRoCoreException(string.Format("Error in creating MediaInformation for version {0} and format {1}",reference.VersionId,reference.MediaFormatId));
                }
            }
        }

		/// <summary>
		/// Gets metadata from the QuasaRo database.
		/// </summary>
		/// <param name="versionId">A collection with version id's to fetch metadata for.</param>
		/// <returns>A collection with all metadata for all supplied versions.</returns>
		public virtual IList<DbMetadata> GetMetadata(IList<int> versionId)
		{
			IList<DbMetadata> result = new List<DbMetadata>();
			// A null or empty id list returns an empty list and skips the access check.
			if(versionId != null && versionId.Count != 0)
			{
				var mediaItemIds = MediaVersionRepository.Get(versionId).Select(v => v.MediaItemId).Distinct().ToList();
				var vaultIds = VaultRepository.GetVaultIdsForMediaItems(mediaItemIds);
				//Test ReadAccess to every media item.
				if(vaultIds.Select(vaultId => VaultService.GetVaultAccessForUser(CurrentUser, vaultId)).Any(access => access < VaultRoles.View))
				{ 
					throw new VaultDeniedException("At least one of the media items belongs to a vault where the user has no access.");
				}
				result = MetadataRepository.GetMetadata(versionId);
			}
			return result;
		}

		public virtual DbMetadata GetMetadata(int versionId, int metadataDefinitionId)
		{
			return MetadataRepository.Get(versionId, metadataDefinitionId);
		}

		public virtual void SaveMetadata(IList<DbMetadata> metadata)
		{
			if(metadata == null || metadata.Count == 0)
			{
				return;
			}
			//Make sure current user has write access to related metadataItems.
			var versionIds = metadata.Select(x=>x.VersionId).Distinct().ToList();
			var mediaItems = MediaVersionRepository.Get(versionIds).Select(v=>v.MediaItemId).Distinct().ToList();
			var vaultIds = VaultRepository.GetVaultIdsForMediaItems(mediaItems);
			foreach(int vaultId in vaultIds)
			{
				var access = VaultService.GetVaultAccessForUser(CurrentUser, vaultId);
				// Write access needs at least Contributor on every vault involved.
				if(access < VaultRoles.Contribute)
				{ 
					throw new VaultDeniedException(string.Format("Current user has not write access to vault {0}. Current access level is {1}", vaultId, access));
				}
			}
			// The media item ids are passed on so read-only and mandatory rules are enforced for
			// user saves.
			SaveMetadata(metadata, mediaItems);
		}

		/// <summary>
		///     Saves the supplied DbMetadata for the supplied version id. Any previous metadata stored for the version with
		///     the same DbMetadataDefinition will be deleted.
		/// </summary>
		/// <param name="metadata">
		///     List with metadata to save. If the list is null or contains no items no update will be
		///     performed.
		/// </param>
		/// <param name="validateMetadataBusinessRulesForMediaItemIds">If not null ant contains an item mandatory metadata must also be present for items in the list</param>
		internal void SaveMetadata(IList<DbMetadata> metadata, IList<int> validateMetadataBusinessRulesForMediaItemIds)
		{
			if(metadata == null || metadata.Count == 0)
			{
				return;
			}
			// Saving, and the mandatory checks after it, share one transaction; a
			// MandatoryMetadataException from any item means Complete is never reached and the
			// saved values are discarded.
			using(CoreTransactionScope coreTransactionScope = new CoreTransactionScope())
			{
				for(int i = 0; i < metadata.Count; i++)
				{
					var current = metadata[i];
					try
					{
						// Read-only checks run only when at least one media item id is supplied;
						// an empty or null list skips them. Only ItemNotFoundException is caught
						// here, so any other validation failure leaves the scope without Complete
						// and nothing is kept.
						ValidateMetadata(current, validateMetadataBusinessRulesForMediaItemIds != null && validateMetadataBusinessRulesForMediaItemIds.Count > 0);
					}catch(ItemNotFoundException ex)
					{
						Log.Warn(string.Format("Unable to save metadata {0}:{1}", current.GetType().Name, current),ex);
						//Remove it from the input parameters to make sure that the caller can use the result to determine what was saved.
						metadata.RemoveAt(i);
						i--;
					}
				}
				MetadataRepository.SaveMetadata(metadata);
				if(validateMetadataBusinessRulesForMediaItemIds != null)
				{
					foreach(var metadataItemId in validateMetadataBusinessRulesForMediaItemIds)
					{
						ValidateMandatoryMetadataForItem(metadataItemId);
					}
				}
				coreTransactionScope.Complete();
			}

		}

		public virtual void CopyMetadata(int fromVersionId, int toVersionId, MetadataDefinitionTypes ofType)
		{
			IList<DbMetadata> list = MetadataRepository.GetByMetadataType(fromVersionId, ofType);
			foreach(DbMetadata current in list)
			{
				current.VersionId = toVersionId;
			}
			// No access or validation checks run here; values are saved directly under the new
			// version id.
			MetadataRepository.SaveMetadata(list);
		}
	}
}
