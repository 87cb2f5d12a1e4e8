/*
 * Base for property attributes that each turn into one Effect through CreateEffect. SortOrder, 1
 * unless given, sets the order in which the descriptor factory adds effects to a format.
 */
using System;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Client.Descriptors.Effects
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public abstract class EffectAttribute : Attribute
    {
        public abstract Effect CreateEffect();

        public int SortOrder { get; set; }

        protected EffectAttribute()
        {
            SortOrder = 1;
        }

        protected EffectAttribute(int sortOrder)
        {
            SortOrder = sortOrder;
        }
    }
}
