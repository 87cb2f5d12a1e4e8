/*
 * Rewrites each consent user's Info JSON from an older shape into the current ConsentUserInfo
 * shape. ConsentUserInfoV1ToV2 deserializes the old fields and maps them across, deriving the
 * invite date and the invite count from reminder data when needed. The patch then re-serializes
 * the result and saves only if at least one stored value changed.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.DataAccess.DataPatches
{
	/// <summary>
	/// Reads the old Info JSON, whose property names are camel-cased.
	/// </summary>
	[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
	class ConsentUserInfoV1ToV2
	{

		public DateTimeOffset? LastEmailSent { get; set; }

		public DateTimeOffset? LastConsentReminderSent { get; set; }

		public int NoOfRemindersSent { get; set; }

		public DateTimeOffset? LastConsentInviteSent { get; set; }

		public int NoOfInvitesSent { get; set; }

		public string LastEmailErrorMessage { get; set; }

		public DateTimeOffset? LastLogin { get; set; }

		public int NoOfEmailErrors { get; set; }

		public DateTimeOffset? LastEmailErrorDate { get; set; }

		public ConsentUserInfo ToConsentUserInfo()
		{
			var result = new ConsentUserInfo
			{
				LastLogin = LastLogin,
				LastEmailErrorDate = LastEmailErrorDate,
				LastEmailErrorMessage = LastEmailErrorMessage,
				NoOfEmailErrors = NoOfEmailErrors,
				LastConsentInviteSent = LastConsentInviteSent,
				NoOfInvitesSent = NoOfInvitesSent
			};
			// When no invite date is stored, the last reminder date is used, and failing that the
			// last email date.
			if (!result.LastConsentInviteSent.HasValue)
				result.LastConsentInviteSent = LastConsentReminderSent ?? LastEmailSent;
			// For example, 0 invites and 2 reminders give 3 invites. A stored non-zero invite
			// count is kept as it is.
			if (NoOfInvitesSent == 0 && NoOfRemindersSent > 0)
				result.NoOfInvitesSent = NoOfRemindersSent + 1; // +1 as no of invites includes first invite
			return result;
		}

		public static ConsentUserInfoV1ToV2 Parse(string json)
		{
			// When deserialization yields null, an all-default object is used so that
			// ToConsentUserInfo still has something to map.
			return QuasaRo.Common.Serialization.JsonConverter.Default.Deserialize<ConsentUserInfoV1ToV2>(json) ?? new ConsentUserInfoV1ToV2();
		}
	}

	class FixConsentInfoDataPatch : IDataPatch
	{
		public int Version
		{
			get { return 85; }
		}

		public void Apply(IDataPatchLogger logger)
		{
			using var ctx = IVContext.CreateContext();
			var allUserAgreements = ctx.ConsentUsers.ToList();
			int noOfChanges = 0;
			foreach (var ua in allUserAgreements)
			{
				var oldJson = ua.Info;
				var converted = ConsentUserInfoV1ToV2.Parse(oldJson);
				var newJson = converted.ToConsentUserInfo().ToJson();
				// Comparing the serialized text means rows whose output is identical to what is
				// stored are neither changed nor counted.
				if (newJson != oldJson)
				{
					ua.Info = newJson;
					noOfChanges++;
				}
			}
			if (noOfChanges > 0)
			{
				logger.Log($"Updated {noOfChanges} consent user info fields");
				// The changed Info values are picked up by the context's change tracking and
				// written in a single SaveChanges.
				ctx.SaveChanges();
			}
			else
				logger.Log($"Updated 0 consent user info fields");
		}
	}
}
