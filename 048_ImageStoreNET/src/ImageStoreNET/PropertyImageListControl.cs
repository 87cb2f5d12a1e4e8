/*
 * Edits an image-list property on an EPiServer page, where the property's integer value is the id
 * of a stored image list. The ImageStoreNET DataFactory keeps that list's column count, row count,
 * thumbnail size, selected metadata fields and selected images. In edit mode CreateChildControls
 * loads the list and builds a table of text box, radio buttons, list boxes, hidden fields and
 * buttons, then emits a script that receives all their client ids. On save, SavingPage parses the
 * posted hidden fields and writes the list back, and SavedPage then ties the list id to the saved
 * page and its work version. When the list has no id yet (value zero or less), values posted in
 * the request are restored into the controls.
 */
using System;
using System.Collections.Generic;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Beldavia.Web;
using EPiServer.Web.PropertyControls;
using System.ComponentModel;
using EPiServer.Framework.Configuration;
using ImageStoreNET.Classes;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.EPi;
using EPiServer.Web.WebControls;
using DataFactory = ImageStoreNET.Classes.Data.DataFactory;

namespace ImageStoreNET
{
    public class PropertyImageListControl : PropertyNumberControl
    {
        /// <summary>
        /// Serves two purposes: it is the key for registering the ImageList.js include, and it is
        /// the name of the client constructor called in the emitted script ("new
        /// ImageStoreNet_PropertyImageList(...)"), so both must stay in step.
        /// </summary>
        public static string CID = "ImageStoreNet_PropertyImageList";

        TextBox _tbNrOfCols;
        TextBox tb_nrOfRows;

        /// <summary>
        /// Its ID is the property's name and its value is the list id, so the posted form field
        /// carries the current list id under the property name.
        /// </summary>
        HtmlInputHidden _hiPropertyId;
        /// <summary>
        /// Both selection fields start empty on each render and are read by SavingPage as
        /// comma-separated id lists.
        /// </summary>
        HtmlInputHidden _hiSelectedMetaData;
        HtmlInputHidden _hiSelectedImages;
        /// <summary>
        /// Holds the thumbnail size as text: 1 small, 2 large, 0 none, matching the radio button
        /// values.
        /// </summary>
        HtmlInputHidden _hiViewThumbnail;

        string _ePiBasePath;
        string _currentUICultureName;

        /// <summary>
        /// Lazily computed once per control from the configured root directory and forced to end
        /// with a slash, e.g. "/cms" becomes "/cms/", and a null root becomes "/". It is passed to
        /// the client script.
        /// </summary>
        private string EPiBasePath
        {
            get
            {
                if (_ePiBasePath == null)
                {
                    _ePiBasePath = DataFactory.Instance.IConfig.RootDir();
                    if (_ePiBasePath == null)
                        _ePiBasePath = "/";
                    else
                        if (!_ePiBasePath.EndsWith("/"))
                            _ePiBasePath += "/";
                }
                return _ePiBasePath;
            }
        }

        protected void InitializeData(PropertyDataCollection properties)
        {
            InitializeData(properties);
            int dummy = ((PropertyNumber)PropertyData).Number;
        }

