/*
 * Provides an abstract base for page property controls in which editors pick a media item. The
 * picked item is kept as text in a hidden form field and rendered as HTML, and its thumbnails are
 * sized to the property's target size. In edit mode the control builds a table with two hidden
 * fields and a validation cell, and derived classes fill the row and convert between the typed
 * value and the field text through DataToString and StringToData. ApplyEditChanges parses the
 * posted field back into the property, and OnPreRender re-renders thumbnails from whichever value
 * is current. Target size comes lazily from pixel attributes on the view, else from the property's
 * model setting, and errors are logged and may replace the control's output with a message.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using log4net;

using EPiServer.Core;
using EPiServer.Web.PropertyControls;
using EPiServer.Web.WebControls;

using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.License;
using QuasaRo.Common.Services;
using QuasaRo.Client;
using QuasaRo.Client.Query;
using QuasaRo.EPiServer.Common;
using QuasaRo.Common.Lib.Drawing;

namespace QuasaRo.EPiServer
{
    /// <summary>
    /// T must be a reference type with a parameterless constructor, because Value casts the stored
    /// property value to T with "as".
    /// </summary>
    public abstract class PropertyMediaControlBase<T> : PropertyDataControl where T : class, new()
    {
        /// <summary>
        /// Because the field is static in a generic class, each closed type such as
        /// PropertyMediaControlBase&lt;X&gt; gets its own field, named after that closed type.
        /// </summary>
        protected static readonly ILog Log = LogManager.GetLogger(typeof (PropertyMediaControlBase<T>));

        /// <summary>
        /// Relative to the common script path; CreateEditControls joins the two, adding a trailing
        /// slash to the common path first.
        /// </summary>
        private const string StylesheetResource = "Styles/propertymedia.css";

        /// <summary>
        /// The hidden field which holds the media id and vault id in the form of [mediaId]_[vaultId].
        /// </summary>
        private HiddenField _hiddenField;

        /// <summary>
        /// The thumbnail hidden field which holds the url for a thumbnail representation of the property value.
        /// The thumbnail is fetched using the horizontal and vertical resolution defined on the patch.
        /// </summary>
        private HiddenField _thumbnailHiddenField;

        /// <summary>
        /// Created as the last cell of the edit row, so validators added by AddErrorValidator
        /// appear after the cells built by the derived class.
        /// </summary>
        private HtmlGenericControl _validationCell;
        /// <summary>
        /// Kept apart from _currentSettings because null is a valid cached result; without the
        /// flag, a property with no settings would repeat the view and model lookups on every
        /// access.
        /// </summary>
        private bool _currentSettingsChecked;
        private PropertyMediaSettings _currentSettings;
        /// <summary>
        /// Created on first use by the ScriptHelper property.
        /// </summary>
        private ScriptHelper _scriptHelper;

        /// <summary>
        /// The four defaults feed CanUseDefaultThumbnailEffect and
        /// CalculateTargetResizeEffectForThumbnail when no target-shaped thumbnail size applies.
        /// </summary>
        protected abstract int DefaultThumbnailWidth { get; }

        protected abstract int DefaultThumbnailHeight { get; }

        protected abstract ResizeMode DefaultThumbnailResizeMode { get; }

        public abstract ThumbnailFormat DefaultThumbnailFormat { get; }

        /// <summary>
        /// Only valid after CreateEditControls has created the field; before that _hiddenField is
        /// null and reading this throws.
        /// </summary>
        protected string HiddenFieldId
        {
            get { return _hiddenField.ClientID; }
        }

        protected string ThumbnailHiddenFieldId
        {
            get { return _thumbnailHiddenField.ClientID; }
        }

        /// <summary>
        /// Assigned only when CreateEditControls finishes without an exception, so it stays null in
        /// view mode or after a failure.
        /// </summary>
        protected HtmlGenericControl EditControlTable { get; set; }

        protected T Value
        {
            get
            {
                // Null when the value is missing or is not a T.
                if (PropertyData != null) return PropertyData.Value as T;
                return null;
            }
        }

        /// <summary>
        /// Gets the current settings.
        /// </summary>
        /// <value>The current settings.</value>
        public PropertyMediaSettings CurrentSettings
        {
            get
            {
                if (!_currentSettingsChecked)
                {
                    // View attributes take precedence; the model setting is read only when the
                    // view yields no pixel width or height.
                    _currentSettings = GetPropertySettingsFromView() ?? GetPropertySettingsFromModel();
                    _currentSettingsChecked = true;
                }
                return _currentSettings;
            }
            set
            {
                // Marking the value as checked means a null set here stays null instead of
                // triggering a lookup.
                _currentSettings = value;
                _currentSettingsChecked = true;
            }
        }

        /// <summary>
        /// Gets the width of the target.
        /// </summary>
        /// <value>The width of the target.</value>
        protected int TargetWidth
        {
            get
            {
                // Zero means no limit, since GetMediaHtml only resizes on dimensions greater than
                // zero.
                if (CurrentSettings == null) return 0;
                return CurrentSettings.Width;
            }
        }

        /// <summary>
        /// Gets the height of the target.
        /// </summary>
        /// <value>The height of the target.</value>
        protected int TargetHeight
        {
            get
            {
                if (CurrentSettings == null) return 0;
                return CurrentSettings.Height;
            }
        }

        protected ResizeMode TargetResizeMode
        {
            get
            {
                // ScaleToFit is the fallback whenever no settings exist, matching
                // GetPropertySettingsFromView and GetMediaHtml.
                if (CurrentSettings == null) return ResizeMode.ScaleToFit;
                return CurrentSettings.ResizeMode;
            }
        }

        protected ScriptHelper ScriptHelper
        {
            get { return _scriptHelper ?? (_scriptHelper = new ScriptHelper()); }
        }

        /// <summary>
        /// Translates a key of the property's language section (/quasaroepiservercms/propertymedia/).
        /// </summary>
        protected static string Translate(string key)
        {
            // For example, the key "title" is looked up as
            // "/quasaroepiservercms/propertymedia/title".
            return LanguageManager.Instance.Translate("/quasaroepiservercms/propertymedia/" + key);
        }

        #region Abstractions for implementors

        protected abstract void CreateDefaultControlsInner();

        protected abstract void CreateEditControlsInner(HtmlGenericControl table, HtmlGenericControl tr, string virtualPath);

        protected abstract string DataToString();

        protected abstract object StringToData(string value);

        /// <summary>
        /// thumbnailCache carries the previous thumbnail field value; value is passed by ref so an
        /// implementation can replace it, and OnPreRender writes the result back to the hidden
        /// field.
        /// </summary>
        public abstract string RenderThumbnails(ref T value, string virtualPath, String thumbnailCache);

        /// <summary>
        /// Renders the thumbnail cache of the value from the media itself (no cache given yet).
        /// </summary>
        public string RenderThumbnails(ref T value, string virtualPath)
        {
            return RenderThumbnails(ref value, virtualPath, null);
        }

        #endregion

        /// <summary>
        /// Returns true only for an image WebMedia whose vault role is above None and whose size
        /// exceeds the target; any other resize mode returns false.
        /// </summary>
        protected internal bool IsEditable(MediaCacheItem mediaCache)
        {
            if (mediaCache == null) return false;

            var webMedia = mediaCache.Original as WebMedia;
            if (webMedia != null && mediaCache.VaultRole > VaultRoles.None && mediaCache.Original.ContentType.StartsWith("image/", StringComparison.InvariantCultureIgnoreCase))
            {
                // ScaleToFit needs only one side to exceed: target 300x200 and image 400x150 gives
                // 300<400, so editable; with no settings the target is 0x0, so any image with a
                // nonzero side qualifies.
                if (TargetResizeMode == ResizeMode.ScaleToFit)
                {
                    return TargetWidth < webMedia.Width || TargetHeight < webMedia.Height;
                }
                if (TargetResizeMode == ResizeMode.ScaleToFill)
                {
                    // ScaleToFill needs both sides to exceed: the same 300x200 target and 400x150
                    // image fails on 200<150.
                    return TargetWidth < webMedia.Width && TargetHeight < webMedia.Height;
                }
            }

            return false;

        }

        /// <summary>
        /// Gets the image size from the image property.
        /// </summary>
        /// <returns></returns>
        protected PropertyMediaSettings GetPropertySettingsFromModel()
        {
            // Null when the property carries no setting of this type.
            return PropertyData.GetSetting(typeof (PropertyMediaSettings)) as PropertyMediaSettings;
        }

        protected PropertyMediaSettings GetPropertySettingsFromView()
        {
            // Without an attribute source control (for example, no declared markup attributes) the
            // view contributes nothing.
            if (AttributeSourceControl == null) return null;

            int? width = null;
            // Only pixel units count; a percentage or other unit leaves the width unset.
            if (AttributeSourceControl.Width.Type == UnitType.Pixel)
            {
                width = Convert.ToInt32(AttributeSourceControl.Width.Value);
            }
            // A zero pixel width is treated as unspecified, so "0px" behaves like no width at all.
            width = width != 0 ? width : null;

            int? height = null;
            if (AttributeSourceControl.Height.Type == UnitType.Pixel)
            {
                height = Convert.ToInt32(AttributeSourceControl.Height.Value);
            }
            // Same rule as width: zero becomes null.
            height = height != 0 ? height : null;

            ResizeMode? resizeMode = null;
            try
            {
                // The two-argument Enum.Parse is case-sensitive, so "scaletofit" fails and
                // surfaces as the wrapped ArgumentException below.
                if (!string.IsNullOrEmpty(AttributeSourceControl.Attributes["ResizeMode"]))
                {
                    resizeMode = (ResizeMode) Enum.Parse(typeof (ResizeMode), AttributeSourceControl.Attributes["ResizeMode"]);
                }
            }
            catch (ArgumentException ex)
            {
                throw new ArgumentException("ResizeMode must have the value \"ScaleToFit\" or \"ScaleToFill\".", ex);
            }

            // A ResizeMode attribute with no width or height yields null, so CurrentSettings falls
            // back to the model; a missing dimension becomes 0, meaning no limit on that axis.
            if (width.HasValue || height.HasValue)
            {
                return new PropertyMediaSettings
                    {
                        Width = width ?? 0,
                        Height = height ?? 0,
                        ResizeMode = resizeMode ?? ResizeMode.ScaleToFit
                    };                
            }

            return null;
        }

        protected string GetPublishedMediaHtml(MediaReference mediaReference, PropertyMediaSettings settings)
        {
            // Gets a client from ClientFactory and defers to GetMediaHtml with the settings given
            // by the caller.
            var client = ClientFactory.GetSdkClient();
            return GetMediaHtml(mediaReference, settings, client);
        }

        /// <summary>
        /// Used by GetPreviewHtml; it resolves a client and renders through GetMediaHtml the same
        /// way.
        /// </summary>
        private string GetInternalMediaHtml(MediaReference mediaReference, PropertyMediaSettings settings)
        {
            var client = ClientFactory.GetSdkClient();
            return GetMediaHtml(mediaReference, settings, client);
        }

        /// <summary>
        /// Tries the media as a WebMedia first and returns its own HTML; otherwise builds a link to
        /// the file with a thumbnail image or URL text inside, and returns null when neither load
        /// finds anything.
        /// </summary>
        private static string GetMediaHtml(MediaReference mediaReference, PropertyMediaSettings settings, QuasaRo.Client.Client client)
        {
            int? width = null;
            int? height = null;
            var resizeMode = ResizeMode.ScaleToFit;
            if (settings != null)
            {
                // Only positive dimensions are passed on, so a 0 or negative width leaves that
                // axis free; with neither set, no Resize is applied.
                if (settings.Width > 0) width = settings.Width;
                if (settings.Height > 0) height = settings.Height;
                resizeMode = settings.ResizeMode;
            }

            var mediaQuery = client.Load<WebMedia>(mediaReference.Id);
            // Effects stored on the reference, such as crops, are applied before resizing, so the
            // size limits apply to the edited result.
            mediaQuery = mediaQuery.ApplyEffects(mediaReference.Effects);
            if (width.HasValue || height.HasValue)
            {
                mediaQuery = mediaQuery.Resize(width, height, resizeMode);
            }
            
            var media = mediaQuery.SingleOrDefault();

            if (media != null)
            {
                return media.Html;
            }

            // Reached when the item cannot be loaded as a WebMedia, for example a document, which
            // gets a link instead of inline HTML.
            var fileMedia = client.Load<Media>(mediaReference.Id).FirstOrDefault();
            if (fileMedia != null)
            {
                var url = new StringBuilder();
                url.AppendFormat("<a href=\"{0}\">", fileMedia.Url);

                var thumbnailQuery = client.Load<Thumbnail>(mediaReference.Id);
                // Unlike the web media query, the thumbnail query only applies effects when the
                // list is non-null and non-empty.
                if (mediaReference.Effects != null && mediaReference.Effects.Count > 0)
                {
                    thumbnailQuery = thumbnailQuery.ApplyEffects(mediaReference.Effects);
                }

                if (width.HasValue || height.HasValue)
                {
                    thumbnailQuery = thumbnailQuery.Resize(width, height, resizeMode);
                }

                var thumbnail = thumbnailQuery.FirstOrDefault();
                if (thumbnail != null)
                {
                    url.AppendFormat("<img src=\"{0}\" alt=\"\"/>", thumbnail.Url);
                }
                else
                {
                    // Without a thumbnail the link text is the file URL itself.
                    url.Append(fileMedia.Url);
                }
                url.AppendFormat("</a>");
                return url.ToString();
            }
            return null;
        }

        /// <summary>
        /// Uses only the model's settings, ignoring size attributes on the view that
        /// CurrentSettings would honour.
        /// </summary>
        public string GetPreviewHtml(MediaReference mediaReference)
        {
            var settings = GetPropertySettingsFromModel();
            return GetInternalMediaHtml(mediaReference, settings);
        }

        /// <summary>
        /// Registers a <a href="http://www.w3schools.com/tags/tag_link.asp"><code>&lt;link /&gt;</code></a> tag
        /// that references a CSS file at the <a href="http://www.w3schools.com/tags/tag_head.asp"><code>&lt;head&gt;</code></a>
        /// section on the page.
        /// </summary>
        /// <param name="path">The path to the CSS file. May be absolute or relative.</param>
        protected void RegisterCssFile(string path)
        {
            // A page without a server-side head cannot take the link, so nothing is registered.
            if (Page.Header == null) return;
            // Matching on the fixed id means several property controls on one page add a single
            // stylesheet link, and the first call's path wins.
            if ((from c in Page.Header.Controls.OfType<HtmlGenericControl>()
                        select c.Attributes["id"]).Any(id => id != null && id == "propertymedia-css"))
            {
                return;
            }


            var link = new HtmlGenericControl("link");
            link.Attributes["rel"] = "stylesheet";
            link.Attributes["type"] = "text/css";
            link.Attributes["id"] = "propertymedia-css";
            link.Attributes["href"] = ResolveUrl(path);
            Page.Header.Controls.Add(link);
        }

        public override void AddErrorValidator(string errorMessage)
        {
            // Ensures the edit controls exist so _validationCell can receive the validator when
            // edit mode built it.
            EnsureChildControls(); //Will call ChildControlsCreated that in turn calls CreateChildControls

            var validator = new StaticValidator(errorMessage)
                {
                    Text = "*",
                    ValidationGroup = ValidationGroup
                };

            // On-page editing gets its own error CSS class.
            if (RenderType == RenderType.OnPageEdit) validator.CssClass = "epi-opePropertyError";
            if (_validationCell != null)
            {
                _validationCell.Controls.Add(validator);
            }
            else
            {
                // Without a validation cell (view mode or a failed build) the validator is added
                // directly to this control.
                Controls.Add(validator);
            }
        }

        public override void CreateDefaultControls()
        {
            // Failures from the derived class are logged and may be shown rather than breaking the
            // page.
            try
            {
                CreateDefaultControlsInner();
            }
            catch (Exception e)
            {
                HandleAndDisplayErrorMessage(e);
            }
        }

        public override void CreateEditControls()
        {
            var table = new HtmlGenericControl("table");
            try
            {
                // The stylesheet is registered before the fields so the edit UI is styled even
                // when later steps throw.
                RegisterCssFile(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(ScriptHelper.EPiServerCommonPath), StylesheetResource));
                _hiddenField = new HiddenField();
                // Both hidden fields are added before the table, so they render ahead of it.
                Controls.Add(_hiddenField);
                _thumbnailHiddenField = new HiddenField();
                Controls.Add(_thumbnailHiddenField);

                // A null from DataToString becomes an empty string so the field always posts a
                // value.
                _hiddenField.Value = DataToString() ?? string.Empty;

                var innerTr = new HtmlGenericControl("tr");
                Controls.Add(table);
                table.Controls.Add(innerTr);

                // The derived class adds its own cells to the single row before the validation
                // cell is appended.
                CreateEditControlsInner(table, innerTr, ScriptHelper.EPiServerCommonPath);

                _validationCell = new HtmlGenericControl("td");
                innerTr.Controls.Add(_validationCell);

                EditControlTable = table;
            }
            catch (Exception e)
            {
                HandleAndDisplayErrorMessage(e);
            }
        }

        public override void ApplyEditChanges()
        {
            // Relies on CreateEditControls having created _hiddenField; the posted text must be in
            // a form StringToData can parse.
            object data = StringToData(_hiddenField.Value);
            SetValue(data);
        }

        protected override void OnPreRender(EventArgs e)
        {
            try
            {
                base.OnPreRender(e);

                // Only edit mode creates the hidden field, so view rendering skips thumbnail work.
                if (_hiddenField != null)
                {
                    T value = Value;
                    var modelValue = StringToData(_hiddenField.Value) as T;
                    // Uses object.Equals, which also handles nulls; when the posted selection
                    // differs from the stored property value (for example, an edit postback that
                    // did not save), the posted one is rendered.
                    if (!Equals(Value, modelValue))
                    {
                        value = modelValue;
                    }

                    // The previous thumbnail field value is handed over as the cache, and
                    // RenderThumbnails may update value through ref.
                    _thumbnailHiddenField.Value = RenderThumbnails(ref value, ScriptHelper.EPiServerCommonPath, _thumbnailHiddenField.Value);
                    // Writes back value.ToString(), so T's ToString must produce text that
                    // StringToData parses, or the next postback loses the selection.
                    _hiddenField.Value = value != null ? value.ToString() : string.Empty;
                }
            }
            catch (Exception ex)
            {
                HandleAndDisplayErrorMessage(ex);
            }
        }

        private void HandleAndDisplayErrorMessage(Exception ex)
        {
            // Errors are always logged; the message is shown only when the request has an "idkeep"
            // parameter.
            Log.Error(ex);
            var message = GetExceptionErrorMessageString(ex);

            // Show error message if we receive an exception and the user is currently editing the page
            if (Page.Request.Params["idkeep"] != null)
            {
                DisplayErrorMessage(message);
            }
        }

        /// <summary>
        /// The message shown to editors for an error: licence and connection errors get their own text.
        /// </summary>
        public static string GetExceptionErrorMessageString(Exception ex)
        {
            var licenseException = ex as LicenseException;
            var message = ex.Message;
            if (licenseException != null)
            {
                message = "This property can't be rendered correctly due to QuasaRo license validation errors. <br /> Please contact your system administrator for details. <br/>Error: " + message;
            }

            var serviceNotFoundException = ex as EndpointNotFoundException;
            if (serviceNotFoundException != null)
            {
                message = LanguageManager.Instance.Translate("/quasaroepiservercms/propertymediaeditor/editorDisabledNoConnection");
            }

            return message;
        }

        private void DisplayErrorMessage(string message)
        {
            // Clearing removes all child controls, including the hidden fields and edit table, so
            // only the error span renders.
            Controls.Clear();
            var span = new HtmlGenericControl("span")
            {
                InnerHtml = string.Format("[{0}]", message)
            };
            span.Attributes.Add("class", "error propertymedia");
            // The padded style with an inline background image is used only for Default and
            // OnPageEdit rendering.
            if (RenderType == RenderType.Default || RenderType == RenderType.OnPageEdit)
            {
                span.Attributes.Add("style", "text-align:left;padding-top:170px;width: 100%;display:inline-block;background-position: 0% 30px;background-repeat: no-repeat;background-image: url(data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAIMAAABtCAIAAAANsUXDAAAAGXRFWHRTb2Z0d2FyZQBBZG9iZSBJbWFnZVJlYWR5ccllPAAAAyBpVFh0WE1MOmNvbS5hZG9iZS54bXAAAAAAADw/eHBhY2tldCBiZWdpbj0i77u/IiBpZD0iVzVNME1wQ2VoaUh6cmVTek5UY3prYzlkIj8+IDx4OnhtcG1ldGEgeG1sbnM6eD0iYWRvYmU6bnM6bWV0YS8iIHg6eG1wdGs9IkFkb2JlIFhNUCBDb3JlIDUuMC1jMDYwIDYxLjEzNDc3NywgMjAxMC8wMi8xMi0xNzozMjowMCAgICAgICAgIj4gPHJkZjpSREYgeG1sbnM6cmRmPSJodHRwOi8vd3d3LnczLm9yZy8xOTk5LzAyLzIyLXJkZi1zeW50YXgtbnMjIj4gPHJkZjpEZXNjcmlwdGlvbiByZGY6YWJvdXQ9IiIgeG1sbnM6eG1wPSJodHRwOi8vbnMuYWRvYmUuY29tL3hhcC8xLjAvIiB4bWxuczp4bXBNTT0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wL21tLyIgeG1sbnM6c3RSZWY9Imh0dHA6Ly9ucy5hZG9iZS5jb20veGFwLzEuMC9zVHlwZS9SZXNvdXJjZVJlZiMiIHhtcDpDcmVhdG9yVG9vbD0iQWRvYmUgUGhvdG9zaG9wIENTNSBXaW5kb3dzIiB4bXBNTTpJbnN0YW5jZUlEPSJ4bXAuaWlkOjgyOUJBNUUxNkExRjExRTI5MUU3RjRCNkIyNDI5NEI5IiB4bXBNTTpEb2N1bWVudElEPSJ4bXAuZGlkOjgyOUJBNUUyNkExRjExRTI5MUU3RjRCNkIyNDI5NEI5Ij4gPHhtcE1NOkRlcml2ZWRGcm9tIHN0UmVmOmluc3RhbmNlSUQ9InhtcC5paWQ6ODI5QkE1REY2QTFGMTFFMjkxRTdGNEI2QjI0Mjk0QjkiIHN0UmVmOmRvY3VtZW50SUQ9InhtcC5kaWQ6ODI5QkE1RTA2QTFGMTFFMjkxRTdGNEI2QjI0Mjk0QjkiLz4gPC9yZGY6RGVzY3JpcHRpb24+IDwvcmRmOlJERj4gPC94OnhtcG1ldGE+IDw/eHBhY2tldCBlbmQ9InIiPz6VPNUCAAAGRklEQVR42uyd6XbaMBCFDTiLyfL+rwmGxGm23qJTlxJL1jIzkszMj55TMCTo02yXkbP6/v5u1AqwtS7BpGGDDsPw8vIi9hNbXfQLe39/f3t7w7/mv/f39+v1WknI2efn56+TfX19nT+ORwBDSUhEIeMEHx8fkxfgKSXBa1h6E4XcNQtcBFe2bask6J0AABBzEI48X4LrlQRjKg56IfitVislQZCKwSC6c8IL8Q53d3dKgiUVB5mSYEzFoe8J39psNkpi3lDkmIbAPxWHukXXdUqCJRWfG/b77e3tzc3Nfr+3VVBKgisVw1ARAQBywBh5AGMSqkk8eFZJ/FfJwBJTMVoEAMDKXpSneNDmXqCuJMhS8Xq9Nk5g0/Ww1njqQn0awyAeZxIEKyBBlYpvT+azqXHZMAy2vM0kQxVNgjAVwwn8m2QlQZ+KYRGSEeDhVZN5CL8bkyBYEAnuVBwayhw6+WJJyKTiUBKvr6+Tvw+TIJiThHwqDg1u2B823yWXofKQyJWKQwFPkmh4BEFREtlTcWi+AexJf+UQBCVIFJWKI7KFzS1oZSheEgWm4usiUXIqDt0ENkEQn5FWECQmUUUqDjIxQZCGRF2pOMjEBMGkz1xvKg4NkgIyVCSJ2lNx9SRMKgaDSW8NcnnjBE0NJiMIrjw3NUkqHl2hzCjkjsO2zZf+ceBVf7KjQCr+6VjNgiz945i1bVlTsVp8nuAY21ILIEGbivEmkueilkMCDI7HI2FXbBOT1WZIRBdhZXbFFZNw6FyVdsUV5wnsax8S6V0xXn618NxBux0zLRbIUS9RCdTb7fZqSSAfO1a4PY/4Nmhd18mcv7xm+xdkHF+RA6aulByJzclsmoc223Ik1C0KIuEobNzZRo2YBDDYqiNzokbXS4iEO0CphiFKAs2zrWtD0l7YVwsl9tgXbmEbt+I+f/mTPUIi/jWz2dglCJ5L1bjayXZabPDNZkZXv8hMQDIMA2CgUS98CIEgOjV/BUHbAgnkbbQvfd/bfhAex7NMx9/LImHcIlfeRiA6HA7uhIRncc3CqmrrSVhbY8H9xSrij09dgGtsM0jpW6EgEkYQlHcLcxssz4tpJ05GQ37KIihY814W5QPR339xcSW5GmYmWpi8LZJEFkEwtF+h7W/GQQh8QPk21lULyrtFaLShjU7AML6hvFu4SMgLgqFdAmFXcTFrylcRxJCQFwRD+2eqGWeEo5/NLEhI1lEze0pYEHTXbP6ldkpcOt9tkm6xnt2kwoJg13U+64trqHQXeIPjxhBibjEfZ4XdAuAfHh5mL9tutyTHoY2W5agIJiW4j5NJk3CEC6YKCmHn6enJ5ot4/PHx0T+IuUuv2fnd81lhrD6u3+12fd/bRNL4HOmzScVOwp5HxefnZ1PPjLvPqOKEZ1Kxmj5KIlYfi2DON567Be19VLxqFceEINyC6ZAWPuT9yZjisjkl5Xml7XES1/SNTu4qpdJJA5+45CONiOaJJp8gyGfAkF74mQAlSqJZ1iiUkflIHIuwgvIlsZgJQdrzToRCQ4Buswy3OB6PhCGF8IMHkFjAhCDVH0HgCFABJGqfEJyU+coJUGGqctUVFG1cykzC3GLHVtIJTwhij/uvgmc7HfdrkLxz8DcthQzOgnrf94fDwWenu2W+QtwimIS8IGjDYADgh+52O8ePxmWJp80LJZF9QvDnaJpZa9u8GuISd9gkabZjvgfO6BYGw2RcxibY7/cXEdJf5svuFjEkMgqC2PuO+t3oeuPULInMJ9bixZBwC4J8bgEMPlsPqAADKRrXi5Vz6QEqckpFvoIKGpI033pKNpvpzXYkCWFBEMtafueYCD5+csvhFrSbEQyyDKoKp4p4Eg5BkFbsrOWmXYkBKp6EQxAk9HfupqycAJU0V0r4ffpkNVIXhpwkHIJgoiHt13h+K0UNTF1Hjr8aXfUxumi3SCVBHqAAAH1ZvUfws5FwCIJXiCGl2SY47+95D0HPDdWerKnZsJMipqcJPvPsPQSDoLLWYyUbQeUTdPxEjZEEUwWlJGLMIQiqiZJQtyiIxDXfHJnEyOpFIwjOKsN6j012EsYtZhda/y4Fe3RqOAVBJaF5u1oS2uKVQoJWEFQS6haLIKF/MqcUEioIRq6b3kG/EPstwABl6gPAb4fOhAAAAABJRU5ErkJggg==);");
            }
            Controls.Add(span);
        }

        #region PropertyMediaSettings helpers

        /// <summary>
        /// Creates a lightweight dto for a media cache item
        /// </summary>
        /// <param name="mediaItem"></param>
        /// <param name="thumbnailFormatId">Optional - the Id of a thumbnail format to use to create the thumbnail in the ML dto</param>
        /// <returns></returns>
        protected MediaCacheItem CreateMediaCacheItem(MediaItem mediaItem, int? thumbnailFormatId = null)
        {
            // The original is the first conversion whose format width and height are both 0.
            var original = mediaItem.MediaConversions.Cast<QuasaRo.Common.Data.Image>().FirstOrDefault(image => image != null && image.FormatHeight == 0 && image.FormatWidth == 0);
            // With a format id, Single throws unless exactly one conversion matches; without one,
            // First takes the first conversion that is neither named "Original" nor the original
            // found above, and throws if there is none.
            Media thumbnail = thumbnailFormatId != null ?
                mediaItem.MediaConversions.Single(f => f != null && f.MediaFormatId == thumbnailFormatId)
                                 :
                mediaItem.MediaConversions.First(f => f != null && f.MediaFormatName != "Original" && f != original);
            return new MediaCacheItem(mediaItem.Id, mediaItem.VaultId, thumbnail, original);
        }

        /// <summary>
        /// General entry point for PropertyImageControl and PropertyMultipleMediaControl.
        /// </summary>
        /// <returns></returns>
        private ResizeEffect CalculateTargetResizeEffectForThumbnail()
        {
            // Only ScaleToFill with both target dimensions set gives a target-shaped thumbnail;
            // every other case returns null so the caller uses the defaults.
            if (TargetHeight > 0 && TargetWidth > 0 && TargetResizeMode == ResizeMode.ScaleToFill)
            {
                // Scale ML thumbnails the same way as we scale the property.
                var dimension = SizeUtil.FitInsideBounds(TargetWidth, TargetHeight, DefaultThumbnailWidth, DefaultThumbnailHeight, false);
                return new ResizeEffect(dimension, ResizeMode.ScaleToFill);
            }
            return null;
        }

        /// <summary>
        /// The effect is never null after this call; the return value is true when it is the
        /// default thumbnail effect and false when it is the target-shaped one.
        /// </summary>
        protected bool CanUseDefaultThumbnailEffect(out ResizeEffect effect)
        {
            bool usedDefault = false;
            effect = CalculateTargetResizeEffectForThumbnail();
            if (effect == null)
            {
                effect = new ResizeEffect(DefaultThumbnailWidth, DefaultThumbnailHeight, DefaultThumbnailResizeMode);
                usedDefault = true;
            }
            return usedDefault;
        }

        [Obsolete("Use MediaFormatUtil.GetThumbnailFormatWithEffects instead")]
        protected ThumbnailFormat GetThumbnailFormatWithEffect(Effect effect)
        {
            // The collection initializer adds the single effect to the format's Effects, and the
            // format becomes the query filter.
            var thumbnailFormat = new ThumbnailFormat { Effects = { effect } };
            var query = new MediaFormatQuery { Filter = { Format = thumbnailFormat } };
            var client = ClientFactory.GetSdkClient();
            var service = client.CreateChannel<IMediaFormatService>();

            // Single throws unless the service finds exactly one matching format; the result is
            // cast to ThumbnailFormat.
            return (ThumbnailFormat)service.Find(query).Single();
        }

        #endregion
    }
}
