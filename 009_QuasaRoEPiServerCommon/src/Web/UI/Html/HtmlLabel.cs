/*
 * Renders a label element with fixed text whose for attribute points at another control.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace QuasaRo.EPiServer.Common.Web.UI.Html
{
	public sealed class HtmlLabel : HtmlGenericControl
	{
		public HtmlLabel(string text)
			: base("label")
		{
			InnerText = text;
		}

		public Control AssociatedControl { get; set; }

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			// Read at pre-render, after the associated control sits in the tree, so ClientID
			// reflects its naming container; with none set, no for attribute is written.
			if (AssociatedControl != null)
				Attributes.Add("for", AssociatedControl.ClientID);
		}
	}
}
