/*
 * Marks a media property with the effect types to ignore; the descriptor factory copies them into
 * the mapping's IgnoredEffects.
 */
using System;

namespace QuasaRo.Client.Descriptors.Effects
{
	[AttributeUsage(AttributeTargets.Property)]
	public class IgnoreEffectsAttribute : Attribute
	{
		public EffectTypes EffectTypes { get; set; }

		public IgnoreEffectsAttribute(EffectTypes effectTypes)
		{
			EffectTypes = effectTypes;
		}
	}
}
