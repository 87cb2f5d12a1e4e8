/*
 * Base for mappings that tie a reflected property to the value that populates it.
 */
using System.Reflection;

namespace QuasaRo.Client.Descriptors
{
	public abstract class PropertyMapping
	{
		public PropertyInfo Property { get; set; }
	}
}
