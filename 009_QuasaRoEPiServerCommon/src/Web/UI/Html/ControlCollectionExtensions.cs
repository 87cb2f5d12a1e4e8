/*
 * Wraps the given controls, in order, in a new div, appends that div to the collection and returns
 * it; with no controls the div is empty.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace QuasaRo.EPiServer.Common.Web.UI.Html
{
	public static class ControlCollectionExtensions
	{
		public static HtmlGenericControl AddDiv(this ControlCollection col, params Control[] controls)
		{
			var div = new HtmlGenericControl("div");
			foreach (Control ctrl in controls)
				div.Controls.Add(ctrl);

			col.Add(div);
			return div;
		}
	}
}
