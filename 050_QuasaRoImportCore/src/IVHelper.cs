/*
 * Reads media items from the QuasaRo service into row-by-column tables, and turns named raw values
 * into typed metadata for import. The constructor loads the preset, opens the service channels,
 * finds the three system size definitions, resolves the preset's metadata columns to definitions
 * and fixes the column layout: the default columns, then one per user definition, then an optional
 * exported-name column. GetAssets fetches one page through GetMediaItems, which halves a window
 * whenever a request times out, and fills one row per item. Each agreement it meets goes into a
 * shared index, so GetAgreementData and GetAgreements only report what earlier GetAssets calls
 * collected. CreateMetadataList maps names to definitions, creating missing user definitions, with
 * GetMetadataDefinitionType choosing a type and SetMetadataValue converting the value.
 */
using QuasaRo.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Export.Core.Presets;
using QuasaRo.Import.Core.Models;
using log4net;
using System.Net;

namespace QuasaRo.Import.Core
{
	/// <summary>
	/// After the constructor the column layout stays fixed, while the vault list, the definition
	/// list and the agreement index keep growing as methods run.
	/// </summary>
	public class IVHelper
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(IVHelper));

		/// <summary>
		/// Header row for GetAssets tables; GetAssets writes the first 14 positions in
		/// DefaultColumnNames order, and the rest follow _userMetadataIndex and
		/// _exportedMediaNameIndex.
		/// </summary>
		private readonly List<string> _columnNames;

		/// <summary>
		/// System definitions whose values fill the fixed File Size, Width and Height columns
		/// instead of user columns.
		/// </summary>
		private readonly MetadataDefinition _fileSizeMetadataDefinition;
		private readonly MetadataDefinition _widthMetadataDefinition;
		private readonly MetadataDefinition _heightMetadataDefinition;

		/// <summary>
		/// Vault id to name, built once in the constructor; EnsureVault adds new vaults only to
		/// _vaults, and the indexer in GetAssets throws KeyNotFoundException for an id not in here.
		/// </summary>
		private readonly Dictionary<int, string> _vaultDictionary;

		/// <summary>
		/// Metadata definition id to its result column, numbered from 14, right after the default
		/// columns.
		/// </summary>
		private readonly Dictionary<int, int> _userMetadataIndex;

		/// <summary>
		/// Set only when the export type is MediaFile; otherwise it stays 0 and is never read.
		/// </summary>
		private readonly int _exportedMediaNameIndex;

		/// <summary>
		/// Definitions from the preset columns, in preset order with ids kept once;
		/// CreateMetadataList appends the definitions it creates, but they get no column.
		/// </summary>
		private readonly List<MetadataDefinition> _metadataDefinitions;

		private readonly IMetadataDefinitionService _metadataDefinitionService;
		private readonly IVaultService _vaultService;
		private readonly List<Vault> _vaults;
		/// <summary>
		/// Ids whose values GetAssets has already placed in fixed columns, so the user-column loop
		/// skips them.
		/// </summary>
		private readonly int[] _metadataIdToIgnore;
		private readonly IAgreementService _agreementService;

		public IList<string> ColumnNames => _columnNames;

		/// <summary>
		/// GetAssets writes these columns by position, so inserting or reordering names here means
		/// changing those writes to match.
		/// </summary>
		public IList<string> DefaultColumnNames { get; } = new List<string>
		{
			"Id",
			"VersionId",
			"Name",
			"Uploaded",
			"Uploaded By",
			"Content-Type",
			"File Size",
			"Width",
			"Height",
			"Duplicate VersionId",
			"Publishing Sources",
			"Vault",
			"Categories",
			"Agreements"
		};

		/// <summary>
		/// GetAgreementData writes columns 0 to 6 by position in this order.
		/// </summary>
		public IList<string> AgreementColumnNames { get; } = new List<string>
		{
			"Id",
			"AgreementIdentifier",
			"DateCreated",
			"ValidToDate",
			"LegalBasis",
			"Comment",
			"DocumentLink"
		};

		/// <summary>
		/// Agreement id to the first AgreementListData seen for it, filled across every GetAssets
		/// call and read by GetAgreementData and GetAgreements.
		/// </summary>
		private readonly Dictionary<int, AgreementListData> _agreementsIndex = new Dictionary<int, AgreementListData>();

		public CategoryHelper CategoryHelper { get; }

		public IMediaService MediaService { get; }

		public IClient Client { get; }

		public PresetDocumentV1 Preset { get; set; }

		/// <summary>
		/// A null client falls back to the shared login client. If the preset has no metadata
		/// columns the constructor returns early, leaving the services, definitions and ColumnNames
		/// null.
		/// </summary>
		public IVHelper(IClient client = null)
		{
			PresetDocumentFactory.Initialize();
			Preset = PresetDocumentFactory.LoadPreset<PresetDocumentV1>(LoginModel.Instance.Preset);
			if (!Preset.MetadataSettings.Columns.Any())
			{
				Log.Error("Default preset has no Metadata columns.");
				return;
			}

			SystemTrayModel.InformUser("Retrieving information from QuasaRo");

			Client = client ?? LoginModel.Instance.GetOrCreateClient();
			MediaService = Client.CreateChannel<IMediaService>();
			_vaultService = Client.CreateChannel<IVaultService>();
			_agreementService = Client.CreateChannel<IAgreementService>();

			var categoryService = Client.CreateChannel<ICategoryService>();
			CategoryHelper = new CategoryHelper(categoryService);

			SystemTrayModel.InformUser("Retrieved " + CategoryHelper.Categories.Count + " categories.");

			_metadataDefinitionService = Client.CreateChannel<IMetadataDefinitionService>();

			// Single throws unless exactly one system definition has this name.
			_fileSizeMetadataDefinition =
				GetSystemMetadataDefinition(MetadataDefinitionTypes.System, "FileSize");

			SystemTrayModel.InformUser("Retrieved file size metadata (" + _fileSizeMetadataDefinition.Id + ").");

			_widthMetadataDefinition =
				GetSystemMetadataDefinition(MetadataDefinitionTypes.System, "ImageWidth");

			SystemTrayModel.InformUser("Retrieved width metadata (" + _widthMetadataDefinition.Id + ").");

			_heightMetadataDefinition =
				GetSystemMetadataDefinition(MetadataDefinitionTypes.System, "ImageHeight");

			SystemTrayModel.InformUser("Retrieved height metadata (" + _heightMetadataDefinition.Id + ").");

			// Built only after all three system definitions are loaded, because it reads their
			// ids.
			_metadataIdToIgnore = new[]
							{
								_fileSizeMetadataDefinition.Id,
								_widthMetadataDefinition.Id,
								_heightMetadataDefinition.Id
							};

			
			_metadataDefinitions = new List<MetadataDefinition>();

			foreach (var coldef in Preset.MetadataSettings.Columns)
			{
				var query = new MetadataDefinitionQuery();
				query.Filter.MetadataDefinitionType = coldef.MetadataType;

				// The query filters by definition type only; narrowing by name happens below, with
				// an exact, case-sensitive comparison, while "*" keeps every definition of the
				// type.
				var items = _metadataDefinitionService.Find(query);

				if (coldef.Name != "*") items = items.Where(m => m.Name == coldef.Name).ToList();

				// Checks ids against definitions collected from earlier columns, so the first
				// column that returns a definition sets its place in the layout.
				_metadataDefinitions.AddRange(items.Where(m => !_metadataDefinitions.Any(d => d.Id == m.Id)).ToList());
			}

			SystemTrayModel.InformUser("Retrieved " + _metadataDefinitions.Count + " user metadata.");

			// Vault definitions are populated because GetVault hands these same objects out;
			// ToDictionary throws if two vaults share an id.
			_vaults = _vaultService.Find(new VaultQuery { Populate = { MetadataDefinitions = true } }).ToList();
			_vaultDictionary = _vaults.ToDictionary(
				v => v.Id,
				v => v.Name
			);

			SystemTrayModel.InformUser("Retrieved " + _vaultDictionary.Count + " Vaults.");

			_columnNames = new List<string>(DefaultColumnNames);
			// Starts at 14, the default column count; with two user definitions they get columns
			// 14 and 15, and ExportedMediaName gets 16.
			var idx = _columnNames.Count;
			_userMetadataIndex = new Dictionary<int, int>();

			foreach (var definition in _metadataDefinitions)
			{
				// Each definition is kept once even when two preset columns return it, for example
				// a "*" column and a named column of the same type.
				_userMetadataIndex.Add(definition.Id, idx++);
			}

			// Names are appended in the same order their ids were numbered, so the header at
			// column k names the definition mapped to k.
			var mnames = _metadataDefinitions.Select(u => u.Name).ToList();
			_columnNames.AddRange(mnames);

			if (Preset.ExportType == ExportType.MediaFile)
			{
				_columnNames.Add("ExportedMediaName");
				_exportedMediaNameIndex = idx++;
			}
		}

		private MetadataDefinition GetSystemMetadataDefinition(MetadataDefinitionTypes type, string metadataName)
		{
			return _metadataDefinitionService.Find(
				new MetadataDefinitionQuery { Filter = { MetadataDefinitionType = type } }
			).Single(m => m.Name == metadataName);
		}

		/// <summary>
		/// Page is zero-based: page 2 with pageSize 50 gives skip 100 and take 50, shown as assets
		/// 101-150. Returns null rather than an empty table when nothing comes back, and filters on
		/// vaults or categories only when those lists are non-empty.
		/// </summary>
		public object[,] GetAssets(int page, int pageSize, List<int> vaults = null, List<int> categories = null)
		{
			int skip = page * pageSize;
			int take = pageSize;

			var q = new MediaItemQuery
			{
				Populate =
				{
					MediaFormats = { new OriginalFormat() },
					Categories = true,
					PublishInformation = true,
					DuplicateVersionId = true,
					Agreements = true
				}
			};
			// Asks for the same metadata the constructor turned into columns, so returned values
			// line up with _userMetadataIndex.
			foreach (var coldef in Preset.MetadataSettings.Columns)
			{
				q.Populate.Metadata.Add(
					coldef.Name == "*"
						? new MetadataQuery { Filter = { MetadataDefinitionType = coldef.MetadataType } }
						: new MetadataQuery { Filter = { MetadataDefinitionType = coldef.MetadataType, Name = coldef.Name } }
				);
			}

			// Always read FileSize
			q.Populate.Metadata.Add(new MetadataQuery { Filter = { MetadataDefinitionId = _fileSizeMetadataDefinition.Id } });
			// Width and height are requested whatever the preset says, because columns 7 and 8
			// always need them.
			q.Populate.Metadata.Add(new MetadataQuery { Filter = { MetadataDefinitionId = _widthMetadataDefinition.Id } });
			q.Populate.Metadata.Add(new MetadataQuery { Filter = { MetadataDefinitionId = _heightMetadataDefinition.Id } });

			// A take of 0 or less prints an open range such as "101-".
			SystemTrayModel.InformUser("Querying QuasaRo for assets " + (skip + 1) + "-" + (take > 0 ? skip + take + "" : ""));

			var stopwatch = new Stopwatch();
			stopwatch.Start();
			var mediaItems = GetMediaItems(q, skip, take, vaults, categories);

			stopwatch.Stop();
			Log.Debug("Query returned " + mediaItems.Count + " assets, took " + (int)stopwatch.Elapsed.TotalSeconds + " s");

			if (mediaItems.Count == 0)
				return null;

			// Cells nothing writes stay null, for example a user column the item has no value for
			// or the duplicate column when there are no duplicates.
			var result = new object[mediaItems.Count, _columnNames.Count];

			Log.Debug("Exporting items " + ((skip + 1) + " to " + (skip + mediaItems.Count)));

			for (var idx = 0; idx < mediaItems.Count; idx++)
			{
				var mediaItem = mediaItems[idx];
				SystemTrayModel.InformUser("Parsing item " + ((skip + idx + 1) + ""));

				// A missing value, or one that is not MetadataInteger, becomes 0.
				int fileSize = GetIntegerMetadataValue(mediaItem, _fileSizeMetadataDefinition.Id);
				int width = GetIntegerMetadataValue(mediaItem, _widthMetadataDefinition.Id);
				int height = GetIntegerMetadataValue(mediaItem, _heightMetadataDefinition.Id);

				var publishingInfo = "";
				if (mediaItem.PublishInformation != null && mediaItem.PublishInformation.Count > 0)
				{
					// Keeps one entry per publishing source id and joins identifiers with commas,
					// falling back to "(Id:n)"; sources 5, 5 and an unnamed 7 give "name5,(Id:7)".
					publishingInfo = mediaItem.PublishInformation.Distinct(PublishInformationEqualityComparer.Default)
						.Select(p => p.PublishingSourceIdentifier ?? ("(Id:" + p.PublishingSourceId + ")")).Aggregate((a, b) => a + "," + b);
				}

				var categoryList = CategoryHelper.FormatCategories(mediaItem.Categories);

				result[idx, 0] = mediaItem.Id;
				result[idx, 1] = mediaItem.CurrentVersionId;
				result[idx, 2] = mediaItem.Name;
				// Formatted with the current UI culture, so the text differs between machines.
				result[idx, 3] = mediaItem.DateAdded.ToString(CultureInfo.CurrentUICulture);
				result[idx, 4] = mediaItem.AddedBy;
				// Takes the first conversion; the query asks only for the original format.
				result[idx, 5] = mediaItem.MediaConversions[0].ContentType;
				result[idx, 6] = fileSize;
				result[idx, 7] = width;
				result[idx, 8] = height;

				// Duplicate media item ids take precedence over duplicate version ids. The two are
				// told apart by the "Id:" prefix.
				// (the SDK's MediaItem carries no duplicate media item ids, only version ids)
				if (mediaItem.DuplicateVersionId != null && mediaItem.DuplicateVersionId.Count > 0)
				{
					// Each version id is wrapped in parentheses and joined, so versions 12 and 15
					// give "(12),(15)".
					result[idx, 9] = mediaItem.DuplicateVersionId
						.Select(i => String.Format("({0})", i))
						.Aggregate((a, b) => a + "," + b);
				}

				result[idx, 10] = publishingInfo;
				result[idx, 11] = _vaultDictionary[mediaItem.VaultId];
				result[idx, 12] = categoryList;

				if (mediaItem.Agreements != null && mediaItem.Agreements.Count > 0)
				{
					foreach (var a in mediaItem.Agreements)
					{
						// The first object seen for an id stays; later pages do not replace it.
						if (!_agreementsIndex.ContainsKey(a.Id))
						{
							_agreementsIndex.Add(a.Id, a);
						}
					}

					// Only ids go into the asset row, for example "3,8"; GetAgreementData supplies
					// the details.
					result[idx, 13] = mediaItem.Agreements
						.Select(a => a.Id.ToString())
						.Aggregate((a, b) => a + "," + b);
				}

				foreach (var metadata in mediaItem.Metadata)
				{
					if (_metadataIdToIgnore.Any(id => id == metadata.MetadataDefinitionId)) continue;

					// Metadata whose definition has no column, such as one created by
					// CreateMetadataList after construction, is logged and dropped.
					if (!_userMetadataIndex.ContainsKey(metadata.MetadataDefinitionId))
					{
						Log.Error(String.Format("Found metadata with id {0} but that id was not added as a column", metadata.MetadataDefinitionId));
						continue;
					}
					// If the item carries the same definition twice, the later value overwrites
					// the cell.
					result[idx, _userMetadataIndex[metadata.MetadataDefinitionId]] = metadata.Value;
				}

				if (Preset.ExportType == ExportType.MediaFile)
				{
					result[idx, _exportedMediaNameIndex] = CalculateFileName(mediaItem, ExportType.MediaFile);
				}
			}

			return result;
		}

		/// <summary>
		/// Names the file after the conversion with MediaFormatId 1, replacing characters:
		/// "a/b:c.jpg" becomes "a_b-c.jpg", and for MediaFile with item 42 "42_a_b-c.jpg". An empty
		/// name gives "no-name".
		/// </summary>
		private string CalculateFileName(MediaItem item, ExportType type = ExportType.MediaItem)
		{
			var originalMediaFile = item.MediaConversions.FirstOrDefault(mc => mc.MediaFormatId == 1);
			var filename = "no-name";
			if (!String.IsNullOrEmpty(originalMediaFile.Name))
			{
				filename = originalMediaFile.Name
					.Replace('&', '-')
					.Replace('\r', '_')
					.Replace('\n', '_')
					.Replace('?', '-')
					.Replace(':', '-')
					.Replace('>', '-')
					.Replace('<', '-')
					.Replace('/', '_')
					.Replace(',', '-');
			}

			return type == ExportType.MediaFile ? string.Format("{0}_{1}", item.Id, filename) : filename ?? "";
		}

		private static int GetIntegerMetadataValue(MediaItem mediaItem, int id)
		{
			// SingleOrDefault throws if two entries share the id.
			return (mediaItem.Metadata.SingleOrDefault(m => m.MetadataDefinitionId == id) as MetadataInteger)?.IntegerValue ?? default;
		}

		/// <summary>
		/// A skip/take window; ToString prints it one-based and inclusive, so Skip 100 and Take 50
		/// show as "101-150".
		/// </summary>
		private struct Slice
		{
			public int Skip { get; }
			public int Take { get; }

			public Slice(int skip, int take)
			{
				Skip = skip;
				Take = take;
			}

			public override string ToString()
			{
				if (Take >= 1)
					return $"{Skip + 1}-{Skip + Take}";
				return $"Take:{Take}";
			}
		}

		/// <summary>
		/// Works through windows depth first: on a timeout a window is split in two and the first
		/// half is pushed last, so it runs next and items stay in offset order. A window of 10 from
		/// 0 becomes 0-4 then 5-9, and an odd 5 splits into 2 and 3.
		/// </summary>
		private List<MediaItem> GetMediaItems(MediaItemQuery q, int skip, int take,
			IList<int> vaults, IList<int> categories)
		{
			var stack = new Stack<Slice>();
			stack.Push(new Slice(skip, take));
			var mediaItems = new List<MediaItem>(take);
			while (stack.Count > 0)
			{
				var currentSlice = stack.Pop();
				// The caller's query object is changed in place, so it keeps the last window and
				// filters after this method returns.
				q.Filter.Take = currentSlice.Take;
				q.Filter.Skip = currentSlice.Skip;
				if (vaults != null && vaults.Any())
				{
					q.Filter.VaultId = vaults;
				}
				if (categories != null && categories.Any())
				{
					q.Filter.CategoryId = categories;
				}

				try
				{
					var res = MediaService.Find(q);
					mediaItems.AddRange(res);
				}
				catch (WebException webException)
				{
					//If we don't have timeout-problems we have to handle something new here
					if(webException.Status != WebExceptionStatus.Timeout) throw;
					// A single item that still times out cannot be split further, so the whole
					// page fails.
					if (currentSlice.Take == 1)
					{
						throw new ApplicationException($"Timeout while requesting mediaItems {currentSlice}", webException);
					}
					
					var newTake = currentSlice.Take / 2;
					var secondTake = currentSlice.Take - newTake;
					var firstNewSlice = new Slice(currentSlice.Skip, newTake);
					var secondNewSlice = new Slice(currentSlice.Skip + newTake, secondTake);
					Log.Debug(
						$"Timeout occured on mediaitem request:{currentSlice}, splitting into two requests {firstNewSlice}, {secondNewSlice}");
					stack.Push(secondNewSlice);
					stack.Push(firstNewSlice);
				}
			}

			return mediaItems;
		}

		/// <summary>
		/// Matches names case-insensitively in the current culture against the cached list,
		/// including vaults this method created earlier, so a repeat name is saved only once.
		/// </summary>
		public int EnsureVault(string name)
		{
			var vault = _vaults.FirstOrDefault(v => string.Equals(name, v.Name, StringComparison.CurrentCultureIgnoreCase));
			if (vault == null)
			{
				vault = new Vault {Name = name};
				vault = _vaultService.Save(vault, VaultServiceSaveOptions.Vault);
				_vaults.Add(vault);
				Log.Info(string.Format("The vault '{0}'({1}) was created successfully", vault.Name, vault.Id));
			}

			return vault.Id;
		}

		/// <summary>
		/// Each trimmed key is matched case-insensitively to a known definition; an unknown key
		/// gets a new User definition typed from its value, and a null value for an unknown key is
		/// skipped without saving anything. Any failure is rethrown as ApplicationException naming
		/// the key, type, id and value, abandoning the whole list.
		/// </summary>
		public IList<Metadata> CreateMetadataList(Dictionary<string, object> rawMetadataList)
		{
			var result = new List<Metadata>();

			foreach (var kvp in rawMetadataList)
			{
				var metadataName = kvp.Key.Trim();

				var metadataValue = kvp.Value;

				MetadataDefinition metadataDefinition = null;
				try
				{
					metadataDefinition =
						_metadataDefinitions.FirstOrDefault(
							m => string.Equals(m.Name, metadataName, StringComparison.CurrentCultureIgnoreCase));

					if (metadataDefinition == null)
					{
						metadataDefinition = new MetadataDefinition
						{
							MetadataDefinitionType = MetadataDefinitionTypes.User,
							Name = metadataName,
							MetadataType = GetMetadataDefinitionType(metadataValue)
						};

						if(metadataDefinition.MetadataType == MetadataTypes.Undefined)
						{
							Log.Debug("Metadata value for " + metadataName + " is not defined. Ignoring.");
							continue;
						}

						metadataDefinition.Id = _metadataDefinitionService.Save(metadataDefinition);
						_metadataDefinitions.Add(metadataDefinition);

						Log.Info(string.Format("\tMetadata definition '{0}' with type '{1}' was created (Id {2})",
							metadataDefinition.Name, metadataDefinition.MetadataType, metadataDefinition.Id));
					}

					var metadata = Metadata.CreateInstance(metadataDefinition);
					// String values are trimmed before the length check and conversion, so
					// surrounding whitespace does not count toward the 255-character limit.
					if (metadataValue != null)
					{
						if (metadata is MetadataString)
						{
							metadataValue = metadataValue.ToString().Trim();
						}
					}

					if (metadataValue != null && metadata is MetadataString && metadataValue.ToString().Length > 255)
						Log.Warn("The metadata value for key " + metadataDefinition.Name + " is too long (>255 characters) and will be truncated. Please create the metadata definition using the 'Long Text' datatype before running the import to avoid truncation.");

					// Only false for boolean metadata with a null value; conversion errors throw
					// into the catch above.
					if (SetMetadataValue(metadata, metadataValue))
					{
						result.Add(metadata);
					}
				}
				catch (Exception ex)
				{
					var errorMsg = "Failed to parse metadata '" + metadataName + "'";
					if (metadataDefinition != null)
					{
						errorMsg += " (" + metadataDefinition.MetadataType + ", id:" + metadataDefinition.Id + ")";
					}
					errorMsg += " value: ";
					if (metadataValue == null)
						errorMsg += "<null>";
					else errorMsg += "'" + metadataValue.ToString() + "'";

					errorMsg += "\n\t" + ex.Message;

					throw new ApplicationException(errorMsg, ex);
				}

			}

			return result;
		}

		/// <summary>
		/// Converts through the type of the metadata instance: Convert.ToInt32 rounds, so 3.6
		/// becomes 4 and 2.5 becomes 2, and strings go through Convert with the current culture.
		/// Any other metadata type gets trimmed text, with DateTime values in a fixed yyyy-MM-dd
		/// HH:mm:ss pattern.
		/// </summary>
		public static bool SetMetadataValue(Metadata metadata, object metadataValue)
		{
			if (metadataValue == null)
			{
				// Just ignore boolean metadata without a value
				if (metadata is MetadataBoolean)
				{ return false; }

				metadata.Value = null;
				return true;
			}

			if (metadata is MetadataBoolean)
			{
				var str = metadataValue as string;
				if (str != null)
				{
					// Only "1", "TRUE" in any case and "SANT" count as true, ignoring surrounding
					// whitespace; any other string is false.
					var s = str.Trim();
					metadata.Value = s == "1" || string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase) || s == "SANT";
				}
				else
				{
					// Non-string values go through Convert.ToBoolean, so a nonzero number becomes
					// true.
					metadata.Value = Convert.ToBoolean(metadataValue);
				}

				return true;
			}
			if (metadata is MetadataInteger)
			{
				metadata.Value = Convert.ToInt32(metadataValue);
				return true;
			}

			if (metadata is MetadataDecimal)
			{
				metadata.Value = Convert.ToDecimal(metadataValue);
				return true;
			}
			if (metadata is MetadataDateTime)
			{
				metadata.Value = Convert.ToDateTime(metadataValue);
				return true;
			}

			if (metadataValue.GetType().Name.Contains("DateTime"))
			{
				metadata.Value = ((DateTime) metadataValue).ToString("yyyy-MM-dd HH:mm:ss").Trim();
			}
			else
				metadata.Value = metadataValue.ToString().Trim();

			return true;
		}

		/// <summary>
		/// CLR types map directly; any non-string type not listed, such as long, throws
		/// ArgumentException. Strings are tried as Boolean, then as a DateTime in the current
		/// culture, then as int, in that order, so "true" gives Boolean and text longer than 255
		/// characters that parses as none of these gives LongString.
		/// </summary>
		public static MetadataTypes GetMetadataDefinitionType(object metadataValue)
		{
			if (metadataValue == null)
				return MetadataTypes.Undefined;

			if (metadataValue is DateTime)
			{
				return MetadataTypes.DateTime;
			}
			else if (metadataValue is int)
			{
				return MetadataTypes.Integer;
			}
			else if (metadataValue is Boolean)
			{
				return MetadataTypes.Boolean;
			}
			else if (metadataValue is Decimal || metadataValue is double || metadataValue is Single)
			{
				return MetadataTypes.Decimal;
			}

			if (!(metadataValue is string))
				throw new ArgumentException("Unsupported metadata value type " + metadataValue.GetType().Name);

			var value = (string)metadataValue;

			DateTime dt;
			int i;
			bool b;

			if (Boolean.TryParse(value, out b))
			{
				return MetadataTypes.Boolean;
			}
			if (DateTime.TryParse(value, out dt))
			{
				return MetadataTypes.DateTime;
			}

			if (int.TryParse(value, out i))
			{
				return MetadataTypes.Integer;
			}

			return value.Length > 255 ? MetadataTypes.LongString : MetadataTypes.String;
		}

		/// <summary>
		/// Returns null for an unknown id; vaults added by EnsureVault are included.
		/// </summary>
		public Vault GetVault(int vaultId)
		{
			return _vaults.SingleOrDefault(v => v.Id == vaultId);
		}

		/// <summary>
		/// One row per agreement collected so far, ordered by id; before any GetAssets call the
		/// table has zero rows.
		/// </summary>
		public object[,] GetAgreementData()
		{
			var values = _agreementsIndex.Values.OrderBy(a => a.Id).ToList();
			var result = new object[values.Count, AgreementColumnNames.Count];
			for (var i = 0; i < values.Count; i++)
			{
				var a = values[i];
				result[i, 0] = a.Id;
				result[i, 1] = a.AgreementIdentifier;
				result[i, 2] = a.DateCreated;
				result[i, 3] = a.ValidToDate;
				result[i, 4] = a.LegalBasis.ToString();
				result[i, 5] = a.Comment;
				result[i, 6] = a.DocumentLink;
			}
			return result;
		}

		/// <summary>
		/// This method is meant only te be used to after having run a full export which
		/// collects all media items and corresponding agreements.
		/// It will then query QuasaRo for each Agreement (by agreement ID since it's not possible to query for multiple ids at once)
		/// and returns the result.
		/// </summary>
		/// <returns></returns>
		public IEnumerable<Agreement> GetAgreements()
		{
			// Lazy: each agreement is fetched only as the caller enumerates, one GetById call per
			// id, and a null result is still yielded.
			var idList = _agreementsIndex.Keys;
			foreach (var i in idList)
			{
				var agreement = _agreementService.GetById(i);
				if (agreement?.AgreementFiles.Count > 0)
				{
					foreach (var af in agreement.AgreementFiles)
					{
						// Stamps each file with the agreement id it was fetched under.
						af.AgreementId = i;
					}
				}
				yield return agreement;
			}
		}
		
		/// <summary>
		/// Treats publish entries as equal when their PublishingSourceId matches, so Distinct in
		/// GetAssets keeps one per source; the private constructor leaves Default as the only
		/// instance.
		/// </summary>
		private class PublishInformationEqualityComparer : IEqualityComparer<PublishInformation>
		{
			private PublishInformationEqualityComparer()
			{
			}

			public bool Equals(PublishInformation x, PublishInformation y)
			{
				if (ReferenceEquals(x, y))
				{
					return true;
				}

				if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
				{
					return false;
				}

				return x.PublishingSourceId == y.PublishingSourceId;
			}

			public int GetHashCode(PublishInformation obj)
			{
				if (ReferenceEquals(obj, null))
				{
					return 0;
				}

				return obj.PublishingSourceId.GetHashCode();
			}

			public static readonly PublishInformationEqualityComparer Default = new PublishInformationEqualityComparer();
		}
	}
}
