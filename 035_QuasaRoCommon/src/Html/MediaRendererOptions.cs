/*
 * Serializable holder for a dynamic flag, a class name and a renderer id, each marked obsolete in
 * favour of RenderContext settings.
 */
using System;
using QuasaRo.Common.Html;
// ReSharper disable UnusedMember.Global

namespace QuasaRo.Common.Html
{
    [Serializable]
    [Obsolete("Use RenderContext.Set(ContextKey,value) instead of using the options class")]
    public class MediaRendererOptions
    {
        [Obsolete("Use RenderContext.Set(ContextKey.Dynamic) instead")]
        public bool Dynamic { get; set; }

        [Obsolete("Use RenderContext.Set(ContextKey.Class,value) instead")]
        public string ClassName { get; set; }

        [Obsolete("Use RenderContext.RendererId instead")]
        public string RendererId { get; set; }
    }
}
