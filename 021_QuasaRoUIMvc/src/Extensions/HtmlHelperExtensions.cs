/*
 * Provides HTML helpers for Razor views. They emit the anti-forgery token pair as a hidden field
 * for API calls and show an "error" query value on GET pages. They also expand markdown and render
 * radio lists that can use images. Panel writes the opening tags of a Bootstrap panel straight to
 * the view writer. It returns an MvcTagCloser whose disposal writes the matching end tags, so it
 * is meant for a using block around the panel body. RadioButtonItem supplies display texts that
 * fall back from Description to Alt to Text to Value.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Web.WebPages;
using QuasaRo.UI.Mvc.Util;

namespace QuasaRo.UI.Mvc.Extensions
{
    public static class HtmlHelperExtensions
    {
        /// <summary>
        /// Returns the request verification token string used with ApiController. This is used to validate the request.
        /// </summary>
        /// <returns>The header token value as a name/value pair. </returns>
        private static string TokenHeaderValue()
        {
            // Passing null as the old cookie token makes AntiForgery generate a fresh cookie
            // token; the result has the form cookieToken:formToken.
            string cookieToken, formToken;
            AntiForgery.GetTokens(null, out cookieToken, out formToken);
            return cookieToken + ":" + formToken;
        }

        public static IHtmlString ApiRequestVerificationToken(this HtmlHelper helper)
        {
            // Hidden field named __ApiRequestVerificationToken whose value is the colon-joined
            // token pair.
            return new MvcHtmlString("<input name=\"__ApiRequestVerificationToken\" type=\"hidden\" value=\"" + TokenHeaderValue() + "\" />");
        }

        /// <summary>
        /// Shows the "error" query value only on GET, HTML-encoded inside a
        /// validation-summary-errors div; e.g. a redirect to Error with error "pin_expired" shows
        /// that literal text. Otherwise it returns null, which renders nothing.
        /// </summary>
        public static IHtmlString GetErrorFromUrlOnGetRequest(this HtmlHelper html, HttpRequestBase request)
        {
            var error = request.QueryString["error"];
            if (request.HttpMethod == "GET" && !string.IsNullOrEmpty(error))
            {
                return html.Raw("<div class='validation-summary-errors'>" + HttpUtility.HtmlEncode(error) + "</div>");
            }
            return null;
        }

        /// <summary>
        /// Expands markdown formatting in text into html.
        /// Supports the following markdown:
        /// - [Link text](url) -> <a href="url">Link text</a>
        /// - Newlines -> <br />
        /// - {0} -> url { Inserts url at index corersponding to position in args.
        /// </summary>
        /// <param name="html"></param>
        /// <param name="text"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static IHtmlString ExpandMarkdown(this HtmlHelper html, string text, params object[] args)
        {
            // The translated result is emitted through Raw, so its markup is written without
            // encoding.
            var result = TranslateUtil.ExpandMarkdown(text, args);
            return html.Raw(result);
        }

        public static MvcHtmlString RadioButtonsFor<TModel, TProperty>(this HtmlHelper<TModel> htmlHelper,
                                                                   Expression<Func<TModel, TProperty>> expression,
                                                                   IList<RadioButtonItem> items)
        {
            // Builds the whole list as one string: one li with a label per item, inside a ul in a
            // radio-item-list div.
            var result = new StringBuilder("<div class=\"radio-item-list\"><ul>");

            foreach (var item in items)
            {
                result.AppendLine("<li><label>");
                // Without an image, the item is a visible radio followed by its Value as text.
                if (string.IsNullOrWhiteSpace(item.ImageUrl))
                {
                    var radioButton = htmlHelper.RadioButtonFor(expression, item.Value);
                    result.AppendLine(radioButton.ToHtmlString() + " " + item.Value);
                }
                else
                {
                    // In image mode the radio is hidden with display:none and sits inside the
                    // label, so clicking the image selects it; disabled items get no radio input
                    // at all.
                    if (!item.Disabled)
                    {
                        var radioButton = htmlHelper.RadioButtonFor(expression, item.Value, new { @style = "display:none" });
                        result.AppendLine(radioButton.ToHtmlString());
                    }

                    result.AppendLine("<div class=\"radio-item" + (item.Disabled ? " disabled" : "") + "\">");
                    if (item.Disabled)
                    {
                        result.AppendLine("<div class=\"disabled-icon\"></div>");
                    }
                    // Alt and title use the item's fallbacks, so an item with only Value set uses
                    // Value for both.
                    result.AppendLine("<img class=\"radio-img\" src=\"" + HttpUtility.HtmlEncode(item.ImageUrl) + "\" alt=\"" + HttpUtility.HtmlEncode(item.Alt) + "\" title=\"" + HttpUtility.HtmlEncode(item.Description) + "\"/>");
                    result.AppendLine("<div>" + HttpUtility.HtmlEncode(item.Text) + "</div>");
                }
                result.AppendLine("</label></li>");
            }

            result.AppendLine("</ul></div>");
            return new MvcHtmlString(result.ToString());
        }

        /// <summary>
        /// Adds the icon font's base class for a "glyphicon-" or "fa-" prefix, e.g. "fa-user" gives
        /// "fa fa-user"; other prefixes give null, and a null argument throws, which Panel avoids
        /// by checking first.
        /// </summary>
        public static string GetIconClass(string iconStyle)
        {
            string cssClass = null;

            if (iconStyle.StartsWith("glyphicon-"))
            {
                cssClass = "glyphicon " + iconStyle;
            }
            else if (iconStyle.StartsWith("fa-"))
            {
                cssClass = "fa " + iconStyle;
            }

            return cssClass;
        }

        /// <summary>
        /// columns must be 1 to 12 or the Cols lookup throws KeyNotFoundException; centering
        /// applies only for 1 to 10, as CenterOffset has no 11 or 12. E.g. columns 4 centered adds
        /// "col-lg-offset-4 col-md-offset-3 col-sm-offset-2 col-xs-offset-1".
        /// </summary>
        public static MvcTagCloser Panel(this HtmlHelper html, string title, int columns, string iconStyle = null, string color = "primary", bool center = false)
        {
            var wrapper = new TagBuilder("div");
            var wrapperClass = Cols[columns];
            string offset;
            if (center && CenterOffset.TryGetValue(columns, out offset))
            {
                wrapperClass = wrapperClass + " " + offset;
            }
            wrapper.Attributes.Add("class", wrapperClass);

            var panel = new TagBuilder("div");
            panel.Attributes.Add("class", "panel panel-" + color);

            var heading = new TagBuilder("div");
            heading.Attributes.Add("class", "panel-heading");
            // The title is set as inner HTML, so markup in it is rendered.
            heading.InnerHtml = title;
            if (!string.IsNullOrWhiteSpace(iconStyle))
            {
                var iconClass = GetIconClass(iconStyle);
                if (iconClass != null)
                {
                    heading.InnerHtml = "<span class=\"" + iconClass + "\" aria-hidden=\"true\"></span> " + heading.InnerHtml;
                }
            }

            var body = new TagBuilder("div");
            body.Attributes.Add("class", "panel-body");

            // Writes the wrapper, panel and body start tags plus the full heading; the closer gets
            // body, panel, wrapper so end tags come innermost first.
            html.ViewContext.Writer.Write(wrapper.ToString(TagRenderMode.StartTag));
            html.ViewContext.Writer.Write(panel.ToString(TagRenderMode.StartTag));
            html.ViewContext.Writer.Write(heading.ToString());
            html.ViewContext.Writer.Write(body.ToString(TagRenderMode.StartTag));

            return new MvcTagCloser(html.ViewContext, body, panel, wrapper);
        }

        /// <summary>
        /// Widths on the 12-column grid per requested size; narrower breakpoints get wider spans,
        /// e.g. 4 is lg 4, md 6, sm 8, xs 10.
        /// </summary>
        private static readonly IDictionary<int, string> Cols = new Dictionary<int, string>
        {
            { 1, "col-lg-1 col-md-2 col-sm-2 col-xs-3" },
            { 2, "col-lg-2 col-md-3 col-sm-4 col-xs-5" },
            { 3, "col-lg-3 col-md-5 col-sm-6 col-xs-7" },
            { 4, "col-lg-4 col-md-6 col-sm-8 col-xs-10" },
            { 5, "col-lg-5 col-md-8 col-sm-10 col-xs-12" },
            { 6, "col-lg-6 col-md-10 col-sm-12" },
            { 7, "col-lg-7 col-md-11 col-sm-12" },
            { 8, "col-lg-8 col-md-12" },
            { 9, "col-lg-9 col-md-12" },
            { 10, "col-lg-10 col-md-12" },
            { 11, "col-lg-11 col-md-12" },
            { 12, "col-lg-12" }
        };

        /// <summary>
        /// Each offset is (12 − width) / 2 rounded down per breakpoint, e.g. width 1 at xs spans 3,
        /// so (12 − 3) / 2 gives offset 4.
        /// </summary>
        private static readonly IDictionary<int, string> CenterOffset = new Dictionary<int, string>
        {
            { 1, "col-lg-offset-5 col-md-offset-5 col-sm-offset-5 col-xs-offset-4" },
            { 2, "col-lg-offset-5 col-md-offset-4 col-sm-offset-4 col-xs-offset-3" },
            { 3, "col-lg-offset-4 col-md-offset-3 col-sm-offset-3 col-xs-offset-2" },
            { 4, "col-lg-offset-4 col-md-offset-3 col-sm-offset-2 col-xs-offset-1" },
            { 5, "col-lg-offset-3 col-md-offset-2 col-sm-offset-1 col-xs-offset-0" },
            { 6, "col-lg-offset-3 col-md-offset-1 col-sm-offset-0" },
            { 7, "col-lg-offset-2 col-md-offset-0" },
            { 8, "col-lg-offset-2 col-md-offset-0" },
            { 9, "col-lg-offset-1 col-md-offset-0" },
            { 10, "col-lg-offset-1 col-md-offset-0" }
        };
    }

    /// <summary>
    /// Blank or whitespace-only texts count as unset, so with only Value "A" set, Text, Alt and
    /// Description all return "A".
    /// </summary>
    public class RadioButtonItem
    {
        public string Value { get; set; }
        private string _text;
        public string Text
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_text) ? _text : Value;
            }
            set { _text = value; }
        }

        private string _alt;
        public string Alt
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_alt) ? _alt : Text;
            }
            set { _alt = value; }
        }

        private string _description;
        public string Description
        {
            get
            {
                return !string.IsNullOrWhiteSpace(_description) ? _description : Alt;
            }
            set { _description = value; }
        }

        public string ImageUrl { get; set; }
        public bool Disabled { get; set; }
    }

    /// <summary>
    /// Writes the stored end tags to the view writer in constructor order when disposed.
    /// </summary>
    public class MvcTagCloser : IDisposable
    {
        private readonly TagBuilder[] _closingTags;

        public MvcTagCloser(ViewContext viewContext, params TagBuilder[] closingTags)
        {
            _viewContext = viewContext;
            _closingTags = closingTags;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes later Dispose calls write nothing more, so end tags appear once.
            if (_disposed) return;
            _disposed = true;

            foreach (var tag in _closingTags)
            {
                _viewContext.Writer.Write(tag.ToString(TagRenderMode.EndTag));
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is suppressed.
            GC.SuppressFinalize(this);
        }

        ~MvcTagCloser()
        {
            Dispose(false);
        }

        private readonly ViewContext _viewContext;
        private bool _disposed;
    }
}
