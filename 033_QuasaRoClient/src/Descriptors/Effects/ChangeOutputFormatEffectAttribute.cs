/*
 * Property attribute whose CreateEffect yields a ChangeOutputFormatEffect carrying ContentType.
 * Several may decorate one property, and they are ordered by SortOrder.
 */
using System;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Client.Descriptors.Effects
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ChangeOutputFormatEffectAttribute : EffectAttribute
    {
        public string ContentType { get; set; }

        /// <summary>
        /// Leaves ContentType null unless it is given as a named argument.
        /// </summary>
        public ChangeOutputFormatEffectAttribute(int sortOrder = 1) : base(sortOrder)
        {
        }

        public ChangeOutputFormatEffectAttribute(string contentType, int sortOrder = 1) : this(sortOrder)
        {
            ContentType = contentType;
        }

        public override Effect CreateEffect()
        {
            return new ChangeOutputFormatEffect(ContentType);
        }
    }
}
