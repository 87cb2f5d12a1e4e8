/*
 * Records one audited change: when it happened, on which table and keys, the operation, who made
 * it and from which IP, and the data before and after as JSON text. The extension methods are the
 * way in and out of that JSON. SetOldData and SetNewData serialize an object with the default
 * JsonConverter, and GetOldData and GetNewData read it back as a chosen type. ToAuditHistory uses
 * both getters to build a typed AuditHistoryData.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.Extensions;

namespace QuasaRo.Core.Common.DbEntities
{
	[Serializable]
	public class DbAuditHistory : IItem<int>
	{
		public int Id { get; set; }
		public DateTimeOffset Date { get; set; }
		public string Table { get; set; }
		public AuditHistoryOperations Operation { get; set; }
		public string Description { get; set; }

		public int Key1 { get; set; }
		public int? Key2 { get; set; }

		/// <summary>
		/// Username that did the audited change.
		/// </summary>
		public string ChangedByUsername { get; set; }
		public int? ChangedByConsentUserId { get; set; }
		/// <summary>
		/// Ip address that did the audited change.
		/// </summary>
		public string ChangedByIp { get; set; }
		

		/// <summary>
		/// Json representation of the old data.
		/// </summary>
		public string OldData { get; set; }

		/// <summary>
		/// Json representation of the new data.
		/// </summary>
		public string NewData { get; set; }

		/// <summary>
		/// Old and new data are both deserialized as the same T, so the caller must pass the type
		/// the change was stored as; a blank or null JSON string yields null for that side.
		/// </summary>
		public AuditHistoryData<T> ToAuditHistory<T>() where T : class
		{
			return new AuditHistoryData<T>
			{
				ChangedByConsentUserId = ChangedByConsentUserId,
				ChangedByIp = ChangedByIp,
				OldData = this.GetOldData<T>(),
				NewData = this.GetNewData<T>(),
				ChangedByUsername = ChangedByUsername,
				Date = Date,
				Table = Table,
				Operation = Operation,
				Description = Description,
				Key1 = Key1,
				Key2 = Key2,
				Id = Id
			};
		}
	}

    public static class DbAuditHistoryExtensions
    {
		public static void SetNewData(this DbAuditHistory audit, object newData)
		{
			audit.NewData = FormatData(newData);
		}

		public static void SetOldData(this DbAuditHistory audit, object oldData)
		{
			audit.OldData = FormatData(oldData);
		}

		/// <summary>
		/// A null object is stored as null, not as serialized text, which GetData later reads back
		/// as null.
		/// </summary>
		private static string FormatData(object data)
        {
            return data != null ? JsonConverter.Default.Serialize(data) : null;
        }

		
		/// <summary>
		/// Null, empty or whitespace-only text counts as no data and returns null without reaching
		/// the deserializer.
		/// </summary>
		private static T GetData<T>(string data) where T : class
		{
			return !string.IsNullOrWhiteSpace(data) ? JsonConverter.Default.Deserialize<T>(data) : null;
		}

		public static T GetNewData<T>(this DbAuditHistory audit) where T : class
		{
			return GetData<T>(audit.NewData);
		}

		public static T GetOldData<T>(this DbAuditHistory audit) where T : class
		{
			return GetData<T>(audit.OldData);
		}
	}
}
