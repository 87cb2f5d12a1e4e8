/*
 * Records one publication of a media content reference to a publishing source. It holds the media
 * both as JSON text and as a deserialized Media object. Setting one form clears the other, and
 * each getter rebuilds its form from whichever one is present. Conversion methods produce
 * PublishInformation and PublishedMediaContentReference objects from the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbPublishedMediaContentReference
{
	private DbMediaContentReference _mediaContentReference;

	private string _mediaInformation;

	private Media _media;

	public string PublishedMediaContentReferenceId { get; set; }

	public string MediaContentReferenceId { get; set; }

	public DbMediaContentReference MediaContentReference
	{
		get
		{
			return _mediaContentReference;
		}
		// Keeps MediaContentReferenceId in line with the navigation object, and clears it when
		// null is assigned.
		set
		{
			_mediaContentReference = value;
			MediaContentReferenceId = value?.MediaContentReferenceId;
		}
	}

	public int PublishingSourceId { get; set; }

	public string PublishingSourceIdentifier { get; set; }

	public DbPublishingSource PublishingSource { get; set; }

	public string MediaInformation
	{
		get
		{
			if (_media != null)
			{
				// While a Media object is held, every read re-serializes it, so changes made to
				// that object after assignment show up in the JSON.
				_mediaInformation = JsonConverter.DefaultBaseClass.Serialize(_media);
			}
			return _mediaInformation;
		}
		set
		{
			// Assigning the same text keeps the cached Media. Different text drops it, so the next
			// Media read deserializes the new JSON.
			if (_mediaInformation != value)
			{
				_mediaInformation = value;
				_media = null;
			}
		}
	}

	public string RedirectTo { get; set; }

	public Media Media
	{
		get
		{
			// Deserialized once and then cached until MediaInformation is changed.
			if (_media == null && !string.IsNullOrEmpty(MediaInformation))
			{
				_media = JsonConverter.DefaultBaseClass.Deserialize<Media>(MediaInformation);
			}
			return _media;
		}
		set
		{
			_media = value;
			// Clearing the text makes MediaInformation take its value from this object on the next
			// read.
			_mediaInformation = null;
		}
	}

	public IList<DbPublishDetails> PublishDetails { get; set; }

	public DbPublishedMediaContentReference()
	{
	}

	public DbPublishedMediaContentReference(DbMediaContentReference mediaContentReference, int publishingSourceId, string publishDetails)
	{
		// A null reference throws ArgumentNullException.
		MediaContentReference = mediaContentReference ?? throw new ArgumentNullException("mediaContentReference");
		MediaContentReferenceId = mediaContentReference.MediaContentReferenceId;
		PublishingSourceId = publishingSourceId;
		// Blank detail text creates no PublishDetails list, so the property stays null. Otherwise
		// a single entry is created, stamped with the current UTC time.
		if (!string.IsNullOrWhiteSpace(publishDetails))
		{
			PublishDetails = new List<DbPublishDetails>
			{
				new DbPublishDetails
				{
					Data = publishDetails,
					Date = DateTime.UtcNow
				}
			};
		}
	}

	public PublishInformation ToPublishInformation(bool includeDetailsAndMedia = false)
	{
		PublishInformation publishInformation = new PublishInformation
		{
			PublishingSourceId = PublishingSourceId,
			PublishingSourceIdentifier = PublishingSourceIdentifier
		};
		if (includeDetailsAndMedia)
		{
			// When this record has no media of its own, the referenced content's media is used.
			// That requires MediaContentReference to be loaded in this case.
			publishInformation.Media = Media ?? MediaContentReference.Media;
			// Null or empty details leave the output's PublishDetails unset.
			if (PublishDetails?.Count > 0)
			{
				publishInformation.PublishDetails = PublishDetails.Select((DbPublishDetails d) => d.ToPublishDetails()).ToList();
			}
		}
		return publishInformation;
	}

	public PublishedMediaContentReference ToPublishedMediaContentReference()
	{
		PublishedMediaContentReference publishedMediaContentReference = new PublishedMediaContentReference();
		publishedMediaContentReference.MediaContentReferenceId = MediaContentReferenceId;
		// Read through the property, so a held Media object is serialized fresh here.
		publishedMediaContentReference.MediaInformation = MediaInformation;
		publishedMediaContentReference.PublishedMediaContentReferenceId = PublishedMediaContentReferenceId;
		publishedMediaContentReference.PublishingSourceId = PublishingSourceId;
		publishedMediaContentReference.PublishingSourceIdentifier = PublishingSourceIdentifier;
		return publishedMediaContentReference;
	}
}
