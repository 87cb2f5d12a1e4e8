/*
 * Renders the current page's image list as an HTML table. It reads a list id from the page
 * property named by PropertyName and asks DataFactory for that list's column count and show type.
 * If the id is a list, it loads the list's images and selected metadata fields. Each image adds an
 * optional thumbnail cell, a nested table of encoded metadata pairs with a download link, and a
 * spacer cell, and a blank row is added between rows of images. OnInit hooks an empty Page_Load
 * handler to Load.
 */
using System;
using System.Web;
using System.Web.UI.HtmlControls;
using EPiServer;
using EPiServer.Core;
using EPiServer.Web.WebControls;
using EPiServer.PlugIn;
using EPiServer.Web.PropertyControls;
using ImageStoreNET.Classes;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Util;
using DataFactory = ImageStoreNET.Classes.Data.DataFactory;

namespace ImageStoreNET
{
	/// <summary>
	/// A property containing a list of images
	/// </summary>
	[Obsolete("Implement migration strategy for this property")]
	public class ImageListProperty : EPiServer.Web.WebControls.Property
	{
		private void Page_Load(object sender, System.EventArgs e)
		{
		}

		protected override void CreateChildControls()
		{
			// Clearing first means a repeated call rebuilds the table rather than adding a second
			// one.
			this.Controls.Clear();
			PageBase tempPage = (PageBase) this.Page;
			PageData pd = tempPage.CurrentPage;
			int columns, catagoryConfig;
			byte showType;
			PropertyNumber imageListProperty = (pd.Property[base.PropertyName] as PropertyNumber);
			// Stays 0 when the property is missing, not a PropertyNumber, or has no value, and 0
			// is then passed to GetImageList.
			int emgId = 0;
			if(imageListProperty != null && imageListProperty.Value != null)
			{
				int pageDefId = imageListProperty.PageDefinitionID;
				emgId = (int)imageListProperty.Value;
			}

			DataObjectList imageList = new DataObjectList();
			MetaDataList metadatas = new MetaDataList();
			// A false result skips all building, so the control renders nothing.
			bool isImageList = DataFactory.Instance.GetImageList(emgId, out columns, out catagoryConfig, out showType);
			if(isImageList)
			{

				DataFactory.Instance.GetImageListImages(emgId, imageList, true);
				DataFactory.Instance.GetSelectedMetaData(emgId, metadatas);

				HtmlTable table = new HtmlTable();
				table.Border = 0;
				table.CellPadding = 2;
				HtmlTableRow row = new HtmlTableRow();
				table.Controls.Add(row);
				for(int i=0; imageList != null && i<imageList.Count; i++)
				{
					string thumbnailUrl;
					// Show type 2 uses big thumbnails, and every other show type uses small ones.
					if(showType == 2)
					{
						thumbnailUrl = UrlFactory.GetBigThumbnailUrl(imageList[i].Id);
					}
					else
					{
						thumbnailUrl = UrlFactory.GetSmallThumbnailUrl(imageList[i].Id);
					}

					// Opens a new row every `columns` images after the first. For example, with
					// columns 3 the images at indexes 3 and 6 start rows. A blank row goes in
					// first, with colspan 6 for show type 1 and 3 otherwise.
					if(i != 0 && i%columns == 0)
					{
						HtmlTableRow temprow = new HtmlTableRow();
						HtmlTableCell tmpcell = new HtmlTableCell();
						if(showType == 1)
						{
							tmpcell.ColSpan = columns * 2;
						}
						else
						{
							tmpcell.ColSpan = columns;
						}
						tmpcell.InnerHtml = "&nbsp;";
						temprow.Controls.Add(tmpcell);
						table.Controls.Add(temprow);

						row = new HtmlTableRow();
						table.Controls.Add(row);
					}

					string downloadUrl = UrlFactory.GetDownloadUrl(imageList[i].Id);
				
					// Only show types 1 and 2 get a clickable thumbnail cell, so other types show
					// metadata and a link only.
					if(showType == 1 || showType == 2)
					{
						HtmlTableCell imageCell = new HtmlTableCell();
						imageCell.VAlign = "top";
						imageCell.Align = "center";
						imageCell.InnerHtml = "<a href='" + downloadUrl + "' target='_blank'><img src='" + thumbnailUrl + "' border='0'></a>";
						row.Controls.Add(imageCell);
					}

					HtmlTable tempTable = new HtmlTable();
					tempTable.CellPadding = 0;
					tempTable.CellSpacing = 1;
					tempTable.Border = 0;
					tempTable.Height = "100%";
					foreach(MetaData metaData in metadatas)
					{
						HtmlTableRow tempRow = new HtmlTableRow();
						HtmlTableCell cell1 = new HtmlTableCell();
						HtmlTableCell cell2 = new HtmlTableCell();
						cell1.VAlign = "top";
						cell2.VAlign = "top";
						cell1.InnerHtml = "<b>" + HttpUtility.HtmlEncode(metaData.TranslatedName) + ":</b>&nbsp;";
						// Finds this image's value for each selected field by id; a missing field
						// or null value leaves a non-breaking space.
						MetaData tempMetaData = imageList[i].MetaData.GetMetaDataByMetaDataId(metaData.MetaDataId);
						if(tempMetaData != null && tempMetaData.Value != null)
						{
							cell2.InnerHtml = HttpUtility.HtmlEncode(tempMetaData.Value);
						}
						else
						{
							cell2.InnerHtml = "&nbsp;";
						}
						tempRow.Controls.Add(cell1);
						tempRow.Controls.Add(cell2);
						tempTable.Controls.Add(tempRow);
					}
					HtmlTableRow downloadLinkRow = new HtmlTableRow();
					HtmlTableCell downloadLinkCell = new HtmlTableCell();
					downloadLinkCell.ColSpan = 2;
					// Link text comes from the translation key, and the same download URL is used
					// as on the thumbnail.
					downloadLinkCell.InnerHtml = "<br>" + "<a href='" + downloadUrl + "' target='_blank'>" + TranslateClass.Translate("/ImageStoreEPi/Application/ShowImage/DownloadLink") + " >></a>";
					downloadLinkRow.Controls.Add(downloadLinkCell);
					tempTable.Controls.Add(downloadLinkRow);

					HtmlTableCell linkoTextCell = new HtmlTableCell();
					linkoTextCell.VAlign = "top";
					linkoTextCell.Controls.Add(tempTable);
					row.Controls.Add(linkoTextCell);
					HtmlTableCell emptyCell = new HtmlTableCell();
					emptyCell.InnerHtml = "&nbsp;";
					// This 15-wide cell spaces images apart within a row.
					emptyCell.Width = "15";
					row.Controls.Add(emptyCell);
				}

				this.Controls.Add(table);
			}
			// Set even when no list was found, so the empty result counts as built.
			this.ChildControlsCreated = true;

		}

		protected override void OnInit(EventArgs e)
		{
			// Hooks Page_Load to Load before the base Init runs.
			InitializeComponent();
			base.OnInit (e);
		}

		private void InitializeComponent()
		{
			this.Load += new System.EventHandler(this.Page_Load);
		}
	}
}
