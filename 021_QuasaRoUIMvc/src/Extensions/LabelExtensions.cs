/*
 * Adds Label and LabelFor overloads that take a Razor template rendered after the label text. Both
 * resolve model metadata and a field name, then share LabelHelper to build one label tag.
 * LabelHelper picks the label text through a fallback chain, returns an empty result if none is
 * found and points the for attribute at the field's sanitized full id.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Extensions
{
    public static class LabelExtensions
    {
        /// <summary>
        /// Metadata is looked up from the string expression against the current ViewData.
        /// </summary>
        public static MvcHtmlString Label(this HtmlHelper html, string expression, string labelText, System.Func<dynamic, System.Web.WebPages.HelperResult> template, object htmlAttributes)
        {
            return LabelHelper(
                html,
                ModelMetadata.FromStringExpression(expression, html.ViewData),
                expression,
                labelText,
                template,
                HtmlHelper.AnonymousObjectToHtmlAttributes(htmlAttributes)
            );
        }

        /// <summary>
        /// The field name is the lambda's text, e.g. m =&gt; m.Address.City gives "Address.City".
        /// </summary>
        public static MvcHtmlString LabelFor<TModel, TValue>(
                        this HtmlHelper<TModel> html,
                        Expression<System.Func<TModel, TValue>> expression,
                        string labelText,
                        System.Func<dynamic, System.Web.WebPages.HelperResult> template,
                        object htmlAttributes)
        {
            return LabelHelper(
                html,
                ModelMetadata.FromLambdaExpression(expression, html.ViewData),
                ExpressionHelper.GetExpressionText(expression),
                labelText,
                template,
                HtmlHelper.AnonymousObjectToHtmlAttributes(htmlAttributes)
            );
        }

        internal static MvcHtmlString LabelHelper(HtmlHelper html,
                                                  ModelMetadata metadata,
                                                  string htmlFieldName,
                                                  string labelText,
                                                  System.Func<dynamic, System.Web.WebPages.HelperResult> template,
                                                  System.Collections.Generic.IDictionary<string, object> htmlAttributes)
        {
            // Fallback order is explicit text, display name, property name, then the last dotted
            // segment, e.g. "City" from "Address.City"; an empty labelText is not null and yields
            // an empty result.
            var resolvedLabelText = labelText ?? metadata.DisplayName ?? metadata.PropertyName
                ?? htmlFieldName.Split('.').Last();
            if (string.IsNullOrEmpty(resolvedLabelText))
            {
                return MvcHtmlString.Empty;
            }

            var tag = new TagBuilder("label");
            // Caller attributes are merged first; a "for" key among them makes the Attributes.Add
            // below throw for a duplicate key.
            tag.MergeAttributes(htmlAttributes);
            // The full name includes the template prefix and is sanitized for use as an id, so
            // "Address.City" becomes "Address_City" by default.
            tag.Attributes.Add("for", TagBuilder.CreateSanitizedId(html.ViewContext.ViewData.TemplateInfo.GetFullHtmlFieldName(htmlFieldName)));

            if (template != null)
            {
                // The template runs with a null argument, and the label text is inserted here
                // without encoding, unlike SetInnerText.
                tag.InnerHtml = string.Format("{0} {1}", resolvedLabelText, template(null).ToHtmlString());
            }
            else
            {
                tag.SetInnerText(resolvedLabelText);
            }

            return MvcHtmlString.Create(tag.ToString());
        }
    }
}
