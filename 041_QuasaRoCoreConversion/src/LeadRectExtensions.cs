/*
 * Converts System.Drawing rectangles and points to and from their Leadtools equivalents by copying
 * each coordinate and size field.
 */
using System.Drawing;
using Leadtools;

namespace QuasaRo.Core.Conversion
{
	public static class LeadRectExtensions
	{
		public static Rectangle ToRectangle(this LeadRect r)
		{
			return new Rectangle(r.X, r.Y, r.Width, r.Height);
		}

		public static LeadRect ToLeadRect(this Rectangle r)
		{
			return new LeadRect(r.X, r.Y, r.Width, r.Height);
		}

		public static LeadPoint ToLeadPoint(this Point p)
		{
			return new LeadPoint(p.X, p.Y);
		}
	}
}
