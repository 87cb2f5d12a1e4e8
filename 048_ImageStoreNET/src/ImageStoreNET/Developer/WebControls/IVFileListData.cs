/*
 * A control that gathers IVFileData objects and exposes them as an enumerable collection. Files
 * are appended from DataSource first, then from PopulateFiles (the album and the page's file-list
 * property), and then passed through the Filter event chain. The built-in filters in that chain
 * are the pre-sort hook, the sort, then skip and count. The result is cached in
 * _fileDataCollection until DataBind clears it. All settings except DataSource live in ViewState
 * with defaults set in the constructor. When AlbumProperty is set, the current page's album
 * property overrides AlbumId.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using EPiServer;
using EPiServer.Core;
using EPiServer.Security;
using ImageStoreNET.Developer.Core;
using ImageStoreNET.Developer.Filters;
using ImageStoreNET.Developer.Security;
using ImageStoreNET.Classes.Data;

namespace ImageStoreNET.Developer.WebControls 
{
	[ParseChildren(true), 
		ToolboxData("<{0}:IVFileListData runat=server></{0}:IVFileListData>")
	]
	public class IVFileListData : Control, IEnumerable
	{
		private static readonly string ALBUM_ID = "_ivalbumid";
		private static readonly string ALBUM_PROPERTY = "_ivalbumproperty";
		private static readonly string FILE_LIST_PROPERTY = "_ivfilelistproperty";
		private static readonly string SORT_BY = "_ivsortby";
		private static readonly string SORT_DIRECTION = "_ivsortdirection";
		private static readonly string MAX_COUNT = "_ivmaxcount";
		private static readonly string SKIP_COUNT = "_ivskipcount";
		private static readonly string RECURSIVE = "_ivrecursive";
		/// <summary>
		/// Cached result; null means the files have not been loaded yet.
		/// </summary>
		private IVFileDataCollection _fileDataCollection = null;
		private object _dataSource = null;
		private IVFileFilterEventHandler _filterEventHandler;		

		#region Properties
		/// <summary>
		/// Before child controls exist, this reports the cached count or 0 and does not load
		/// anything.
		/// </summary>
		public int DataCount 
		{
			get
			{
				if (this.ChildControlsCreated)
					return GetFiles().Count;
				else
				{
					if (_fileDataCollection!= null)
						return _fileDataCollection.Count;
					else
						return 0;							
				}
			}
		}


		[Bindable(true)]
		public string FileListProperty 
		{
			get
			{
				return ViewState[FILE_LIST_PROPERTY] != null ? ViewState[FILE_LIST_PROPERTY] as string : null;
			}
			set
			{
				ViewState[FILE_LIST_PROPERTY] = value;
			}
		}
	
		[Bindable(true)]
		public IVFileSortBy SortBy
		{
			// These casts read values the constructor has already stored, so they never unbox a
			// missing key.
			get { return (IVFileSortBy)ViewState[SORT_BY];}
			set { ViewState[SORT_BY] = value;}
		}

		[Bindable(true)]
		public IVSortDirection SortDirection
		{
			get { return (IVSortDirection)ViewState[SORT_DIRECTION];}
			set { ViewState[SORT_DIRECTION] = value;}
		}
		
		[Bindable(true)]
		public int MaxCount
		{
			get { return (int)ViewState[MAX_COUNT];}
			set { ViewState[MAX_COUNT] = value;}
		}

		[Bindable(true)]
		public int SkipCount
		{
			get { return (int)ViewState[SKIP_COUNT];}
			set { ViewState[SKIP_COUNT] = value;}
		}

		[Bindable(true)]
		public bool Recursive
		{
			get { return (bool)ViewState[RECURSIVE];}
			set { ViewState[RECURSIVE] = value;}
		}

		[Bindable(true)]
		public int AlbumId
		{
			get { return (int)ViewState[ALBUM_ID];}
			set { ViewState[ALBUM_ID] = value;}
		}

		[Bindable(true)]
		public string AlbumProperty
		{
			get
			{
				return ViewState[ALBUM_PROPERTY] != null ? ViewState[ALBUM_PROPERTY] as string : null;
			}
			set
			{
				ViewState[ALBUM_PROPERTY] = value;
			}
		}

		public object DataSource 
		{
			get { return _dataSource;}
			set { _dataSource = value;}
		}
	
		#endregion

		public IVFileListData()
		{
			AlbumId = 0;
			Recursive = false;
			// -1 leaves out the count filter, because CreatePostSortFilters adds it only for
			// values of 0 or more.
			MaxCount = -1;
			SkipCount = 0;
			SortBy = IVFileSortBy.Title;
			SortDirection = IVSortDirection.Ascending;
		}
		

		/// <summary>
		/// DataSource must be an IEnumerable of IVFileData; any other element type fails the cast.
		/// </summary>
		private void AddFilesFromDataSource(IVFileDataCollection fdc)
		{			
			if (DataSource != null)
			{
				IEnumerator e1 = ((IEnumerable) DataSource).GetEnumerator();
				e1.Reset();
				while (e1.MoveNext())		
					fdc.Add((IVFileData)e1.Current);
				e1.Reset();
				
			}
		}

		private void AddFilesFromImageList(IVFileDataCollection fdc)
		{	
			if (FileListProperty != null)
			{
				// Requires the hosting page to be a PageBase. A failed property lookup is
				// swallowed, leaving pd2 null so nothing is added.
				PageData pd = ((PageBase)Page).CurrentPage;
				PropertyData pd2 = null;
				try
				{
					pd2 = pd.Property[FileListProperty];
				}
				catch (Exception ex) {}
				if (FileListProperty != null && pd2 != null)
				{
					IEnumerator e1 = ((IEnumerable) pd2).GetEnumerator();
					e1.Reset();
					while (e1.MoveNext())		
						fdc.Add((IVFileData)e1.Current);
					e1.Reset();
				}
			}
		}
		
		private void AddFilesFromAlbumId(IVFileDataCollection fdc)
		{
			// An AlbumId of 0 or less adds nothing. Any exception from IVDataFactory is swallowed
			// and also adds nothing.
			if (AlbumId>0)
			{
				IVFileDataCollection fdc_files  = null;
				try
				{
					if (ImageStoreNET.Classes.Data.DataFactory.Instance.UseLegacyUrls)
						fdc_files = IVDataFactory.GetFiles(AlbumId,Recursive);
					else
						fdc_files = IVDataFactory.GetFiles(AlbumId,Recursive,IVAccessLevel.IgnoreAccess);
				}
				catch 
				{
				}
				if (fdc_files != null)
				{
					IEnumerator e1 = fdc_files.GetEnumerator();
					e1.Reset();
					while (e1.MoveNext())		
						fdc.Add((IVFileData)e1.Current);
					e1.Reset();
				}
			}
		}
		
		private void AddFiles()
		{
			// ParseRootAlbum runs on every call, even when the files are already cached.
			ParseRootAlbum();
			if (_fileDataCollection == null)
			{
				_fileDataCollection  = new IVFileDataCollection();
                AddFilesFromDataSource(_fileDataCollection);
                PopulateFiles(_fileDataCollection);
				// Handlers run in the order they were attached: those added from outside first,
				// then sort, then skip, then count.
				IVFileFilterEventHandler attachedFilters = _filterEventHandler;
				CreatePreSortFilters();
				CreateSortFilters();
				CreatePostSortFilters();
				ExecFilters(_fileDataCollection);
				_filterEventHandler = attachedFilters;
			}
		}

		/// <summary>
		/// Takes the album id from the page property named by AlbumProperty. A property of another
		/// type, or a value that does not cast to int, leaves AlbumId unchanged.
		/// </summary>
		private void ParseRootAlbum()
		{
			if (AlbumProperty != null)
			{
				PageData pd = ((PageBase)Page).CurrentPage;
				PropertyQuasaRoAlbum pd2 = null;
				try
				{
					pd2 = pd.Property[AlbumProperty] as PropertyQuasaRoAlbum;
				}
				catch (Exception ex) {}
				if (AlbumProperty != null && pd2 != null)
				{
					try
					{
						AlbumId = (int)pd2.Value;
					}
					catch {}
				}
			}
		}

		/// <summary>
		/// Loads on the first call after a reset and returns the cached collection afterwards.
		/// </summary>
		protected IVFileDataCollection GetFiles()
		{
			AddFiles();
			return _fileDataCollection;
		}

		protected virtual void CreatePreSortFilters()
		{
		}

		protected virtual void CreateSortFilters()
		{
			// With IVFileSortBy.None no sort is added and files keep their load order.
			if (SortBy != IVFileSortBy.None)
			{
				IVFileFilterSort iffs = new IVFileFilterSort(this.SortBy, this.SortDirection);
				Filter +=  new IVFileFilterEventHandler(iffs.Filter);
			}
		}

		protected virtual void CreatePostSortFilters()
		{
			if (SkipCount>0)
			{
				IVFileFilterSkipCount filter1 = new IVFileFilterSkipCount(SkipCount);
				Filter += new IVFileFilterEventHandler(filter1.Filter);
			}

			if (MaxCount>=0)
			{
				IVFileFilterCount filter2 = new IVFileFilterCount(MaxCount);
				Filter += new IVFileFilterEventHandler(filter2.Filter);
			}
		}


		protected virtual void PopulateFiles(IVFileDataCollection files)
		{
			AddFilesFromAlbumId(files);
			AddFilesFromImageList(files);
		}

		/// <summary>
		/// Clearing the cache forces a reload. The children are rebuilt with ChildControlsCreated
		/// set to true afterwards, so EnsureChildControls will not rebuild them again. Each child
		/// is then bound so expressions in the templates evaluate against their containers.
		/// </summary>
		public override void DataBind()
		{
			_fileDataCollection = null;

			base.OnDataBinding(EventArgs.Empty);

			this.Controls.Clear();
			ClearChildViewState();
			this.ChildControlsCreated = false;
			this.CreateChildControls();
			this.ChildControlsCreated = true;

			this.TrackViewState();

			for (int i=0;i<this.Controls.Count;i++)
				this.Controls[i].DataBind();
		}


		public IEnumerator GetEnumerator()
		{
			AddFiles();
			return this._fileDataCollection.GetEnumerator();
		}

		/// <summary>
		/// Filters created during a load are detached after that run, so each later load adds the
		/// built-in sort, skip and count filters afresh; handlers attached from outside remain.
		/// </summary>
		public event IVFileFilterEventHandler Filter
		{
			add {
				_filterEventHandler += value;
			}
			remove {
				_filterEventHandler -= value;	
			}
		}
		
		/// <summary>
		/// Every handler receives the same event args built around files; with no handlers the
		/// collection stays as loaded.
		/// </summary>
		protected void ExecFilters(IVFileDataCollection files)
		{
			if (_filterEventHandler!=null)
			{				
				IVFileFilterEventArgs evt = new IVFileFilterEventArgs(files);
				_filterEventHandler(this,evt);
			}
		}
		
		
	}
}
