/*
 * Copies the common global HTML attributes from a RenderContext onto a tag, including every
 * context key that starts with data-. The renderers call it before adding their own attributes.
 */
namespace QuasaRo.Common.Html
{
    using System.Linq;

    public static class HtmlTagWriterExtensions
    {
        public static void SetStandardAttributes(this HtmlTagWriter w, RenderContext context)
        {
            // ScaleToFit and ScaleToFill add a CSS class that is written back into the context's
            // Class, so later reads of Class, and the class attribute below, include it. Example:
            // Class "player" with ScaleToFit becomes "player embed-scale-to-fit"; with no Class it
            // is just "embed-scale-to-fit".
            var resizeMode = context.Get(ContextKey.EmbedResizeMode, EmbedResizeMode.Default);
            var resizeModeClass = resizeMode switch
            {
                EmbedResizeMode.ScaleToFit => "embed-scale-to-fit",
                EmbedResizeMode.ScaleToFill => "embed-scale-to-fill",
                _ => null
            };

            if (resizeModeClass is not null)
            {
                var cls = context.Get(ContextKey.Class);
                if (!string.IsNullOrWhiteSpace(cls))
                {
                    cls += " ";
                }

                cls += resizeModeClass;
                context.Set(ContextKey.Class, cls);
            }

            w.SetIfExists("id", context.Get(ContextKey.Id));
            w.SetIfExists("class", context.Get(ContextKey.Class));
            w.SetIfExists("style", context.Get(ContextKey.Style));
            w.SetIfExists("accesskey", context.Get(ContextKey.AccessKey));
            w.SetIfExists("autocapitalize", context.Get(ContextKey.AutoCapitalize));
            // autofocus and hidden are boolean: true gives a bare attribute and false removes it.
            w.SetAttribute("autofocus", context.Get(ContextKey.AutoFocus, false));
            w.SetIfExists("contenteditable", context.Get(ContextKey.ContentEditable));
            w.SetIfExists("dir", context.Get(ContextKey.Dir));
            w.SetIfExists("draggable", context.Get(ContextKey.Draggable));
            w.SetIfExists("enterkeyhint", context.Get(ContextKey.EnterKeyHint));
            w.SetAttribute("hidden", context.Get(ContextKey.Hidden, false));
            w.SetIfExists("inputmode", context.Get(ContextKey.InputMode));
            w.SetIfExists("is", context.Get(ContextKey.Is));
            w.SetIfExists("lang", context.Get(ContextKey.Lang));
            w.SetIfExists("spellcheck", context.Get(ContextKey.SpellCheck));
            w.SetIfExists("tabindex", context.Get(ContextKey.TabIndex));
            w.SetIfExists("title", context.Get(ContextKey.Title));
            w.SetIfExists("translate", context.Get(ContextKey.Translate));

            // data- keys match case-insensitively and are copied through SetAttribute, so they are
            // written even when their value is empty.
            foreach (var key in context.Keys.Where(k => k.StartsWith("data-", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                var value = context.Get(key);
                w.SetAttribute(key, value);
            }
        }
    }
}
