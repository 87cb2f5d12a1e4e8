/*
 * A templated web control that turns the filtered file collection from IVFileListData into child
 * controls and renders only those children. CreateChildControls first lets SetDefaultTemplates
 * fill the image and document templates from ItemTemplate. It then adds a header, one container
 * per file built from the image or document template, optional row breaks every Columns files and
 * album headings when sorting by album name, then a footer. With no files, only the no-files
 * template is added. Columns is kept in ViewState so it survives postbacks.
 */
using System.Web;
using System.Web.UI;
using ImageStoreNET.Developer.Core;
using ImageStoreNET.Developer.Filters;

namespace ImageStoreNET.Developer.WebControls 
{
	[ ToolboxData("<{0}:IVFileList runat=server></{0}:IVFileList>")]

	public class IVFileList : IVFileListData, INamingContainer
	{
		/// <summary>
		/// ViewState key under which Columns is stored.
		/// </summary>
		private static readonly string NR_OF_COLUMNS = "_ivnrofcolumns";
		#region Private member variables
		private ITemplate _itemTemplate = null;
		private ITemplate _documentTemplate = null;
		private ITemplate _imageTemplate = null;
		private ITemplate _headerTemplate = null;
		private ITemplate _footerTemplate = null;
		private ITemplate _newRowTemplate = null;
		private ITemplate _newAlbumTemplate = null;
		private ITemplate _noFilesTemplate = null;
		#endregion

		#region Properties
		[PersistenceMode(PersistenceMode.InnerProperty),
		TemplateContainer(typeof(IVFileTemplateContainer))]
		public ITemplate HeaderTemplate
		{	
			get
			{
                return this._headerTemplate;
			}
			set
			{	
				this._headerTemplate = value;
			}
		}
		[PersistenceMode(PersistenceMode.InnerProperty),
		TemplateContainer(typeof(IVFileTemplateContainer))]
		public ITemplate FooterTemplate
		{	
			get
			{
				return this._footerTemplate;
			}
			set
			{	
				this._footerTemplate = value;
			}
		}

		[PersistenceMode(PersistenceMode.InnerProperty),
		TemplateContainer(typeof(IVFileTemplateContainer))]
		public ITemplate ItemTemplate
		{	
			get
			{
				return this._itemTemplate;
			}
			set
			{	
				this._itemTemplate = value;
			}
		}

		[PersistenceMode(PersistenceMode.InnerProperty),
		TemplateContainer(typeof(IVFileTemplateContainer))]
		public ITemplate DocumentTemplate
		{	
			get
			{
				return this._documentTemplate;
			}
			set
			{	
				this._documentTemplate = value;
			}
		}


		[PersistenceMode(PersistenceMode.InnerProperty),
		TemplateContainer(typeof(IVFileTemplateContainer))]
		public ITemplate ImageTemplate
		{	
			get
			{
				return this._imageTemplate;
			}
			set
			{	
				this._imageTemplate = value;
			}
		}

		[PersistenceMode(PersistenceMode.InnerProperty),
		TemplateContainer(typeof(IVFileTemplateContainer))]
		public ITemplate NewRowTemplate
		{	
			get
			{
				return this._newRowTemplate;
			}
			set
			{	
				this._newRowTemplate = value;
			}
		}

		[PersistenceMode(PersistenceMode.InnerProperty),
		TemplateContainer(typeof(IVAlbumTemplateContainer))]
		public ITemplate NewAlbumTemplate
		{	
			get
			{
				return this._newAlbumTemplate;
			}
			set
			{	
				this._newAlbumTemplate = value;
			}
		}

		[PersistenceMode(PersistenceMode.InnerProperty),
		TemplateContainer(typeof(IVFileTemplateContainer))]
		public ITemplate NoFilesTemplate
		{	
			get
			{
				return this._noFilesTemplate;
			}
			set
			{	
				this._noFilesTemplate = value;
			}
		}


		#endregion

		public int Columns
		{
			get
			{
				// A Columns value that was never set reads as 0, which turns row breaks off.
				if (ViewState[NR_OF_COLUMNS]!=null)
					return (int)ViewState[NR_OF_COLUMNS];
				else
					return 0;

			}

			set
			{
				ViewState[NR_OF_COLUMNS]  = value;
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			this.RenderChildren(writer);
		}



		protected override void CreateChildControls()
		{
			// Without an item, image or document template nothing is built, not even the no-files
			// template.
			if (!SetDefaultTemplates())
				return;
            
			IVFileDataCollection fdc = GetFiles();
			if (fdc.Count>0)
			{			
				if (_headerTemplate!=null)
				{
					Control wrapper = new IVFileTemplateContainer(null);
					_headerTemplate.InstantiateIn(wrapper);
					this.Controls.Add(wrapper);
				}
				
				// nr counts the files placed since the last album heading and decides when a row
				// break is due.
				int nr = 0;
				for (int i=0;i<fdc.Count;i++)
				{
					Control wrapper = new IVFileTemplateContainer(fdc[i]);
					// The row check runs before the album check and skips the first file. With
					// Columns 3, breaks come before files 4, 7 and so on. If album A has exactly 3
					// files, nr is 3 at the first file of album B, so a row break is added before
					// B's heading and nr is then reset.
					if (_newRowTemplate!=null && i>0)
						if (this.Columns>0)
						{
							if ((nr % Columns) == 0)
							{
								Control wrapper2 = new IVFileTemplateContainer(null);
								_newRowTemplate.InstantiateIn(wrapper2);
								this.Controls.Add(wrapper2);
							}

						}


					if (_newAlbumTemplate!=null)
						if (this.SortBy == IVFileSortBy.AlbumName)
						{
							// A heading is added whenever the album id differs from the previous
							// file's, so one album stays in a single group only where the sort
							// places its files next to each other.
							if (i==0 || fdc[i].AlbumId!=fdc[i-1].AlbumId)
							{
								Control wrapper2 = new IVAlbumTemplateContainer(fdc[i].Album);
								_newAlbumTemplate.InstantiateIn(wrapper2);
								this.Controls.Add(wrapper2);
								nr = 0;
							}					
						}

					// After SetDefaultTemplates a template can still be null when ItemTemplate is
					// null; the file's container is then added empty.
					if (fdc[i].IsImage)
					{
						if (_imageTemplate!=null)
							_imageTemplate.InstantiateIn(wrapper);
					}
					else if (_documentTemplate!=null)
						_documentTemplate.InstantiateIn(wrapper);
					this.Controls.Add(wrapper);
					nr++;

				}
				
				if (_footerTemplate!=null)
				{
					Control wrapper = new IVFileTemplateContainer(null);
					_footerTemplate.InstantiateIn(wrapper);
					this.Controls.Add(wrapper);
				}
			}
			else
			{
				if (_noFilesTemplate!=null)
				{
					Control wrapper = new IVFileTemplateContainer(null);
					_noFilesTemplate.InstantiateIn(wrapper);
					this.Controls.Add(wrapper);
				}
			}

		}
		
		/// <summary>
		/// Returns false when none of the three templates is set. Otherwise it copies ItemTemplate
		/// into a missing document or image template by overwriting the field, so the copy persists
		/// for later calls.
		/// </summary>
		protected internal bool SetDefaultTemplates()
		{
			if (this._itemTemplate == null && this._imageTemplate==null && this._documentTemplate==null)
				return false;
			else
			{
				if (this._documentTemplate==null)
					this._documentTemplate = this._itemTemplate;
				if (this._imageTemplate==null)
					this._imageTemplate = this._itemTemplate;
				return true;
			}
		}
		
		
		
	
	
	}
}