        void SavingPage(object sender, PageEventArgs e)
        {
            // Defaults used when a posted value does not parse: 3 columns, 0 rows, small
            // thumbnails.
            int nrOfColumns = 3;
            int nrOfRows = 0;
            int thumnailSize = 1;

            // Creating-page events may carry no PageData yet, so one is built from the page link
            // to read the page id.
            PageData cp = e.Page ?? new PageData(e.PageLink);
            if (cp == null)
                return;

            // Each parse is guarded on its own so one bad field does not lose the others; a
            // failure leaves that setting at its default.
            try
            {
                nrOfColumns = int.Parse(_tbNrOfCols.Text);
            }
            catch (Exception)
            {
            }
            try
            {
                nrOfRows = int.Parse(tb_nrOfRows.Text);
            }
            catch (Exception)
            {
            }
            try
            {
                thumnailSize = int.Parse(_hiViewThumbnail.Value);
            }
            catch (Exception)
            {
            }

            // UpdateImageList receives the id by ref and may replace it. The resulting id is
            // written back into the property so the page stores the link to the list. Metadata and
            // images are written only when the update reports success.
            try
            {
                int id = ((PropertyNumber)PropertyData).Number;
                if (DataFactory.Instance.UpdateImageList(cp.PageLink.ID, -1, PropertyData.PageDefinitionID, ref id, nrOfColumns, nrOfRows, thumnailSize))
                {
                    ((PropertyNumber)PropertyData).Number = id;
                    // Splits the posted metadata ids; empty or unparseable parts become -1. For
                    // example "4,,x,7" gives [4,-1,-1,7], and an empty field gives a single -1.
                    string s = _hiSelectedMetaData.Value;
                    string[] parts = s.Split(new char[] { ',' });
                    int[] ids = new int[parts.Length];
                    for (int i = 0; i < parts.Length; i++)
                    {
                        ids[i] = -1;
                        if (!string.IsNullOrEmpty(parts[i]))
                        {
                            try
                            {
                                ids[i] = int.Parse(parts[i]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    DataFactory.Instance.SetSelectedMetaData(id, ids);

                    // Same parsing for the selected image ids, written against the same list id.
                    s = _hiSelectedImages.Value;
                    parts = s.Split(new char[] { ',' });
                    ids = new int[parts.Length];
                    for (int i = 0; i < parts.Length; i++)
                    {
                        ids[i] = -1;
                        if (!string.IsNullOrEmpty(parts[i]))
                        {
                            try
                            {
                                ids[i] = int.Parse(parts[i]);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    DataFactory.Instance.SetSelectedImages(id, ids);
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Runs after the save, when the page id and work page id are final, and links them to the
        /// list id that SavingPage put into the property.
        /// </summary>
        void SavedPage(object sender, PageEventArgs e)
        {
            PageData cp = e.Page ?? new PageData(e.PageLink);
            if (cp == null)
                return;

            DataFactory.Instance.SetImageListPageIDs(((PropertyNumber)PropertyData).Number, cp.PageLink.ID, cp.WorkPageID);
        }



        /// <summary>
        /// Fetched from the user's language setting on first use and cached per control; an empty
        /// result is fetched again next time.
        /// </summary>
        public virtual string CurrentUICultureName
        {
            get
            {
                if (string.IsNullOrEmpty(_currentUICultureName))
                {
                    _currentUICultureName = DataFactory.Instance.ISecurity.GetCurrentUserLanguage();
                }
                return _currentUICultureName;
            }
        }

        public override void ApplyEditChanges()
        {
            SetValue(_hiPropertyId.Value + "1");
        }


        /// <summary>
        /// Controls and save handlers are set up only when the property renders in edit mode; other
        /// render types get nothing from this method.
        /// </summary>
        protected override void CreateChildControls()
        {
            if (RenderType != EPiServer.Core.RenderType.Edit)
                return;

            ((PageStoreBase)EPiServer.DataFactory.Instance).SavingPage += SavingPage;
            ((PageStoreBase)EPiServer.DataFactory.Instance).SavedPage += SavedPage;
            ((PageStoreBase)EPiServer.DataFactory.Instance).CreatingPage += SavingPage;
            ((PageStoreBase)EPiServer.DataFactory.Instance).CreatedPage += SavedPage;

            PageBase x = (PageBase)Parent.Page;
            int value = ((PropertyNumber)PropertyData).Number;
            int nrOfColumns;
            int nrOfRows;
            byte thumnailSize;
            // Loads the stored settings for the list id held in the property; these become the
            // initial control values.
            DataFactory.Instance.GetImageList(value, out nrOfColumns, out nrOfRows, out thumnailSize);

            // Available metadata is the full metadata list minus the entries already selected for
            // this list.
            MetaDataList avaliableMetaData = DataFactory.Instance.MetaData.Clone;
            MetaDataList selectedMetaData = new MetaDataList();
            DataFactory.Instance.GetSelectedMetaData(value, selectedMetaData);
            foreach (MetaData md in selectedMetaData)
            {
                avaliableMetaData.Remove(md);
            }

            DataObjectList selectedItems = new DataObjectList();
            DataFactory.Instance.GetImageListImages(value, selectedItems);

            _hiPropertyId = new HtmlInputHidden();
            _hiPropertyId.ID = PropertyData.Name;
            _hiPropertyId.Value = value.ToString();
            this.Controls.Add(_hiPropertyId);

            _hiSelectedMetaData = new HtmlInputHidden();
            _hiSelectedMetaData.ID = "_hiSelectedMetaData";
            _hiSelectedMetaData.Value = "";
            this.Controls.Add(_hiSelectedMetaData);

            _hiSelectedImages = new HtmlInputHidden();
            _hiSelectedImages.ID = "_hiSelectedImages";
            _hiSelectedImages.Value = "";
            this.Controls.Add(_hiSelectedImages);

            _hiViewThumbnail = new HtmlInputHidden();
            _hiViewThumbnail.ID = "_hiViewThumbnail";
            _hiViewThumbnail.Value = thumnailSize.ToString();
            this.Controls.Add(_hiViewThumbnail);


            // A value of zero or less means no list is stored yet, so selections are rebuilt from
            // the values posted in this request.
            if (value <= 0)
            {
                if (this.Page.Request[_hiSelectedImages.Name] != null)
                {
                    // Each posted image id is looked up among the already loaded items first;
                    // unparseable ids are skipped by the catch.
                    var items = this.Page.Request[_hiSelectedImages.Name].Split(new char[] { ',' });
                    foreach (var item in items)
                    {
                        try
                        {
                            int id = int.Parse(item);
                            DataObject o = selectedItems.GetDataObjectById(id);
                            if (o == null) // get none cached images too
                            {
                                DataFactory.Instance.GetDataObject(id, out o);
                                if (o != null)
                                {
                                    selectedItems.Add(o);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                if (this.Page.Request[_hiSelectedMetaData.Name] != null)
                {
                    var items = this.Page.Request[_hiSelectedMetaData.Name].Split(new char[] { ',' });
                    foreach (var item in items)
                    {
                        try
                        {
                            int id = int.Parse(item);
                            // An id not found among the available entries gives a null md, and the
                            // exception from md.Name is caught, so that id is skipped. A found
                            // entry moves from available to selected, taken again from the full
                            // metadata list.
                            MetaData md = avaliableMetaData.GetMetaDataByMetaDataId(id);
                            string mdn = md.Name;
                            if (mdn != null)
                            {
                                avaliableMetaData.Remove(md);
                                md = DataFactory.Instance.MetaData.GetMetaDataByMetaDataId(id);
                                if (md != null)
                                    selectedMetaData.Add(md);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Closes the row and cell already open in the surrounding edit table, then opens a
            // 500-wide nested table. Captions and tooltips come from translation keys.
            Controls.Add(new LiteralControl("</td></tr>" +
                "<tr><td colspan=\"2\"><table border=\"0\" width=\"500\"><tr><td colspan=\"4\"><hr></td></tr><tr><td valign=\"top\"><table>" +
                "<tr><td class=\"EP-tableCaptionCell\"><span title=\"" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/NumOfColumnsCaption") + "\" style=\"cursor: default;\">" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/NumOfColumns") + "</span></td><td colspan=\"2\">"));

            _tbNrOfCols = new TextBox();
            _tbNrOfCols.ID = "_tbNrOfCols";
            _tbNrOfCols.Style.Add("width", "140");
            _tbNrOfCols.Text = nrOfColumns.ToString();
            // The value attribute is set as well as Text, so the box shows the stored number in
            // its markup.
            _tbNrOfCols.Attributes.Add("value", nrOfColumns.ToString());
            _tbNrOfCols.CssClass = "EPEdit-inputNumber";
            Controls.Add(_tbNrOfCols);

            // Validates that the column text box parses as a number.
            ParseValidator pvCols = new ParseValidator();
            pvCols.ControlToValidate = _tbNrOfCols.ID;
            Controls.Add(pvCols);

            Controls.Add(new LiteralControl("</td></tr>" +
                "<tr><td class=\"EP-tableCaptionCell\"><span title=\"" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ThumbNailCaption") + "\" style=\"cursor: default;\">" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ThumbNail") + "</span></td><td colspan=\"2\" class=\"EP-tableCaptionCell\">"));

            // The three radio buttons share the name ClientID + "_thumbnail", which makes them one
            // group in the browser. Their values 1, 2 and 0 match the stored thumbnail size, and
            // the one matching it is checked.
            HtmlInputRadioButton thumbSmal = new HtmlInputRadioButton();
            thumbSmal.ID = "rb_small";
            thumbSmal.Name = ClientID + "_thumbnail";
            thumbSmal.Value = "1";
            thumbSmal.Checked = (thumnailSize == 1);
            Controls.Add(thumbSmal);

            Controls.Add(new LiteralControl("<span title=\"" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ThumbNailSmallCaption") + "\" style=\"cursor: default;\">" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ThumbNailSmall") + "</span> "));

            HtmlInputRadioButton thumbBig = new HtmlInputRadioButton();
            thumbBig.ID = "rb_large";
            thumbBig.Name = ClientID + "_thumbnail";
            thumbBig.Value = "2";
            thumbBig.Checked = (thumnailSize == 2);
            Controls.Add(thumbBig);

            Controls.Add(new LiteralControl("<span title=\"" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ThumbNailLargeCaption") + "\" style=\"cursor: default;\">" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ThumbNailLarge") + "</span> "));

            HtmlInputRadioButton thumbNone = new HtmlInputRadioButton();
            thumbNone.ID = "rb_none";
            thumbNone.Name = ClientID + "_thumbnail";
            thumbNone.Value = "0";
            thumbNone.Checked = (thumnailSize == 0);
            Controls.Add(thumbNone);

            Controls.Add(new LiteralControl("<span title=\"" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ThumbNailNoneCaption") + "\" style=\"cursor: default;\">" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ThumbNailNone") + "</span> "));
            Controls.Add(new LiteralControl("</td></tr>" +
                "<tr><td class=\"EP-tableCaptionCell\"><span title=\"" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/MetaDataAvailableCaption") + "\" style=\"cursor: default;\">" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/MetaDataAvailable") + "</span></td><td></td><td class=\"EP-tableCaptionCell\"><span title=\"" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/MetaDataSelectedCaption") + "\" style=\"cursor: default;\">" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/MetaDataSelected") + "</span></td></tr>"));


            Controls.Add(new LiteralControl("<tr><td class=\"EP-tableCaptionCell\">"));
            // Lists the metadata not yet selected, by name, with the metadata id as item value.
            ListBox availableMetaData = new ListBox();
            availableMetaData.ID = "li_avaliableMetaData";
            availableMetaData.SelectionMode = ListSelectionMode.Multiple;
            availableMetaData.Rows = 5;
            availableMetaData.Style.Add("width", "120px");
            foreach (MetaData md in avaliableMetaData)
            {
                availableMetaData.Items.Add(new ListItem(md.Name, md.MetaDataId.ToString()));
            }
            Controls.Add(availableMetaData);
            Controls.Add(new LiteralControl("</td><td class=\"EP-tableCaptionCell\">"));

            // The ">" and "<" buttons have no server-side handlers; their client ids go to the
            // client script.
            HtmlInputButton bu_add = new HtmlInputButton();
            bu_add.ID = "bu_add";
            bu_add.Value = ">";
            bu_add.Attributes.Add("title", TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/MetaDataAdd"));

            HtmlInputButton bu_remove = new HtmlInputButton();
            bu_remove.ID = "bu_remove";
            bu_remove.Value = "<";
            bu_remove.Attributes.Add("title", TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/MetaDataRemove"));

            Controls.Add(bu_add);
            Controls.Add(new LiteralControl("<br>"));
            Controls.Add(bu_remove);
            Controls.Add(new LiteralControl("</td><td class=\"EP-tableCaptionCell\">"));
            HtmlSelect hs_selectedMetaData = new HtmlSelect();
            hs_selectedMetaData.ID = "hs_selectedMetaData";
            hs_selectedMetaData.Multiple = true;
            hs_selectedMetaData.Size = 5;
            hs_selectedMetaData.Style.Add("width", "120px");

            // Selected metadata shows TranslatedName, while the available list shows Name.
            foreach (MetaData md in selectedMetaData)
            {
                hs_selectedMetaData.Items.Add(new ListItem(md.TranslatedName, md.MetaDataId.ToString()));
            }

            Controls.Add(hs_selectedMetaData);

            Controls.Add(new LiteralControl("</td></tr>" +
                "<tr><td colspan=\"3\" class=\"EP-tableCaptionCell\"><span title=\"" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ImagesSelectedCaption") + "\" style=\"cursor: default;\">" + TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ImagesSelected") + "</span></td></tr>" +
                "<tr><td colspan=\"3\" class=\"EP-tableCaptionCell\">"));


            HtmlSelect selectedImages = new HtmlSelect();
            selectedImages.ID = "hs_images";
            selectedImages.Size = 9;
            selectedImages.Multiple = true;
            selectedImages.Style.Add("width", "265px");
            Controls.Add(selectedImages);

            Controls.Add(new LiteralControl("<br>"));

            // Each image is listed as album name, "/", and its default metadata value, with the
            // image id as item value.
            selectedImages.Items.Clear();
            for (int i = 0; i < selectedItems.Count; i++)
            {
                string fullName = selectedItems[i].TranslatedAlbumName + "/" + selectedItems[i].MetaDataDefaultValue;
                string id = selectedItems[i].Id.ToString();
                selectedImages.Items.Add(new ListItem(fullName, id));
            }


            HtmlInputButton bu_addImage = new HtmlInputButton();
            bu_addImage.ID = "bu_addImage";
            bu_addImage.Value = TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ImageAdd");
            bu_addImage.Attributes.Add("title", TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ImageAddCaption"));
            Controls.Add(bu_addImage);

            HtmlInputButton bu_removeImage = new HtmlInputButton();
            bu_removeImage.ID = "bu_removeImage";
            bu_removeImage.Value = TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ImageRemove");
            bu_removeImage.Attributes.Add("title", TranslateClass.Translate("/ImageStoreEPi/Edit/ImageList/ImageRemoveCaption"));
            Controls.Add(bu_removeImage);

            Controls.Add(new LiteralControl("</td></tr>"));


            Controls.Add(new LiteralControl("</table></td><td style=\"width:100%\" valign=\"top\">"));

            // Preview image starts hidden with no source; its client id is handed to the script.
            HtmlImage img = new HtmlImage();
            img.ID = "img_preview";
            img.Style.Add("display", "none");
            img.Src = "";
            Controls.Add(img);

            Controls.Add(new LiteralControl("</td></tr><tr><td></td></tr></table></td></tr><tr><td>"));

            // Includes Embed.aspx from the configured host URL on the page.
            JScriptUtil.RegisterClientScriptIncludeBlock(typeof(Beldavia.Web.JScript.Functions), ImageStoreNET.Classes.Data.DataFactory.Instance.IConfig.HostUrl() + "Embed.aspx", x);
            // ImageList.js is registered once per page under CID, so several image-list properties
            // on one page share a single include.
            if (!this.Page.ClientScript.IsClientScriptBlockRegistered(CID))
            {
                this.Page.ClientScript.RegisterClientScriptBlock(typeof(PropertyImageListControl), CID, "<script type=\"text/javascript\" src='" + ImageStoreNET.Classes.Data.DataFactory.Instance.IConfig.RootDir() + "ImageStoreNet/Scripts/ImageList.js'></script>");
            }

            // DialogManager.js is included with every control instance, without a registration
            // check.
            string t2 = "<script src='" + ImageStoreNET.Classes.Data.DataFactory.Instance.IConfig.RootDir() + "ImageStoreNet/Scripts/DialogManager.js' type='text/javascript'></script>";
            // Calls the client constructor with 17 quoted string arguments: control ids, then base
            // path and culture name. Their order must match the constructor's parameter order in
            // ImageList.js.
            t2 += "<script type=\"text/javascript\">new " + CID + "(" +
                JScriptUtil.GetStringParameterAsJScript(this.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(availableMetaData.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(hs_selectedMetaData.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(_hiSelectedMetaData.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(_hiSelectedImages.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(selectedImages.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(bu_addImage.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(bu_removeImage.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(bu_add.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(bu_remove.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(img.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(_hiViewThumbnail.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(thumbSmal.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(thumbBig.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(thumbNone.ClientID) + "," +
                JScriptUtil.GetStringParameterAsJScript(EPiBasePath) + "," +
                JScriptUtil.GetStringParameterAsJScript(CurrentUICultureName) +
                ");</Script>";


            Controls.Add(new LiteralControl(t2));

            // For a list without an id, posted thumbnail size and column count overwrite the
            // defaults set above. The text box is read by UniqueID because that is its posted
            // field name.
            if (value <= 0)
            {
                if (this.Page.Request[_hiViewThumbnail.Name] != null)
                {
                    _hiViewThumbnail.Value = this.Page.Request[_hiViewThumbnail.Name];
                }

                if (this.Page.Request[_tbNrOfCols.UniqueID] != null)
                {
                    _tbNrOfCols.Text = this.Page.Request[_tbNrOfCols.UniqueID];
                }

            }
        }
    }
}
