/*
 * Lets editors pick and order a list of files, stored in the property as a comma-separated string
 * of file ids. In edit mode, CreateChildControls builds a hidden input that holds that string, a
 * multi-select listbox, a preview image, add, remove and move buttons, and inline JavaScript that
 * rewrites the hidden input whenever the listbox changes. RenderControl fills the listbox from
 * FileIds just before base rendering, and tags each option with tooltip text and, when the user
 * has album rights, an access flag. ApplyEditChanges saves the hidden input's string back to the
 * property. FileIds parses the string once and caches it; Files turns those ids into file data.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using EPiServer.Web.PropertyControls;
using EPiServer.Core;
using log4net;

using Meridium;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Developer.Core;

namespace ImageStoreNET.Developer.WebControls
{

	/// <summary>
	/// this control displays a list of image that can be manipulated on the web. It exposes
	/// no database connections and it library imports
	/// </summary>
	public class PropertyFileListControl : PropertyLongStringControl
	{
        /// <summary>
        /// The logger is named after PropertyQuasaRoFileList, so log settings for that type
        /// govern this control's output.
        /// </summary>
        private readonly static log4net.ILog Log = log4net.LogManager.GetLogger( typeof( PropertyQuasaRoFileList ) );
		/// <summary>
		/// Hidden input created only in edit mode. While it exists, FileIds reads from it rather
		/// than from the stored property value, and ApplyEditChanges saves its value.
		/// </summary>
		private HtmlInputText _hiData;
		/// <summary>
		/// Listbox created in CreateChildControls and filled with options in RenderControl.
		/// </summary>
		private HtmlSelect _hsFiles;
        /// <summary>
        /// Cached culture name, fetched on first read of CurrentUICultureName.
        /// </summary>
        private string _currentUICultureName;

        /// <summary>
        /// Gets the name of the current UI culture.
        /// </summary>
        /// <value>The name of the current UI culture.</value>
        public virtual string CurrentUICultureName
        {
            get
            {
                // A null or empty cache triggers another lookup, so an empty language name is
                // fetched again on each read.
                if (string.IsNullOrEmpty(this._currentUICultureName))
                {
                    // The result is written into the client script that opens the add-file dialog.
                    this._currentUICultureName = DataFactory.Instance.ISecurity.GetCurrentUserLanguage();
            }
                return this._currentUICultureName;
        }
        }

		internal Int32[] FileIds
		{
			get{
				// The hidden input takes priority, so a value posted back from the editor wins
				// over the saved property value.
				string dat = (this._hiData != null) ? this._hiData.Value : (PropertyData.Value != null ? PropertyData.Value.ToString() : null);
				// Parsing happens only while the cache is empty; later changes to the hidden input
				// are not seen by this instance.
				if(this._fileIds == null && dat != null)
				{
					// Example: "12,7," splits into "12", "7" and an empty last entry; each entry,
					// including the empty one, goes through StringUtil.ToInt.
					string[] fileIds = dat.Split(new Char[]{','});
					this._fileIds = new Int32[fileIds.Length];
					for(int i =0;i<fileIds.Length; i++)
					{
						this._fileIds[i] = StringUtil.ToInt(fileIds[i]);
					}
				}else if(this._fileIds == null && PropertyData.Value == null){
                    // With no data at all, an empty array lets callers loop zero times.
                    this._fileIds = new Int32[0];
                }

				return this._fileIds;
			}
		}
        private Int32[] _fileIds;
        
		internal IVFileDataCollection Files
		{
			get{
                // A new collection is built on every read, so each id is looked up again.
                IVFileDataCollection files = new IVFileDataCollection();
				if(this.FileIds != null){
					for(int i = 0; i < this.FileIds.Length;i++){
						if(Log.IsDebugEnabled){
							Log.Debug("FileIds["+i+" ] = "+this.FileIds[i]);
						}
						// Ids that are not positive are skipped.
						if(this.FileIds[i] > 0){
							try {
								// The file is loaded without checking the current user's access.
								IVFileData fileData = IVDataFactory.GetFile(this.FileIds[i], Security.IVAccessLevel.IgnoreAccess);
								if(fileData != null){
									if(Log.IsDebugEnabled){
										Log.Debug("Adding IVFileData "+fileData.Id);
									}
									files.Add(fileData);
								}
							} catch(Exception e){
								// A lookup that throws is logged at debug level, and that id is
								// left out of the result.
								Log.Debug(e);
							}
						}
					}
				}
				return files;
			}
		}
        
        
        private static string Translate(string that)
        {
            // Looks up display text by its resource key path.
            return ImageStoreNET.Classes.TranslateClass.Translate(that);
        }
        
		public override void RenderControl(HtmlTextWriter writer) 
		{
			// Builds one option per positive id, in stored order, so the listbox shows the saved
			// sequence.
			for(int i = 0; i < this.FileIds.Length;i++){
				if(this.FileIds[i] >0){
					try {
						IVFileData fileData = IVDataFactory.GetFile(this.FileIds[i], Security.IVAccessLevel.IgnoreAccess);
						if(fileData != null){
							// Option text has the form "Album/Title (file name)", the same form
							// the client add callback builds for newly chosen files.
							String text = fileData.AlbumName +"/" + fileData.Title + " ("+fileData.FileName+")";
							ListItem listitem = new System.Web.UI.WebControls.ListItem(text, fileData.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
							// The client preview script reads this "info" attribute as the preview
							// image's alt text.
							listitem.Attributes.Add("info", GetFileToolTip(fileData));
							// "access" is set only when the user has positive direct rights on the
							// file's album; without it, the preview script shows the placeholder
							// and an alert instead of a thumbnail.
							if(DataFactory.Instance.GetDirectUserRights(fileData.AlbumId, DataFactory.Instance.ISecurity.CurrentUser()) > 0){
								listitem.Attributes.Add("access", "yes");
							}
							this._hsFiles.Items.Add(listitem);
						}
					} catch(Exception){}		
				}
			}
			// Base rendering runs after the options are added, so they appear in the output.
			base.RenderControl(writer);
		}

        /// <summary>
        /// Applies the edit changes.
        /// </summary>
        public override void ApplyEditChanges()
        {
            // Saves the raw hidden string, including the trailing comma the client script appends.
            this.SetValue(this._hiData.Value);
        }

        /// <summary>
        /// Creates the child controls used when the property is edited.
        /// </summary>
        protected override void CreateChildControls()
		{
            // Child controls exist only when editing; in other render types no hidden input or
            // listbox is created.
            if (this.RenderType != RenderType.Edit)
            {
                return;
            }

			//Hidden value
			_hiData = new HtmlInputText("hidden");
			// Seeds the hidden input with the stored id string so an unchanged postback keeps the
			// same list.
			_hiData.Value = PropertyData.Value != null ? PropertyData.Value.ToString() : "";
			// Naming the input after the property ties its posted value to that property.
			_hiData.ID = PropertyData.Name;
			Controls.Add(_hiData);

            Controls.Add(new LiteralControl("<table width=\"500\" border=\"0\" cellpadding=\"0\" cellspacing=\"3\"><tr><td width=\"300\" valign=\"top\">".Replace("'", "\"")));

			_hsFiles = new HtmlSelect();
			_hsFiles.ID = "hs_images";
			_hsFiles.Size = 9;
			_hsFiles.Multiple  = true;
			_hsFiles.Style.Add("width", "300px");
			// Client function names are prefixed with ClientID so several instances of this
			// control on one page do not overwrite each other's functions.
			_hsFiles.Attributes.Add("OnChange", ClientID+"UpdatePreviewFile(this.form);");
			Controls.Add(_hsFiles);
			// The list is empty here; options are added later in RenderControl.
			_hsFiles.Items.Clear();

            Controls.Add(new LiteralControl("</td><td valign=\"top\" align=\"left\">"));
            HtmlImage im_Preview = new HtmlImage();
            im_Preview.ID = "img_preview";
            // Placeholder image that the script restores when nothing is selected or access is
            // missing.
            im_Preview.Src = DataFactory.Instance.IConfig.RootDir()+"imagestorenet/images/previewimage.gif";
            Controls.Add(im_Preview);
            Controls.Add(new LiteralControl("\r\n\t\t</td>\r\n\t</tr>\r\n\t<tr>\r\n\t\t<td>"));

            HtmlInputButton bu_addFile = new HtmlInputButton();
			bu_addFile.ID = "bu_addFile";
			bu_addFile.Value = Translate("/ImageStoreEPi/Edit/FileList/FileAdd");
			bu_addFile.Attributes.Add("class", "EPEdit-smallButton");
			// Opens the file picker dialog; the chosen files are appended through the callback in
			// the script below.
			bu_addFile.Attributes.Add("OnClick", ClientID+"OnAddFile(this.form);");
			bu_addFile.Attributes.Add("title", Translate("/ImageStoreEPi/Edit/FileList/FileAddCaption"));
			Controls.Add(bu_addFile);

            HtmlInputButton bu_removeImage = new HtmlInputButton();
			bu_removeImage.ID = "bu_removeImage";
			bu_removeImage.Value = Translate("/ImageStoreEPi/Edit/FileList/FileRemove");
			bu_removeImage.Attributes.Add("class", "EPEdit-smallButton");
			bu_removeImage.Attributes.Add("OnClick", ClientID+"OnRemoveFile(this.form);");
			bu_removeImage.Attributes.Add("title", Translate("/ImageStoreEPi/Edit/FileList/FileRemoveCaption"));
			Controls.Add(bu_removeImage);

            HtmlInputButton bu_moveUp = new HtmlInputButton();
			bu_moveUp.ID = "bu_MoveUp";
			bu_moveUp.Value = "˄";
			bu_moveUp.Attributes.Add("class", "EPEdit-smallButton");
			// Swaps the selected option with the one above, then resyncs the hidden value and the
			// preview.
			bu_moveUp.Attributes.Add("OnClick", ClientID+"OnChangeOrderUp(this.form);");
			bu_moveUp.Attributes.Add("title", "˄");
			Controls.Add(bu_moveUp);

            HtmlInputButton bu_moveDown = new HtmlInputButton();
			bu_moveDown.ID = "bu_MoveDown";
			bu_moveDown.Value = "˅";
			bu_moveDown.Attributes.Add("class", "EPEdit-smallButton");
			bu_moveDown.Attributes.Add("OnClick", ClientID+"OnChangeOrderDown(this.form);");
			bu_moveDown.Attributes.Add("title", "˅");
			Controls.Add(bu_moveDown);
            // DialogManager.js supplies IV.OpenDialog, which OnAddFile calls.
            Controls.Add(new LiteralControl("\r\n\t\t</td>\r\n\t\t<td>&nbsp;</td>\r\n\t</tr>\r\n</table>\r\n\r\n<script src='" + DataFactory.Instance.IConfig.RootDir() + "ImageStoreNet/Scripts/DialogManager.js' type='text/javascript'></script>\r\n\r\n"));
            // The script is built after the listbox and hidden input are added to Controls, so the
            // ClientID values written into it match the rendered elements.
            string js = "<script type=\"text/javascript\">";
            // UpdateSelectedFiles rebuilds the hidden value as each option value followed by a
            // comma, so options 12 and 7 give "12,7,". OnRemoveFile walks the options backwards so
            // removals do not shift indices that are still to be checked. The add callback appends
            // options marked access="yes". UpdatePreviewFile injects jQuery when none is loaded,
            // then posts the selected id to the thumbnail web service and sets the preview image
            // to the returned URL.
            js += "\r\n\r\nfunction " + ClientID + "OnChangeOrderUp(thisform) {\r\n    var hs_files = thisform.elements['" + _hsFiles.ClientID + "'];\r\n    if (hs_files.selectedIndex > 0 && hs_files.options.length > 1) {\r\n        " + ClientID + "SwitchOrder(hs_files, hs_files.selectedIndex, hs_files.selectedIndex-1)\r\n        hs_files.selectedIndex = hs_files.selectedIndex-1;\r\n	    " + ClientID + "UpdateSelectedFiles(thisform);\r\n	    " + ClientID + "UpdatePreviewFile(thisform);\r\n    }\r\n}\r\n\r\nfunction " + ClientID + "OnChangeOrderDown(thisform) {\r\n    var hs_files = thisform.elements['" + _hsFiles.ClientID + "'];\r\n    if (hs_files.selectedIndex < hs_files.options.length-1 && hs_files.options.length > 1) {\r\n        " + ClientID + "SwitchOrder(hs_files, hs_files.selectedIndex, hs_files.selectedIndex+1)\r\n        hs_files.selectedIndex = hs_files.selectedIndex+1;\r\n	    " + ClientID + "UpdateSelectedFiles(thisform);\r\n	    " + ClientID + "UpdatePreviewFile(thisform);\r\n    }\r\n}\r\n\r\nfunction " + ClientID + "SwitchOrder(hs_files, index1, index2) {\r\n        var tmpValue = hs_files.options[index2].value;\r\n        var tmpText = hs_files.options[index2].text\r\n        hs_files.options[index2].value = hs_files.options[index1].value;        \r\n        hs_files.options[index2].text = hs_files.options[index1].text;\r\n        hs_files.options[index1].value = tmpValue;\r\n        hs_files.options[index1].text = tmpText;\r\n}\r\n\r\nfunction " + ClientID + "OnRemoveFile(thisform) {\r\n	var hs_files = thisform.elements['" + _hsFiles.ClientID + "'];\r\n	for(i = hs_files.options.length-1;i >= 0;i--) {\r\n		var op = hs_files.options[i];\r\n		if(op.selected) {\r\n			hs_files.remove(i);\r\n		}\r\n	}\r\n	" + ClientID + "UpdateSelectedFiles(thisform);\r\n	" + ClientID + "UpdatePreviewFile(thisform);\r\n}\r\nfunction " + ClientID + "OnAddFile(thisform) {\r\n	var url = '" + DataFactory.Instance.IConfig.RootDir() + "ImageStoreNET/Edit/default2.aspx?ApplicationMode2=150&imageMaskScope=ImageList&timestamp='+(new Date()).getTime();\r\n	IV.OpenDialog(url, " + ClientID + "FileListCallback, null,'width=830,height=710,resizable=yes,scrollbars=no', '" + CurrentUICultureName + "');\r\n\r\n	function " + ClientID + "FileListCallback( ret ){\r\n		var hs_files = thisform.elements['" + _hsFiles.ClientID + "'];\r\n		if( ret && ret.length > 0 ) {\r\n			for( var i = 0; i < ret.length; i++ ){\r\n				var id = ret[ i ].ID;\r\n				var title = ret[ i ].Title;\r\n				var album = ret[ i ].AlbumName;\r\n				var filename = ret[ i ].OriginalFilename;\r\n				var op = document.createElement('option');\r\n				hs_files.options.add(op);\r\n				op.value = id;\r\n				op.text = album + '/'+ title + ' (' + filename + ')';\r\n				op.setAttribute( 'access', 'yes' );\r\n			}\r\n		}\r\n		" + ClientID + "UpdateSelectedFiles(thisform);\r\n	}\r\n}\r\nfunction " + ClientID + "UpdateSelectedFiles(thisform){\r\n	var data = '';\r\n	var hs_files = thisform.elements['" + _hsFiles.ClientID + "'];\r\n	var _hiData = thisform.elements['" + _hiData.ClientID + "'];	\r\n	for(i=0;i < hs_files.options.length;i++) {\r\n		data += hs_files.options[i].value + ',';\r\n	}\r\n_hiData.value = data;\r\n}\r\nfunction IV_FileList_jQueryNoConflict() {\r\n    if (window.$) {\r\n        jQuery.noConflict();\r\n    } else {\r\n        window.setTimeout(IV_FileList_jQueryNoConflict, 50);\r\n    }\r\n} \r\nfunction " + ClientID + "UpdatePreviewFile(thisform){\r\n     if (!window.jQuery) {\r\n        var scriptObj = document.createElement('script');\r\n        scriptObj.src = '/ImageStoreNET/Scripts/jquery-1.3.2.js';\r\n        scriptObj.type = 'text/javascript';\r\n        var head = document.getElementsByTagName('head')[0];\r\n        head.insertBefore(scriptObj, head.firstChild);\r\n        IV_FileList_jQueryNoConflict();\r\n    }\r\n\r\n	var hs_files = thisform.elements['" + _hsFiles.ClientID + "'];\r\n	var im_preview = document.getElementById('" + im_Preview.ClientID + "');\r\n	if(hs_files.selectedIndex >-1) {\r\n		var id = hs_files.options[hs_files.selectedIndex].value;\r\n		var info = hs_files.options[hs_files.selectedIndex].getAttribute('info');\r\n		var access = hs_files.options[hs_files.selectedIndex].getAttribute('access');\r\n		if(access){\r\n			jQuery.ajax({\r\n                type: \"POST\",\r\n                url: \"" + DataFactory.Instance.IConfig.RootDir() + "ImageStoreNet/WS/Ajax/AjaxLinkService.asmx/GetSmallThumbnailImageById\",\r\n                data: \"{'id':  \"+id+\" }\",\r\n                contentType: \"application/json; charset=utf-8\",\r\n                dataType: \"json\",\r\n                success: function(msg) {\r\n                    im_preview.src = msg.d;\r\n                },\r\n                error: function(xhr, err) {\r\n                    alert(\"readyState: \" + xhr.readyState + \"\\nstatus: \" + xhr.status);\r\n                    alert(\"responseText: \" + xhr.responseText);\r\n                }\r\n            });\r\n		\r\n			if(info){\r\n				im_preview.alt = info;\r\n			}else{\r\n				im_preview.alt = '" + Translate("/ImageStoreEPi/Edit/FileList/PreviewFile") + "';\r\n			}\r\n			im_preview.style.display = '';\r\n		}\r\n		else{\r\n			im_preview.src = '" + DataFactory.Instance.IConfig.RootDir() + "imagestorenet/images/previewimage.gif';\r\n			alert('" + Translate("/ImageStoreEPi/Edit/FileList/NoAccess") + "');\r\n		}\r\n	}else{\r\n		im_preview.src = '" + DataFactory.Instance.IConfig.RootDir() + "imagestorenet/images/previewimage.gif';\r\n	}	\r\n}\r\n\r\n</script>\r\n";
			this.Controls.Add(new LiteralControl(js));

		}

        
        /// <summary>
        /// Gets the file tool tip.
        /// </summary>
        /// <param name="fileData">The file data.</param>
        /// <returns></returns>
        private static string GetFileToolTip(IVFileData fileData)
        {
            // Starts empty, so a null file yields an empty tooltip.
            string fileToolTip = "";
            if (fileData != null)
            {
                // Each line is a translated label, tabs, then the value, ending in a newline.
                fileToolTip += Translate("/ImageStoreEPi/EditImageStore/ShowImage/ImageTitle") + ":\t\t" + fileData.Title + "\n";
                // The album path line appears only when the file has an album.
                if (fileData.Album != null)
                    fileToolTip += Translate("/ImageStoreEPi/EditImageStore/ShowImage/ImageAlbum") + "\t\t" + fileData.Album.Path + "\n";
                fileToolTip += Translate("/ImageStoreEPi/ImageFormat/Format") + "\t\t" + fileData.Extension.ToUpper() + "\n";
                // Width, height, resolution and colour depth are added only for images.
                if (fileData.IsImage)
                {
                    fileToolTip += Translate("/ImageStoreEPi/ImageFormat/Width") + "\t\t" + fileData.Width + "px\n";
                    fileToolTip += Translate("/ImageStoreEPi/ImageFormat/Height") + "\t\t" + fileData.Height + "px\n";
                    fileToolTip += Translate("/ImageStoreEPi/ImageFormat/Resolution") + "\t" + fileData.Resolution + "\n";
                    fileToolTip += Translate("/ImageStoreEPi/ImageFormat/Depth") + "\t" + fileData.ColorDepth + "\n";
                }
                fileToolTip += Translate("/ImageStoreEPi/ImageFormat/OriginalName") + "\t" + fileData.FileName + "\n";
                fileToolTip += Translate("/ImageStoreEPi/ImageFormat/Filesize") + "\t" + DataFactory.ConvertFileSize(fileData.Length) + "\n";
            }
            // Trim drops the final newline left by the last line.
            return fileToolTip.Trim();
		}
	}
}
