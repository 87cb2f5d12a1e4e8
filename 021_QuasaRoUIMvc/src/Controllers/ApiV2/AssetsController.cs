/*
 * Serves the asset search endpoints and builds agreement history for media items from audit logs.
 * The per-agreement event endpoints work in two passes. First they turn the media-item link audit
 * records into Add and Remove events. Then they replay the agreement's own audit records in date
 * order into status and expiration events. PostProcessEvents then sorts the events newest first,
 * backfills valid-to dates and states, and inserts Expired events. The media-item summary
 * endpoints build one row per agreement from audit keys plus current data, and mark rows that are
 * no longer linked as Removed before PostProcessAgreementHistoryData sorts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Search.Azure.Data;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.UI.Mvc.Lib.Web.Http.ModelBinding;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
	[ApiAuthorize]
	[QuasaRoApiServiceRoute("assets", null)]
	[ValidateApiAntiForgeryToken]
	public class AssetsController
		: ApiControllerBase
	{
		/// <summary>
		/// Each of these properties calls IVObjectFactory.GetInstance on every access, so the
		/// controller keeps no service references in fields.
		/// </summary>
		protected IAssetService AssetService => IVObjectFactory.GetInstance<IAssetService>();
		protected IAuditHistoryService AuditHistoryService => IVObjectFactory.GetInstance<IAuditHistoryService>();
		protected IConsentUserAgreementService ConsentUserAgreementService => IVObjectFactory.GetInstance<IConsentUserAgreementService>();
		protected IConsentUserService ConsentUserService => IVObjectFactory.GetInstance<IConsentUserService>();
		protected IAgreementService AgreementService => IVObjectFactory.GetInstance<IAgreementService>();

		/// <summary>
		/// Both base constructor arguments are null; every service this controller uses is resolved
		/// through the properties above instead.
		/// </summary>
		public AssetsController()
			: base(null, null)
		{
		}

		[HttpGet]
		[QuasaRoApiServiceRoute("assets", "info")]
		public HttpResponseMessage Info()
		{
			// The only information this endpoint reports is whether asset search is enabled.
			var searchEnabled = AssetService.SearchEnabled();

			var response = new AssetsEndpointInfo()
			{
				SearchEnabled = searchEnabled
			};

			return Request.CreateResponse(System.Net.HttpStatusCode.OK, response);
		}

		[HttpGet]
		public async Task<HttpResponseMessage> Search([FromUri(BinderType = typeof(JsonPropertyBinder))] AssetsSearchRequest request)
		{
			// The request is bound from the query string by JsonPropertyBinder, and the service
			// result is returned unchanged with status 200.
			var result = await AssetService.SearchAsync(request);
			return Request.CreateResponse(System.Net.HttpStatusCode.OK, result);
		}

		[HttpGet]
		[QuasaRoApiServiceRoute("assets", "suggest")]
		public async Task<HttpResponseMessage> Suggest([FromUri(BinderType = typeof(JsonPropertyBinder))] AssetsSearchRequest request)
		{
			var result = await AssetService.SuggestAsync(request);
			return Request.CreateResponse(System.Net.HttpStatusCode.OK, result);
		}

		#region Agreement history

		/// <summary>
		/// Builds the event timeline for one consent user and consent agreement on one media item.
		/// Link records are read first, then the consent agreement's own audit records, and the
		/// combined list goes through PostProcessEvents.
		/// </summary>
		[HttpGet]
		[QuasaRoApiServiceRoute("assets", "consentagreementhistory/{mediaItemId}/{consentUserId}/{consentAgreementId}/events")]
		public async Task<IList<AgreementHistoryEvent>> GetConsentAgreementHistoryEventsAsync(int mediaItemId, int consentUserId, int consentAgreementId)
		{
			// Collect history events from the media item consent user agreement audit history
			var mediaItemLogsRequest = AuditHistoryRequest.Create<MediaItemConsentUserAgreements>(mediaItemId);
			// These records cover every consent agreement on the media item; the loop below keeps
			// only those matching both consentUserId and consentAgreementId.
			var mediaItemLogs = await AuditHistoryService.GetHistoryAsync<MediaItemConsentUserAgreements>(mediaItemLogsRequest);

			IList<AgreementHistoryEvent> events = new List<AgreementHistoryEvent>();

			foreach (var mediaItemLog in mediaItemLogs)
			{
				// A delete record carries its row in OldData and a create record in NewData, so
				// whichever is present identifies the pair.
				var data = mediaItemLog.OldData ?? mediaItemLog.NewData;
				if (data.ConsentAgreementId != consentAgreementId || data.ConsentUserId != consentUserId)
				{
					continue;
				}

				AgreementHistoryEventType eventType;
				AgreementState? eventState = null;

				// Only Create and Delete of the link become events. A Create event leaves State
				// null so PostProcessEvents can fill it from the later known state.
				switch (mediaItemLog.Operation)
				{
					case AuditHistoryOperations.Create:
						eventType = AgreementHistoryEventType.Add;
						break;

					case AuditHistoryOperations.Delete:
						eventType = AgreementHistoryEventType.Remove;
						eventState = AgreementState.Removed;
						break;

					default:
						Log.Warn($"The agreement history operation {mediaItemLog.Operation} was not supported. AuditHistoryId: {mediaItemLog.Id}");
						continue;
				}

				var ev = new AgreementHistoryEvent
				{
					Actor = await GetActorAsync(mediaItemLog),
					Date = mediaItemLog.Date,
					Description = mediaItemLog.Description,
					Type = eventType,
					State = eventState
				};
				events.Add(ev);
			}

			// The current stored agreement supplies the present valid-to date and status that
			// PostProcessEvents uses as its starting point.
			var key = new SearchIndexableConsentUserAgreementKey(consentUserId, consentAgreementId);
			var consentUserAgreement = ConsentUserAgreementService.Get(key);

			// minDate is the earliest link event. Agreement audit records older than it predate
			// the link and are skipped below. With no link events, MinValue skips nothing.
			var minDate = DateTimeOffset.MinValue;
			if (events.Any())
			{
				minDate = events.Min(e => e.Date);
			}

			DateTimeOffset? maxEventDate = null;
			// If the last link event in returned order is a removal, its date becomes the cap
			// passed to PostProcessEvents, which drops anything newer.
			if (events.Any() && events.Last().Type == AgreementHistoryEventType.Remove)
			{
				maxEventDate = events.Last().Date;
			}

			// Then from the consent user agreement audit history
			var consentLogsRequest = AuditHistoryRequest.Create<DbConsentUserAgreement>(key.ConsentUserId, key.ConsentAgreementId, 0);
			var consentLogs = await AuditHistoryService.GetHistoryAsync<DbConsentUserAgreement>(consentLogsRequest);

			ConsentStatus currentStatus = ConsentStatus.NotSet;
			var minDatePassed = false;
			DateTimeOffset? newValidToDate = null;
			// Records are replayed oldest first. newValidToDate carries over between records, so a
			// record without OldData takes the previous record's new value as its old one.
			foreach (var auditHistoryData in consentLogs.OrderBy(a => a.Date))
			{
				var oldValidToDate = newValidToDate;
				if (auditHistoryData.OldData != null)
				{
					oldValidToDate = auditHistoryData.OldData?.ValidToDate;
				}

				if (auditHistoryData.NewData != null)
				{
					newValidToDate = auditHistoryData.NewData?.ValidToDate;
				}

				// A missing OldData falls back to the status carried from the previous record,
				// while a missing NewData resets the current status to NotSet.
				var oldStatus = auditHistoryData.OldData?.Status ?? currentStatus;
				currentStatus = auditHistoryData.NewData?.Status ?? ConsentStatus.NotSet;

				// The values are tracked before this skip, so the first kept record still sees the
				// state left by the skipped older ones.
				if (auditHistoryData.Date < minDate)
				{
					continue;
				}

				// On the first record at or after minDate, link events no newer than minDate get
				// the expiration that applied just before this change.
				if (!minDatePassed)
				{
					minDatePassed = true;
					foreach (var ev in events)
					{
						if (ev.Date <= minDate)
						{
							ev.ValidToDate = oldValidToDate;
						}
					}
				}

				switch (auditHistoryData.Operation)
				{
					case AuditHistoryOperations.Create:
						Log.Warn($"Create operations should not be included since they will be excluded by the minDate: {minDate} AuditHistoryId: {auditHistoryData.Id}");
						continue;

					case AuditHistoryOperations.Update:
						// A status change becomes one event. For example, Agreed to Disagreed
						// gives a ConsentReject event with State Disagreed and OldState Agreed.
						// OldState later steers the state backfill in PostProcessEvents.
						if (oldStatus != currentStatus)
						{
							AgreementHistoryEventType? eventType = null;
							switch (currentStatus)
							{
								case ConsentStatus.Agreed:
									eventType = AgreementHistoryEventType.ConsentApprove;
									break;
								case ConsentStatus.Disagreed:
									eventType = AgreementHistoryEventType.ConsentReject;
									break;
								case ConsentStatus.NotSet:
									eventType = AgreementHistoryEventType.Reset;
									Log.Warn($"Audit log indicates that Consent Status fell back to NotSet. AuditHistoryId {auditHistoryData.Id}");
									break;
								default:
									Log.Warn($"ConsentStatus {currentStatus} is not supported. AuditHistoryId: {auditHistoryData.Id}");
									break;
							}

							if (eventType.HasValue)
							{
								var ev = new AgreementHistoryEvent
								{
									Actor = await GetActorAsync(auditHistoryData),
									Date = auditHistoryData.Date,
									Description = auditHistoryData.Description,
									Type = eventType.Value,
									ValidToDate = newValidToDate,
									State = (AgreementState)currentStatus,
									OldState = (AgreementState)oldStatus
								};
								events.Add(ev);
							}
						}

						// An expiration event is added only when the date really moved. Both null,
						// or both set and less than a minute apart (for example 30 seconds), is
						// skipped. Null to set, or set to null, always counts as a change.
						if (!oldValidToDate.HasValue && !newValidToDate.HasValue
						    || oldValidToDate.HasValue && newValidToDate.HasValue && Math.Abs((oldValidToDate.Value - newValidToDate.Value).TotalMinutes) < 1d)
						{
							continue;
						}

						// One Update record can yield both a status event and this expiration
						// event, with the same date and actor.
						events.Add(new AgreementHistoryEvent
						{
							Actor = await GetActorAsync(auditHistoryData),
							Date = auditHistoryData.Date,
							Description = "Consent agreement expiration changed",
							Type = AgreementHistoryEventType.ExpirationChanged,
							ValidToDate = newValidToDate,
							OldValidToDate = oldValidToDate,
							State = (AgreementState)currentStatus
						});
						continue;

					case AuditHistoryOperations.Delete:
						// A deleted consent agreement is recorded as a Remove event with no
						// valid-to date and state Removed.
						events.Add(new AgreementHistoryEvent
						{
							Actor = await GetActorAsync(auditHistoryData),
							Date = auditHistoryData.Date,
							Description = auditHistoryData.Description,
							Type = AgreementHistoryEventType.Remove,
							ValidToDate = null,
							State = AgreementState.Removed
						});
						Log.Warn($"The agreement history operation {auditHistoryData.Operation} was not supported. AuditHistoryId: {auditHistoryData.Id}");
						continue;

					default:
						Log.Warn($"The agreement history operation {auditHistoryData.Operation} was not supported. AuditHistoryId: {auditHistoryData.Id}");
						continue;
				}
			}

			// maxEventDate is the removal cap computed above, so events after the link was removed
			// are dropped.
			events = PostProcessEvents(events, consentUserAgreement.ValidToDate, consentUserAgreement.Status.ToAgreementState(), maxEventDate);

			return events;
		}

		/// <summary>
		/// Builds the event timeline for one plain agreement on one media item. An unknown
		/// agreement id yields an empty list instead of an error.
		/// </summary>
		[HttpGet]
		[QuasaRoApiServiceRoute("assets", "agreementhistory/{mediaItemId}/{agreementId}/events")]
		public async Task<IList<AgreementHistoryEvent>> GetAgreementHistoryEventsAsync(int mediaItemId, int agreementId)
		{
			var agreement = AgreementService.GetById(agreementId);
			if (agreement == null)
			{
				Log.Warn($"Agreement with id {agreementId} was not found, ignoring");
				return new List<AgreementHistoryEvent>();
			}

			// currentState follows the last Create or Delete in returned log order. It stays
			// Agreed when there are no link records and becomes the starting state for
			// PostProcessEvents.
			var currentState = AgreementState.Agreed;

			// Collect history events from media item agreement audit history
			var agreementLogFilter = AuditHistoryRequest.Create<DbMediaItemAgreement>(mediaItemId, agreementId, 0);
			var agreementLogs = await AuditHistoryService.GetHistoryAsync<DbMediaItemAgreement>(agreementLogFilter);

			IList<AgreementHistoryEvent> events = new List<AgreementHistoryEvent>();

			// Same cutoff as for consent agreements: agreement audit records older than the first
			// link record are ignored.
			var minDate = DateTimeOffset.MinValue;
			if (agreementLogs.Any())
			{
				minDate = agreementLogs.Min(a => a.Date);
			}

			foreach (var agreementLog in agreementLogs)
			{
				AgreementHistoryEventType eventType;
				AgreementState eventState;

				// Link Create maps to Add with state Agreed and Delete to Remove with state
				// Removed. Updates and other operations are logged and produce no event.
				switch (agreementLog.Operation)
				{
					case AuditHistoryOperations.Create:
						eventType = AgreementHistoryEventType.Add;
						eventState = AgreementState.Agreed;
						currentState = AgreementState.Agreed;
						break;

					case AuditHistoryOperations.Update:
						Log.Warn($"Update of DbMediaItemAgreement is not supported. AuditDataId: {agreementLog.Id}");
						continue;

					case AuditHistoryOperations.Delete:
						eventType = AgreementHistoryEventType.Remove;
						eventState = AgreementState.Removed;
						currentState = AgreementState.Removed;
						break;

					default:
						Log.Warn($"Operation {agreementLog.Operation} is not supported for DbMediaItemAgreement. AuditDataId: {agreementLog.Id}");
						continue;
				}

				var ev = new AgreementHistoryEvent
				{
					Date = agreementLog.Date,
					Actor = await GetActorAsync(agreementLog),
					Type = eventType,
					State = eventState,
					Description = agreementLog.Description
				};
				events.Add(ev);
			}

			// Then from the agreement audit history
			var agreementHistoryRequest = AuditHistoryRequest.Create<DbAgreement>(agreementId);
			var agreementHistory = await AuditHistoryService.GetHistoryAsync<DbAgreement>(agreementHistoryRequest);

			var minDatePassed = false;
			DateTimeOffset? newValidToDate = null;
			// The same date-ordered replay as the consent variant, minus status tracking, because
			// an agreement has no consent status.
			foreach (var auditHistoryData in agreementHistory.OrderBy(a => a.Date))
			{
				var oldValidToDate = newValidToDate;
				if (auditHistoryData.OldData != null)
				{
					oldValidToDate = auditHistoryData.OldData?.ValidToDate;
				}

				if (auditHistoryData.NewData != null)
				{
					newValidToDate = auditHistoryData.NewData?.ValidToDate;
				}

				if (auditHistoryData.Date < minDate)
				{
					continue;
				}

				if (!minDatePassed)
				{
					minDatePassed = true;
					foreach (var ev in events)
					{
						if (ev.Date <= minDate)
						{
							ev.ValidToDate = oldValidToDate;
						}
					}
				}

				switch (auditHistoryData.Operation)
				{
					case AuditHistoryOperations.Create:
						Log.Warn($"Create operations should not be included since they will be excluded by the minDate: {minDate} AuditHistoryId: {auditHistoryData.Id}");
						continue;

					case AuditHistoryOperations.Update:
						// Updates that leave the valid-to date unset on both sides, or move it by
						// under a minute, produce no event.
						if (!oldValidToDate.HasValue && !newValidToDate.HasValue)
						{
							continue;
						}

						if (oldValidToDate.HasValue && newValidToDate.HasValue
						    && Math.Abs((oldValidToDate.Value - newValidToDate.Value).TotalMinutes) < 1d)
						{
							continue;
						}

						events.Add(new AgreementHistoryEvent
						{
							Actor = await GetActorAsync(auditHistoryData),
							Date = auditHistoryData.Date,
							Description = "Agreement expiration changed",
							Type = AgreementHistoryEventType.ExpirationChanged,
							ValidToDate = newValidToDate,
							OldValidToDate = oldValidToDate
						});
						continue;

					case AuditHistoryOperations.Delete:
						events.Add(new AgreementHistoryEvent
						{
							Actor = await GetActorAsync(auditHistoryData),
							Date = auditHistoryData.Date,
							Description = auditHistoryData.Description,
							Type = AgreementHistoryEventType.Remove,
							ValidToDate = null,
							State = AgreementState.Removed
						});
						Log.Warn($"The agreement history operation {auditHistoryData.Operation} was not supported. AuditHistoryId: {auditHistoryData.Id}");
						continue;
				}

				// This line runs only for operations other than Create, Update and Delete, because
				// each of those cases ends with continue.
				Log.Warn($"The agreement history operation {auditHistoryData.Operation} was not supported. AuditHistoryId: {auditHistoryData.Id}");
			}

			// No cap date is passed, so all events are kept, including those after a removal.
			events = PostProcessEvents(events, agreement.ValidToDate, currentState);
			return events;
		}

		/// <summary>
		///  Orders the events newest first, fills in expiration dates and states,
		///  adds expiration events and drops events after the max event date.
		///  </summary>
		private static IList<AgreementHistoryEvent> PostProcessEvents(IList<AgreementHistoryEvent> events, DateTimeOffset? currentValidToDate, AgreementState? currentState = null, DateTimeOffset? maxEventDate = null)
		{
			if (events == null || events.Count == 0)
			{
				return events;
			}

			// Sorting newest first lets the loop walk backward in time from the present valid-to
			// date and state.
			events = events.OrderByDescending(e => e.Date).ToList();

			var state = currentState;
			foreach (var ev in events)
			{
				// Walking past an ExpirationChanged event switches to its old date. If the expiry
				// moved from A to B, older events without their own date get A, and newer ones get
				// B.
				if (ev.Type == AgreementHistoryEventType.ExpirationChanged)
				{
					currentValidToDate = ev.OldValidToDate;
				}
				else if (!ev.ValidToDate.HasValue)
				{
					ev.ValidToDate = currentValidToDate;
				}

				// An event without a state takes the state of the next newer event. Removed is not
				// passed on to older events, and an event's OldState overrides what older events
				// inherit.
				if (!ev.State.HasValue)
				{
					ev.State = state;
				}
				else if (ev.State.Value != AgreementState.Removed)
				{
					state = ev.State.Value;
				}

				if (ev.OldState.HasValue)
				{
					state = ev.OldState.Value;
				}

				// An Agreed event dated after its own valid-to date is shown as AgreedButExpired.
				if ((ev.State == AgreementState.Agreed || ev.State == AgreementState.Agreed)
				    && ev.ValidToDate.HasValue && ev.Date > ev.ValidToDate.Value)
				{
					ev.State = AgreementState.AgreedButExpired;
				}
			}

			// The loop walks from the oldest event (the end of the list) to the newest. For the
			// newest event, nextDate is now. For example, an event on day 1 with valid-to day 5
			// and the next event on day 10 gets an Expired event dated day 5.
			for (int m = events.Count - 1; m >= 0; m--)
			{
				var ev = events[m];
				var nextDate = DateTimeOffset.Now;
				if (m > 0)
				{
					nextDate = events[m - 1].Date;
				}

				if (ev.ValidToDate.HasValue && ev.ValidToDate.Value >= ev.Date && ev.ValidToDate.Value < nextDate)
				{
					var expiredEvent = new AgreementHistoryEvent
					{
						Actor = Actor.SystemActor,
						Date = ev.ValidToDate.Value,
						State = AgreementState.AgreedButExpired,
						OldState = ev.State,
						Type = AgreementHistoryEventType.Expired,
						ValidToDate = ev.ValidToDate
					};
					// Inserting at m places the Expired event just before ev, which is newer in
					// descending order. ev shifts to m+1, and the next iteration (m-1) reaches the
					// original newer event, so the inserted item is never revisited.
					events.Insert(m, expiredEvent);
				}
			}

			// The cap is applied last, so Expired events inserted after the cap are also removed.
			if (maxEventDate.HasValue)
			{
				events = events.Where(e => e.Date <= maxEventDate.Value).ToList();
			}

			return events;
		}
		#endregion

		#region MediaItem History

		/// <summary>
		/// Returns one summary row per consent user and consent agreement pair, whether the pair is
		/// found in the media item's audit history or among its current links.
		/// </summary>
		[HttpGet]
		[QuasaRoApiServiceRoute("assets", "consentagreementhistory/{mediaItemId}")]
		public async Task<HttpResponseMessage> GetConsentAgreementHistoryAsync(int mediaItemId)
		{
			// Keys are compared with ConsentUserAgreementKeyComparer.Default, so the keys built
			// from audit data and the agreement objects returned by GetByMediaItemAsync can find
			// the same entry.
			var agreementHistoryData = new Dictionary<IConsentUserAgreementKey, ConsentAgreementHistoryData>(ConsentUserAgreementKeyComparer.Default);

			var request = AuditHistoryRequest.Create<MediaItemConsentUserAgreements>(mediaItemId);
			var history = await AuditHistoryService.GetHistoryAsync<MediaItemConsentUserAgreements>(request);
			foreach (var h in history)
			{
				var dbAgreement = h.OldData ?? h.NewData;

				if (dbAgreement != null)
				{
					var key = new SearchIndexableConsentUserAgreementKey(dbAgreement.ConsentUserId, dbAgreement.ConsentAgreementId);

					if (!agreementHistoryData.ContainsKey(key))
					{
						var data = new ConsentAgreementHistoryData
						{
							ConsentAgreementId = dbAgreement.ConsentAgreementId,
							ConsentUserId = dbAgreement.ConsentUserId
						};
						agreementHistoryData.Add(key, data);
					}
				}
			}

			// Currently linked agreements fill in the display fields. A link without audit records
			// is logged but still gets a row.
			var consentUserAgreements = await ConsentUserAgreementService.GetByMediaItemAsync(mediaItemId);
			foreach (var a in consentUserAgreements)
			{
				ConsentAgreementHistoryData data;
				if (agreementHistoryData.ContainsKey(a))
				{
					data = agreementHistoryData[a];
				}
				else
				{
					Log.Warn($"Missing audit history for ConsentUserAgreement {a.ConsentUserId}:{a.ConsentAgreementId}");

					data = new ConsentAgreementHistoryData
					{
						ConsentUserId = a.ConsentUserId,
						ConsentAgreementId = a.ConsentAgreementId
					};
					agreementHistoryData.Add(a, data);
				}

				data.Name = a.ConsentAgreementName;
				data.ConsentUserName = a.ConsentUserName;
				data.ValidToDate = a.ValidToDate;
				data.CurrentState = a.Status.ToAgreementState();
			}

			foreach (var key in agreementHistoryData.Keys)
			{
				var data = agreementHistoryData[key];

				// A row still without a name came only from audit history, so the pair is no
				// longer linked. It is loaded individually and marked Removed.
				if (data.Name == null)
				{
					var consentUserAgreement = ConsentUserAgreementService.Get(key);
					data.Name = consentUserAgreement.ConsentAgreementName;
					data.ConsentUserName = consentUserAgreement.ConsentUserName;
					data.ValidToDate = consentUserAgreement.ValidToDate;
					data.CurrentState = AgreementState.Removed;
				}
			}

			var result = agreementHistoryData.Values.ToList();

			result = PostProcessAgreementHistoryData(result);
			return Request.CreateResponse(System.Net.HttpStatusCode.OK, result);
		}

		/// <summary>
		/// Returns one summary row per plain agreement that is currently linked to the media item
		/// or appears in its link audit history.
		/// </summary>
		[HttpGet]
		[QuasaRoApiServiceRoute("assets", "agreementhistory/{mediaItemId}")]
		public async Task<HttpResponseMessage> GetAgreementHistoryAsync(int mediaItemId)
		{
			var agreementHistoryData = new Dictionary<int, AgreementHistoryData>();

			var request = AuditHistoryRequest.Create<DbMediaItemAgreement>(mediaItemId);
			var history = await AuditHistoryService.GetHistoryAsync<DbMediaItemAgreement>(request);

			// This starts as every agreement id from the link audit records. Ids matched to a
			// current agreement are removed below, leaving only agreements that are no longer
			// linked.
			var agreementsRemoved = history.Select(a => a.Key2).Where(a => a.HasValue).Cast<int>().Distinct().ToList();
			var mediaItemAgreements = AgreementService.Find(new AgreementQuery { MediaItemId = mediaItemId });

			foreach (var a in mediaItemAgreements)
			{
				var data = new AgreementHistoryData
				{
					Id = a.Id,
					Name = a.AgreementIdentifier,
					AgreementType = a.LegalBasis.ToAgreementType(),
					ValidToDate = a.ValidToDate,
					CurrentState = AgreementState.Agreed
				};

				if (agreementsRemoved.Contains(a.Id))
				{
					agreementsRemoved.Remove(a.Id);
				}
				else
				{
					Log.Warn($"Audit history does not contain an entry for id {a.Id}. Adding it anyway");
				}

				agreementHistoryData.Add(a.Id, data);
			}

			// Each leftover id becomes a Removed row. Ids the service no longer finds are logged
			// and left out.
			foreach (var agreementId in agreementsRemoved)
			{
				var agreement = AgreementService.GetById(agreementId);

				if (agreement != null)
				{
					var data = new AgreementHistoryData
					{
						Id = agreementId,
						Name = agreement.AgreementIdentifier,
						AgreementType = agreement.LegalBasis.ToAgreementType(),
						ValidToDate = agreement.ValidToDate,
						CurrentState = AgreementState.Removed
					};

					agreementHistoryData.Add(agreementId, data);
				}
				else
				{
					Log.Warn($"Agreement with id {agreementId} was not found, ignoring");
				}
			}

			var result = agreementHistoryData.Values.ToList();
			result = PostProcessAgreementHistoryData(result);

			return Request.CreateResponse(System.Net.HttpStatusCode.OK, result);
		}
		#endregion

		/// <summary>
		/// Consent rows are ordered by consent user name and then agreement name, and other rows by
		/// name alone. Each row's CurrentState is then adjusted against its ValidToDate. The as
		/// List&lt;T&gt; cast succeeds because that branch runs only when T is
		/// ConsentAgreementHistoryData.
		/// </summary>
		private static List<T> PostProcessAgreementHistoryData<T>(List<T> result) where T : AgreementHistoryDataBase
		{
			if (result is List<ConsentAgreementHistoryData> consentResult)
			{
				result = consentResult.OrderBy(h => h.ConsentUserName).ThenBy(h => h.Name).ToList() as List<T> ?? new List<T>();
			}
			else
			{
				result = result.OrderBy(h => h.Name).ToList();
			}

			foreach (var h in result)
			{
				h.CurrentState = h.CurrentState.AdjustByExpiration(h.ValidToDate);
			}

			return result;
		}

		/// <summary>
		/// Chooses who made an audited change, in this order: a consent user (name loaded from the
		/// service), then a username, otherwise the system actor.
		/// </summary>
		private async Task<Actor> GetActorAsync(IAuditHistoryData agreementHistory)
		{
			Actor actor;
			if (agreementHistory.ChangedByConsentUserId != null)
			{
				int consentUserId = agreementHistory.ChangedByConsentUserId.Value;
				var consentUserData = await ConsentUserService.GetAsync(consentUserId);
				actor = new Actor { Type = ActorType.ConsentUser, Name = $"{consentUserData.FirstName} {consentUserData.LastName}" };
			}
			else if (agreementHistory.ChangedByUsername != null)
			{
				actor = new Actor { Type = ActorType.User, Name = agreementHistory.ChangedByUsername };
			}
			else
			{
				actor = Actor.SystemActor;
			}

			return actor;
		}
	}
}
