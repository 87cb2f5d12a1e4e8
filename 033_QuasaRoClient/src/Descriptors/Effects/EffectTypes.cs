/*
 * Flag enum of effect kinds: None is 0, and both flags together give 3.
 */
using System;

namespace QuasaRo.Client.Descriptors.Effects
{
    [Flags]
    public enum EffectTypes
    {
        None = 0,

        EditorialEffects = 1,

        SettingsEffects = 2
    }
}
