using System.Collections;
using System.Security.Principal;
using System.Web;
using EPiServer.Configuration;
using ImageStoreNET.Classes.Handlers;
using ImageStoreNET.Classes.Util;
using ImageStoreNET.Developer.Core;
using ImageStoreNET.Developer.Filters;
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer;
using EPiServer.Core;
using Beldavia.Util;
using QuasaRo.EPiServer6.Legacy.Developer.Filters;
using EPiServer.Web;

namespace ImageStoreNET.Developer.WebControls
{
	/// <summary>
	/// A web control that binds or holds IVAlbumData tree structure
	/// </summary>
	[ParseChildren(ChildrenAsProperties = true)]
	[ToolboxData("<{0}:IVAlbumTreeData runat=server></{0}:IVAlbumTreeData>")]
	public class IVAlbumTreeData : Control, IEnumerable 
	{	
		/// <summary>
		/// Keys shared by ViewState and the request query; a request value overrides the ViewState
		/// value for the same setting.
		/// </summary>
		internal static readonly string ALBUM_ID = "_ivalbumid";
		internal static readonly string ALBUM_PROPERTY = "_ivalbumproperty";
		internal static readonly string NR_OF_LEVELS = "_ivnrOfLevels";
		internal static readonly string EXPAND_ALL = "_ivexpandAll";
		internal static readonly string OPEN_ALBUM = "_ivopenalbum";

		private IVAlbumDataCollection _albumDataCollection = null;
		private Object _dataSource = null;
		private IVAlbumData _rootAlbum = null;

		/**<summary>Number of levels</summary>*/
		public int NumberOfLevels
		{
			get
			{
				if(!String.IsNullOrEmpty(HttpContext.Current.Request[NR_OF_LEVELS]))
				{
					// int.Parse throws on a non-numeric request value; there is no fallback to
					// ViewState then.
					return int.Parse(HttpContext.Current.Request[NR_OF_LEVELS]);
				}
				// Unboxing assumes the constructor stored a value; a null ViewState entry would
				// throw here.
				return (int) this.ViewState[NR_OF_LEVELS];
			}
			set
			{
				this.ViewState[NR_OF_LEVELS] = value;
			}
		}

		/**<summary>Expand all</summary>*/
		public bool ExpandAll
		{
			get
			{
				return (bool) this.ViewState[EXPAND_ALL];
			}
			set
			{
				this.ViewState[EXPAND_ALL] = value;
			}
		}

		/**<summary>Open an album</summary>*/
		public int OpenAlbum
		{
			get
			{
				if(!String.IsNullOrEmpty(HttpContext.Current.Request[OPEN_ALBUM]))
				{
					return int.Parse(HttpContext.Current.Request[OPEN_ALBUM]);
				}
				return (int) this.ViewState[OPEN_ALBUM];
			}
			set
			{
				this.ViewState[OPEN_ALBUM] = value;
			}
		}

		/**<summary>Hard, absolute id of the album to start it</summary>*/
		[Bindable(true)]
		public int AlbumId
		{
			get
			{
				if(!String.IsNullOrEmpty(HttpContext.Current.Request[ALBUM_ID]))
				{
					return int.Parse(HttpContext.Current.Request[ALBUM_ID]);
				}
				return (int) this.ViewState[ALBUM_ID];
			}
			set
			{
				this.ViewState[ALBUM_ID] = value;
			}
		}

		/**<summary>Key (property name) of the album to start from</summary>*/
		[Bindable(true)]
		public string AlbumProperty
		{
			get
			{
				if(!String.IsNullOrEmpty(HttpContext.Current.Request[ALBUM_PROPERTY]))
				{
					return HttpContext.Current.Request[ALBUM_PROPERTY];
				}
				return ViewState[ALBUM_PROPERTY] as string;
			}
			set
			{
				ViewState[ALBUM_PROPERTY] = value;
			}
		}

		/**<summary>A data source to pick data from instead of datasource</summary>*/
		public object DataSource
		{
			get
			{
				return _dataSource;
			}
			set
			{
				_dataSource = value;
			}
		}

		/**<summary>How to sort the album tree</summary>*/
		[Bindable(true)]
		public IVAlbumSortBy SortBy
		{
			get
			{
				if( ViewState[SORT_BY] == null )
				{
					return IVAlbumSortBy.None;
				}
				return (IVAlbumSortBy) ViewState[SORT_BY];
			}
			set
			{
				ViewState[SORT_BY] = value;
			}
		}

		/**<summary>Sort direction</summary>*/
		[Bindable(true)]
		public IVSortDirection SortDirection
		{
			get
			{
				if( ViewState[SORT_DIRECTION] == null )
				{
					return IVSortDirection.Descending;
				}
				return (IVSortDirection) ViewState[SORT_DIRECTION];
			}
			set
			{
				ViewState[SORT_DIRECTION] = value;
			}
		}

		/**<summary>The album to be used as root album</summary>*/
		internal IVAlbumData RootAlbum
		{
			get
			{
				return _rootAlbum;
			}
			set
			{
				_rootAlbum = value;
			}
		}

