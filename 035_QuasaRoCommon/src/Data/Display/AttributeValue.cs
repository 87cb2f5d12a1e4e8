/*
 * Holds the settings for one HTML attribute: its text value, an optional bind name that lets a
 * BindContext replace that value, and flags for boolean rendering, required and render-when-empty.
 * HtmlElement reads these when it writes markup.
 */
using QuasaRo.Common.Extensions;
using System;

namespace QuasaRo.Common.Data.Display
{
	[Serializable]
	public class AttributeValue : ICloneable
	{
		public bool BooleanAttribute { get; set; }

		public string DefaultValue;
		public AttributeBindName BindValue;
		public bool Required;
		public bool DisplayIfEmpty;

		
		public AttributeValue() { }

		/// <summary>
		/// BooleanAttribute is not a parameter here and stays false.
		/// </summary>
		public AttributeValue(AttributeBindName bindValue, string defaultValue = null, bool required = false, bool displayIfEmpty = false)
		{
			DefaultValue = defaultValue;
			BindValue = bindValue;
			Required = required;
			DisplayIfEmpty = displayIfEmpty;
		}

		public AttributeValue(AttributeValue attributeValue)
		{
			if (attributeValue == null)
				throw new ArgumentNullException("attributeValue");

			this.DefaultValue = attributeValue.DefaultValue;
			this.BindValue = attributeValue.BindValue;
			this.Required = attributeValue.Required;
			this.DisplayIfEmpty = attributeValue.DisplayIfEmpty;
			this.BooleanAttribute = attributeValue.BooleanAttribute;
		}

		public object Clone()
		{
			return new AttributeValue(this);
		}
	}
}
