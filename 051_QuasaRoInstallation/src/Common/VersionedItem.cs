/*
 * Pairs a named item with an optional installed version for display.
 */
using System;

namespace QuasaRo.Installation.Common
{
	public class VersionedItem
	{
		public string Name { get; set; }
		public virtual Version Version { get; set; }
		public object Item { get; set; }

		public override string ToString()
		{
			if (Version != null)
			{
				// The name is left-aligned and padded to 25 characters so that the version text
				// lines up.
				return String.Format("{0,-25} (Installed version: {1})", Name, Version);
			}
			else
			{
				return String.Format("{0}", Name);
			}
		}
	}
}