		/// <summary>
		/// Seeds every ViewState-backed setting so the unboxing getters never see null.
		/// NumberOfLevels -1 is passed unchanged to the data factory.
		/// </summary>
		public IVAlbumTreeData()
		{
			AlbumId        = 0;
			NumberOfLevels = -1;
			ExpandAll      = false;
			OpenAlbum      = 0;
		}

		/**<summary>Add albums</summary>*/
		private void AddAlbums()
		{	
			// Runs before the cache check so a page property can replace AlbumId on each access.
			ParseRootAlbum();
			// The collection is built once per data bind; DataBind resets it to null to force a
			// rebuild.
			if(_albumDataCollection == null)
			{	
				_albumDataCollection = new IVAlbumDataCollection();
				if(DataSource != null)
				{
					// DataSource must be IEnumerable of IVAlbumData; any other element type throws
					// on the cast.
					IEnumerator enumerator = ((IEnumerable) DataSource).GetEnumerator();
					enumerator.Reset();							
					while(enumerator.MoveNext())
					{
						_albumDataCollection.Add((IVAlbumData) enumerator.Current);
					}
					enumerator.Reset();
				}
				else if(AlbumId > 0)
				{				
					if(ExpandAll)
					{
						_albumDataCollection.AddRange(IVDataFactory.GetCompleteAlbumTree(AlbumId,NumberOfLevels));					
					}
					else
					{
						_albumDataCollection.AddRange(IVDataFactory.GetAlbumTree(AlbumId, OpenAlbum, NumberOfLevels));					
					}
				}
				if(_albumDataCollection.Count > 0)
				{
					// The first album returned is treated as the root of the tree.
					RootAlbum = _albumDataCollection[0];
				}
				// Sorting is attached as a filter handler, so it runs together with any user
				// handlers in ExecFilters.
				CreateSortFilters();
				ExecFilters(_albumDataCollection);
			}
		}

		/**<summary>Parse root album using current page data</summary>*/
		private void ParseRootAlbum()
		{
			if(AlbumProperty != null)
			{
				// Requires the hosting page to be a PageBase; any other page type throws on the
				// cast.
				PageData page = ((PageBase) Page).CurrentPage;
				object o = null;
				try
				{
					// Failures reading the page property are swallowed, leaving AlbumId as it was.
					o = page[AlbumProperty];
				}
				catch(Exception)
				{}
				if(AlbumProperty != null && o != null)
				{	
					try
					{
						// Only a boxed int is accepted; other value types fail the unbox and are
						// ignored.
						AlbumId = (int)o;
					}
					catch{}
				}
			}
		}
		
		/**<summary>Upon each access to the albums collection new queries i executed</summary>*/
		protected IVAlbumDataCollection GetAlbums()
		{
			AddAlbums();			
			return _albumDataCollection;
		}

		/**<summary>Databinds</summary>*/
		public override void DataBind()
		{
			// Clearing the cache makes the next enumeration query the albums again.
			_albumDataCollection = null;
			
			base.OnDataBinding(EventArgs.Empty);

			// Let the page and all child controls to do the framework datbinding
			// This is needed for using databinding expressions <%# GetAlbums() %>
			// These will first be executed when the albums collection is enumerated by the repeater
			// Otherwise they are executed when the albums collection is asked for
			// and this databind method gets called before the repeater has bound.
			this.Controls.Clear();

            // Child controls are rebuilt from scratch before binding so they bind against the
            // fresh collection.
            this.ClearChildViewState();
            this.ChildControlsCreated = false;
            this.CreateChildControls();
            this.ChildControlsCreated = true;

            this.TrackViewState();

            // Children bind after the collection is reset, so their expressions enumerate the new
            // data.
            for (int i = 0; i < Controls.Count; i++)
            {
                Controls[i].DataBind();
            }
		}

        /**<summary>Enumerator that returns an IVAlbumDataEnumerator from the albums collection</summary>*/
		public IEnumerator GetEnumerator()
		{
			AddAlbums();
			return _albumDataCollection.GetEnumerator();
		}

		/**<summary>Create sorting filters</summary>*/
	    protected virtual void CreateSortFilters()
		{
			// With SortBy None no sort filter is added, keeping the order from the source.
			if(SortBy != IVAlbumSortBy.None)
			{				
				IVAlbumFilterSort sorter = new IVAlbumFilterSort(SortBy,SortDirection);
				// Each AddAlbums rebuild adds another sorter handler, since handlers are never
				// removed here.
				Filter += new IVAlbumFilterEventHandler(sorter.Filter);
			}			
		}

		private IVAlbumFilterEventHandler _filterEventHandler;
		
		/**<summary>Album filtering event</summary>*/
		public event IVAlbumFilterEventHandler Filter
		{
			add { _filterEventHandler += value; }
			remove { _filterEventHandler -= value; }
		}

		/**<summary>Exec event handlers</summary>*/
		protected void ExecFilters(IVAlbumDataCollection albums)
		{
			if(_filterEventHandler != null)
			{
				_filterEventHandler(this, new IVAlbumFilterEventArgs(albums));
			}
		}
		
		internal static readonly string SORT_BY = "_ivalbumsortby";
		internal static readonly string SORT_DIRECTION = "_ivalbumsortdirection";
    }
}
