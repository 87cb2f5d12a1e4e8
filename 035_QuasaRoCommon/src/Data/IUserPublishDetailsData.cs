/*
 * Four settable strings holding publish details: text, URL, group id and user.
 */
namespace QuasaRo.Common.Data
{
	public interface IUserPublishDetailsData
	{
		string Text { get; set; }
		string Url { get; set; }
		string GroupId { get; set; }

		string User { get; set; }
	}
}
