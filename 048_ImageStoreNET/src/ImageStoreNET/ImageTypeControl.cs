/*
 * Edits and renders an image property whose stored string packs an image URL, an original image id
 * and alt text, separated by '~'. In edit mode CreateChildControls builds a hidden text box
 * holding the raw value, a preview thumbnail, an alt-text box and two buttons. It then emits
 * script that wires these together on the client by their client IDs, and ApplyEditChanges reads
 * the hidden box back on postback and saves it. In view mode the stored URL is rewritten for web
 * output and emitted as a self-closing img tag. Both paths use the nested IVImageData parser.
 */
using System;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using log4net;
using ImageStoreNET.Classes;
using ImageStoreNET.Classes.Util;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Handlers;
using EPiServer.Core;
using EPiServer.Web.PropertyControls;
using Beldavia.Web;
using Beldavia.Web.JScript;
using Beldavia.Web.HTMLElements;
using Beldavia;

namespace ImageStoreNET
{
	/// <summary>
	/// Derives from the string property control, so the value saved through SetValue stays one
	/// delimited string.
	/// </summary>
	public class ImageTypeControl : PropertyStringControl
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(ImageTypeControl));

		/// <summary>
		/// Hidden box carrying the raw url~id~alt value; ApplyEditChanges reads its Text when
		/// saving.
		/// </summary>
		private TextBox hi_propertyData;
		/// <summary>
		/// Preview thumbnail whose client ID is passed to the client-side constructor along with
		/// the other controls.
		/// </summary>
		private HtmlImage previewImage;
		private TextBox tb_altText;
		private HtmlInputButton bu_selectImage;
		private HtmlInputButton bu_clearSelection;
        /// <summary>
        /// Created on first access through PropertyUtil and reused afterwards.
        /// </summary>
        private QuasaRoImagePropertyUtil _propertyUtil = null;
        
        /// <summary>
        /// CropRatio returns this field only when reading the page value throws.
        /// </summary>
        private string _cropRatio;
        private string _currentUICultureName = null;

		/// <summary>
		/// Used both as the key that registers editpanel.js once per page and as the name of the
		/// client constructor called in the emitted script, so the two uses must stay in step.
		/// </summary>
		public static string CID = "QuasaRoNet_ImageType";

        /// <summary>
        /// Builds the helper from the property name and the current page's link URL (null when
        /// there is no current page) on first access; later reads return the cached instance even
        /// if the page changes.
        /// </summary>
        private QuasaRoImagePropertyUtil PropertyUtil
        {
            get
            {
                string url = null;
                if (CurrentPage != null)
                {
                    url = CurrentPage.LinkURL;
                }
                return _propertyUtil ?? (_propertyUtil = new QuasaRoImagePropertyUtil(Name,url));
            }
        }


        public virtual string CropRatio
        {
            get
            {
                // Reads the page property named after this property plus '___CropRatio'; for
                // example, property 'MainImage' reads 'MainImage___CropRatio'. A missing page or a
                // missing property yields an empty string.
                if (_cropRatio == null)
                {
                    try
                    {
                        if (CurrentPage == null || CurrentPage[PropertyData.Name + "___CropRatio"] == null)
                        {
                            return string.Empty;                            
                        }
                        else
                        {
                            if (Log.IsDebugEnabled)
                            {
                                Log.Debug("CurrentPage["+PropertyData.Name + "___CropRatio] = "+CurrentPage[PropertyData.Name + "___CropRatio"]);
                            }
                            // The cast throws if the page value is not a string; the empty catch
                            // swallows that and any lookup error, and control falls through to
                            // return the field.
                            return ((string) CurrentPage[PropertyData.Name + "___CropRatio"]);
                        }
                    }catch{/* Empty */}
                }
                return _cropRatio;
            }
        }

        public virtual string CurrentUICultureName
        {
            get
            {
                // Fetches the current user's language once and caches it; a null or empty result
                // is fetched again on the next read.
                if (string.IsNullOrEmpty(_currentUICultureName))
                {
                    _currentUICultureName = DataFactory.Instance.ISecurity.GetCurrentUserLanguage();
                }
                return _currentUICultureName;
            }            
        }        


        /// <summary>
        /// Applies the changes.
        /// </summary>
        public override void ApplyEditChanges()
        {
            // The hidden box holds the whole url~id~alt string as edited on the client; it is
            // parsed here only to decide whether an image is selected.
            IVImageData imageData = new IVImageData(hi_propertyData.Text);

            if (Log.IsDebugEnabled)
            {
                Log.Debug("URL=" + imageData.ImageUrl + ", ID=" + imageData.OriginalImageId + ", ALT=" + imageData.AltText + ", hi_propertyData.Text=" + hi_propertyData.Text);
            }
            
            // An empty URL, or the literal text NULL in any letter case, means no image, so an
            // empty string is saved instead of the raw text.
            if (String.IsNullOrEmpty(imageData.ImageUrl) || imageData.ImageUrl.ToUpper().Equals("NULL"))
            {
                SetValue(string.Empty);
                return;
            }
            // The raw text is saved unchanged, so the id and alt text stay alongside the URL.
            SetValue(hi_propertyData.Text);
        }

        protected override void CreateChildControls()
        {
            // The current value, taken through ToString, is parsed with the same url~id~alt layout
            // used when saving.
            IVImageData imageData = new IVImageData(this.ToString());
                        
            switch (base.RenderType)
            {
                case RenderType.Edit:
                    {
                        Page page = ((EPiServer.PageBase)Parent.Page);
                        this.hi_propertyData = new TextBox();
                        // Hidden with CSS rather than Visible=false so the box is still rendered
                        // and its value posts back with the form.
                        this.hi_propertyData.Style.Add("display", "none");
                        this.hi_propertyData.ID = base.PropertyData.Name;
                        this.hi_propertyData.Text = this.ToString();
                        // The value is kept only if the original image id resolves to a stored
                        // object or the URL points at an existing edited file; otherwise the
                        // parsed data and the hidden text are cleared.
                        if (!ImageExists(imageData) && !IsEditedImage(imageData.ImageUrl))
                        {
                            // In the case of an invalid image, set the NULL / empty data
                            imageData.AltText = null;
                            imageData.ImageUrl = null;
                            imageData.OriginalImageId = 0;
                            this.hi_propertyData.Text = null;

                            // A required property keeps its stored value here, so only optional
                            // properties are reset to an empty string.
                            if (!IsRequired)
                            {
                                //make sure we reset the value...
                                PropertyData.Value = "";
                            }
                        }
                        // Controls are added to the tree before their ClientID values are read
                        // below, so those IDs carry the naming-container prefix that the rendered
                        // elements use.
                        base.Controls.Add(this.hi_propertyData);

                        //Create the edit panel....1
                        base.Controls.Add(new LiteralControl
                            ("\r\n<table width='500' cellpadding='3'>\r\n\t<tr>\r\n\t\t<td rowspan='2' width='" + DataFactory.Instance.SmallThumbnailFormat.Width + "'>"));
                        // GetPreviewImage also rewrites imageData.ImageUrl with admin scopes, so
                        // any later use of imageData sees the scoped URL.
                        this.previewImage = GetPreviewImage(base.PropertyData.Name, imageData);
                        base.Controls.Add(this.previewImage);
                        base.Controls.Add(new LiteralControl
                            ("\r\n\t\t</td>\r\n\t\t<td width='1' valign='bottom'>\r\n\t\t\t<b><nobr>" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageDesc") +
                                        "&nbsp;&nbsp;</nobr></b>\r\n\t\t</td>\r\n\t\t<td valign='bottom'>"));
                        this.tb_altText = new TextBox
                                              {
                                                  ID = "tb_altText",
                                                  Text = imageData.AltText
                                              };
                        tb_altText.Attributes.Add("size","50");
                        base.Controls.Add(this.tb_altText);
                        base.Controls.Add(new LiteralControl
                            ("\r\n\t\t</td>\r\n\t</tr>\r\n\t<tr>\r\n\t\t<td colspan='2' valign='top'>"));
                        this.bu_selectImage = new HtmlInputButton
                                                  {
                                                      ID = "bu_selectImage",
                                                      Value = TranslateClass.Translate("/ImageStoreEPi/Edit/GetButton")
                                                  };
                        base.Controls.Add(this.bu_selectImage);
                        this.bu_clearSelection = new HtmlInputButton
                                                     {
                                                         ID = "bu_clearSelection",
                                                         Value = TranslateClass.Translate("/ImageStoreEPi/Edit/DisableButton")
                                                     };
                        base.Controls.Add(this.bu_clearSelection);
                        base.Controls.Add(new LiteralControl("\r\n\t\t</td>\r\n\t</tr>\r\n</table>\r\n"));

                        //Time to do some JScript initializations
                        JScriptUtil.RegisterClientScriptIncludeBlock(
                            typeof(Beldavia.Web.JScript.Functions),
                            DataFactory.Instance.IConfig.RootDir() + "Embed.aspx", page);

                        // The CID key makes editpanel.js emitted only once, even when a page holds
                        // several image properties.
                        if (!base.Page.ClientScript.IsClientScriptBlockRegistered(CID))
                        {
                            base.Page.ClientScript.RegisterClientScriptBlock(
                                typeof(ImageTypeControl), CID,
                                "<Script type=\"text/javascript\" src='" + DataFactory.Instance.ApplicationBasePath  + "ImageStoreNet/Scripts/editpanel.js'></Script>");                            
                        }
                        
                        // DialogManager.js and the constructor call are emitted once per control.
                        // The arguments are passed by position, so their order must match what the
                        // client constructor expects.
                        string _scripts = "<script src='" + DataFactory.Instance.IConfig.RootDir() + "ImageStoreNet/Scripts/DialogManager.js' type='text/javascript'></script>";
                        _scripts += "<script type=\"text/javascript\">new "+ CID + "(" +                                                                              
                            JScriptUtil.GetStringParameterAsJScript(this.hi_propertyData.ClientID) + "," +
                            JScriptUtil.GetStringParameterAsJScript(this.previewImage.ClientID) + "," +
                            JScriptUtil.GetStringParameterAsJScript(this.tb_altText.ClientID) + "," +
                            JScriptUtil.GetStringParameterAsJScript(this.bu_selectImage.ClientID) + "," +
                            JScriptUtil.GetStringParameterAsJScript(this.bu_clearSelection.ClientID) + "," +
                            JScriptUtil.GetStringParameterAsJScript(DataFactory.NoImageUrl) + "," +
                            JScriptUtil.GetStringParameterAsJScript(TranslateClass.Translate("/ImageStoreEPi/Edit/InvalidFormatMessage")) + "," +
                            JScriptUtil.GetStringParameterAsJScript(DataFactory.Instance.ApplicationBasePath) + "," +
                            JScriptUtil.GetStringParameterAsJScript(this.CropRatio) + "," +
                            JScriptUtil.GetStringParameterAsJScript(this.CurrentUICultureName) + "," +
                            JScriptUtil.GetStringParameterAsJScript(PropertyUtil.ConversionFormatId)+ "," +
                            JScriptUtil.GetBoolParameterAsJScript(PropertyUtil.EnableSelectConversionFormatWizard) + 
                            ");</Script>";
                        base.Controls.Add(new LiteralControl(_scripts));

                        // Returning here skips the view-mode rendering in the default branch.
                        return;
                    }
                // Any render type other than Edit renders the image; with an empty URL nothing is
                // added.
                default:
                    {
                        // render the control into the response
                        if (!string.IsNullOrEmpty(imageData.ImageUrl))
                        {
                            BeldaviaHTMLImage _image = new BeldaviaHTMLImage();

                            // If the URL cannot be parsed, it is used as stored and no attribute
                            // overrides, including alt, are applied.
                            UrlBuilder _urlBuilder = UrlBuilder.ParseUrl(imageData.ImageUrl);
                            if (_urlBuilder != null)
                            {
                                // Switches the URL to the web conversion format, then lets
                                // attributes on AttributeSourceControl adjust it through the
                                // lookup delegate before it is serialized back.
                                _urlBuilder.ConversionFormatType = ConversionFormatTypes.Web;

                                QuasaRoImagePropertyUtil.UpdateUrlBuilderFromAttributes(_urlBuilder,
                                    (s) => { return AttributeSourceControl.Attributes[s]; }
                                    );
                                imageData.ImageUrl = _urlBuilder.ToString();

                                // An alt attribute on the source control overrides the alt text
                                // stored in the property.
                                if (AttributeSourceControl.Attributes["alt"] != null)
                                {
                                    imageData.AltText = AttributeSourceControl.Attributes["alt"];
                                }                                
                            }

                            _image.Src = imageData.ImageUrl;
                            _image.Alt = imageData.AltText ?? "";

                            // CssClass takes precedence over a raw class attribute, and the chosen
                            // value is trimmed before use.
                            string _class = (!String.IsNullOrEmpty(AttributeSourceControl.CssClass)) ? AttributeSourceControl.CssClass : AttributeSourceControl.Attributes["class"];
                            if (!String.IsNullOrEmpty(_class))
                            {
                                _image.Attributes.Add("class", _class.Trim());
                            }

                            // When this control's Style collection exists, its entries are copied
                            // one by one, skipping null keys and values; only otherwise is a raw
                            // style attribute copied.
                            if (this.Style != null)
                            {
                                System.Collections.ICollection _keys = this.Style.Keys;
                                System.Collections.IEnumerator _e = _keys.GetEnumerator();

                                while (_e.MoveNext())
                                {
                                    string key = _e.Current as string;
                                    if (key != null)
                                    {
                                        string _val = this.Style[key];

                                        if (_val != null)
                                        {
                                            _image.Style.Add(key, _val);
                                        }
                                    }
                                }
                            }
                            else if (AttributeSourceControl.Attributes["style"] != null)
                            {
                                _image.Attributes.Add("style", AttributeSourceControl.Attributes["style"]);
                            }

                            string _str = _image.Tag.Trim();
                            // Inserts ' /' before the final character to make the tag
                            // self-closing; for example, '<img src="a.jpg">' becomes '<img
                            // src="a.jpg" />'. This relies on the trimmed tag ending with '>'.
                            _str = _str.Insert((_str.Length - 1), " /");
                            Controls.Add(new LiteralControl(_str));
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Builds the edit-mode thumbnail. A null URL shows the no-image placeholder; otherwise the
        /// URL gets the admin-mode and admin-edit scopes, and the passed IVImageData is updated
        /// with the scoped URL.
        /// </summary>
        private static HtmlImage GetPreviewImage(string name, IVImageData data)
		{
			HtmlImage image = new HtmlImage
			                  	{
			                  		ID = "img_" + name,
			                  		Border = 0,
			                  		Alt = ""
			                  	};
		    if (data.ImageUrl == null)
			{
				image.Src = DataFactory.NoImageUrl;
			}
			else
			{
				UrlBuilder _urlBuilder = UrlBuilder.ParseUrl(data.ImageUrl);
				if (_urlBuilder != null)
				{
					_urlBuilder.AddImageScope(ImageScopes.ADMIN_MODE | ImageScopes.ADMIN_EDIT);
					data.ImageUrl = _urlBuilder.ToString();
				}

                image.Src = data.ImageUrl;
                // The info tooltip is set only when the value carries an original image id.
                if (data.OriginalImageId > 0)
                {
                    image.Alt = TranslateClass.Translate("/ImageStoreEPi/Edit/InfoText");
                }
            }
			image.Style.Add("cursor", "hand");
			return image;
		}

		/// <summary>
		/// Looks up the stored object by the parsed original image id; existence is judged only by
		/// whether the out parameter comes back non-null.
		/// </summary>
		private static bool ImageExists(IVImageData data)
		{
		    DataObject dataObject;
			DataFactory.Instance.GetDataObject(data.OriginalImageId, out dataObject);
			return dataObject != null;
		}

		/// <summary>
		/// Checks whether the URL names a file produced by editing, which may exist even when the
		/// original image id no longer resolves.
		/// </summary>
		private bool IsEditedImage(string url)
		{
			if(string.IsNullOrEmpty(url))
			{
				return false;
			}

            UrlBuilder _urlBuilder = UrlBuilder.ParseUrl(url);

            // A URL that cannot be parsed is not an edited image.
            if (_urlBuilder == null)
            {
                return false;
            }
            ConversionFormat _conversionFormat = DataFactory.Instance.AllConversionFormats.GetConversionFormatByConversionFormatId(_urlBuilder.ConversionFormatId);
            string _fileName;
            // A positive conversion format id that is not the original format points into that
            // format's folder; for example, id 5 and file 'a.jpg' give the edited-format folder
            // plus '/5/a.jpg'. Otherwise the file is looked for in the Edited subfolder of the
            // image folder.
            if ((_urlBuilder.ConversionFormatId > 0)&& (!DataFactory.Instance.IsOriginalConversionFormat(_conversionFormat)))
            {
                // Fetch file name within a certain conversion format folder
                _fileName = DataFactory.Instance.EditedConversionFormatImageFolder + "/" + _urlBuilder.ConversionFormatId + "/" + _urlBuilder.Filename;
            }
            else
            {
                // Fetch file name within the special edit folder
                DirectoryInfo _dir = new DirectoryInfo(DataFactory.Instance.ImageFolder.FullName + "/Edited");
                _fileName = _dir + @"/" + _urlBuilder.Filename;
            }
            return File.Exists(_fileName);
		}
		/// <summary>
		/// Parses the '~'-separated property value; for example, 'pic.jpg~42~Sunset' yields
		/// ImageUrl 'pic.jpg', OriginalImageId 42 and AltText 'Sunset'.
		/// </summary>
		private class IVImageData
		{
			public IVImageData(string data)
			{
				string[] _data = data.Split('~');

				ImageUrl = null;
                AltText = string.Empty;
                this.OriginalImageId = 0;
                // An empty first segment leaves ImageUrl null, the id 0 and the alt text empty;
                // for 'pic.jpg' alone, only the URL is set.
                if (_data[0].Length>0)
                {
                    ImageUrl = _data[0];
                    if (_data.Length > 1)
                    {
                        // The id segment is converted with 0 passed as the fallback value.
                        OriginalImageId = Beldavia.StringUtil.ToInt(_data[1], 0);
                    }
                    if (_data.Length > 2)
                    {
                        AltText = _data[2];
                    }
                }               
            }
			private string _imageUrl = String.Empty;
			public string ImageUrl
			{
				get { return _imageUrl; }
				set { _imageUrl = value; }
			}
			private string _altText = String.Empty;            
			public string AltText
			{
				get { return _altText; }
				set { _altText = value; }
			}
			public int OriginalImageId { get; set; }
		}
	}
}
