/*
 * Maps a publishing source id to its text identifier.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbPublishingSource
{
	public int PublishingSourceId { get; set; }

	public string Identifier { get; set; }
}
