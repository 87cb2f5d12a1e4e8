/*
 * Declares a serializable two-value display enum and a text, URL and group interface, both marked
 * obsolete.
 */
using System;

namespace QuasaRo.Common.Data
{
	[Serializable]
	[Obsolete("Not used any more")]
	public enum ContentDisplayTypes 
	{
		Default,
		ContainsPlayer
	}

	[Obsolete("Use IUserPublishDetailsData instead")]
	public interface IPublishDetailsData
	{
		string Text { get; set; }
		string Url { get; set; }
		string GroupId { get; set; }
	}


}
