/*
 * One dated data entry attached to a published media content reference. ToPublishDetails copies
 * only Id, Date and Data, leaving out the reference id and the navigation object.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbPublishDetails : IItem<int>
{
	public int Id { get; set; }

	public string PublishedMediaContentReferenceId { get; set; }

	public string Data { get; set; }

	public DateTime Date { get; set; }

	public DbPublishedMediaContentReference PublishedMediaContentReference { get; set; }

	public PublishDetails ToPublishDetails()
	{
		PublishDetails publishDetails = new PublishDetails();
		publishDetails.Id = Id;
		publishDetails.Date = Date;
		publishDetails.Data = Data;
		return publishDetails;
	}
}
