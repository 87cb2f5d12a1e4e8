/*
 * Serializable set of bindable attribute names, where None is declared first and so is the zero
 * default.
 */
using System;

namespace QuasaRo.Common.Data.Display
{
    [Serializable]
    public enum AttributeBindName
    {
        None,
        Title,
        AlternateText,
        Url,
        Width,
        Height,
        Name,
        Poster,
        Id
    }
}
