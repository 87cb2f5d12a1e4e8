/*
 * A search variant of IVFileList. It replaces the population step with one call to
 * IVDataFactory.FindFilesWithCriteria, scoped by AlbumId and Recursive. Files from DataSource and
 * the base filters still apply. Rendering follows IVFileList, except that the no-files template
 * appears only when some criterion was given, so an unsubmitted search shows nothing. Only
 * SearchQuery is kept in ViewState; the criteria collections and the category condition must be
 * set again on each request.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using ImageStoreNET.Developer.Core;
using ImageStoreNET.Developer.Filters;

namespace ImageStoreNET.Developer.WebControls 
{
	[ParseChildren(true), ToolboxData("<{0}:IVFileSearch runat=server></{0}:IVFileSearch>")]
	public class IVFileSearch : IVFileList
	{
		private static readonly string SEARCH_QUERY = "_ivsearchquery";
		private IVMetaDataCollection _metaDataCriterias = null;
		private IVCategoryCollection _categoryCriterias = null;
		/// <summary>
		/// Categories combine with Or unless set otherwise.
		/// </summary>
		private IVSearchConditions _catSearch = IVSearchConditions.Or;
		#region Properties

		[Bindable(true)]
		public string SearchQuery
		{
			get 
			{ 
				// An unset query reads as an empty string, never null.
				if (ViewState[SEARCH_QUERY] != null) 
					return (string)ViewState[SEARCH_QUERY];
				else
					return String.Empty;
			}
			set { ViewState[SEARCH_QUERY] = value;}
		}

		public IVMetaDataCollection MetaDataCriterias
		{
			get
			{
				return this._metaDataCriterias;
			}
			set
			{
				this._metaDataCriterias = value;
			}
		}

		public IVCategoryCollection CategoryCriterias
		{
			get
			{
				return this._categoryCriterias;
			}
			set
			{
				this._categoryCriterias = value;
			}
		}

		[Bindable(true)]
		public IVSearchConditions CategorySearchCondition
		{
			get
			{
				return this._catSearch;
			}
			set
			{
				this._catSearch = value;
			}
		}


		#endregion




		public IVFileSearch()
		{			
		}

		/// <summary>
		/// Unlike the base class, nothing is added from AlbumId alone. At least one of the query,
		/// category or metadata criteria must be non-empty before a search runs.
		/// </summary>
		protected override void PopulateFiles(IVFileDataCollection files)
		{
			if ((this.SearchQuery != null && this.SearchQuery.Length>0) 
				|| (this.CategoryCriterias!=null && this.CategoryCriterias.Count>0) 
				|| (this.MetaDataCriterias != null && this.MetaDataCriterias.Count>0))

				files.AddRange((IVFileDataCollection)IVDataFactory.FindFilesWithCriteria(this.AlbumId,this.SearchQuery, this.CategoryCriterias,this.CategorySearchCondition, this.MetaDataCriterias, this.Recursive));
		}

		protected override void CreateChildControls()
		{
			if (!SetDefaultTemplates())
				return;
            
			IVFileDataCollection fdc = GetFiles();
			if (fdc.Count>0)
			{			
				if (this.HeaderTemplate!=null)
				{
					Control wrapper = new IVFileTemplateContainer(null);
					this.HeaderTemplate.InstantiateIn(wrapper);
					this.Controls.Add(wrapper);
				}
				
				int nr = 0;
				for (int i=0;i<fdc.Count;i++)
				{
					Control wrapper = new IVFileTemplateContainer(fdc[i]);
					if (this.NewRowTemplate!=null && i>0)
						if (this.Columns>0)
						{
							if ((nr % Columns) == 0)
							{
								Control wrapper2 = new IVFileTemplateContainer(null);
								this.NewRowTemplate.InstantiateIn(wrapper2);
								this.Controls.Add(wrapper2);
							}

						}


					if (this.NewAlbumTemplate!=null)
						if (this.SortBy == IVFileSortBy.AlbumName)
						{
							if (i==0 || fdc[i].AlbumId!=fdc[i-1].AlbumId)
							{
								Control wrapper2 = new IVAlbumTemplateContainer(fdc[i].Album);
								this.NewAlbumTemplate.InstantiateIn(wrapper2);
								this.Controls.Add(wrapper2);
								nr = 0;
							}					
						}

					if (fdc[i].IsImage)
						this.ImageTemplate.InstantiateIn(wrapper);
					else
						this.DocumentTemplate.InstantiateIn(wrapper);
					this.Controls.Add(wrapper);
					nr++;
				}
				
				if (this.FooterTemplate!=null)
				{
					Control wrapper = new IVFileTemplateContainer(null);
					this.FooterTemplate.InstantiateIn(wrapper);
					this.Controls.Add(wrapper);
				}
			}
			else
			{
				if (this.NoFilesTemplate!=null)
				{
					// An empty result counts as "no files" only when a search was actually
					// requested with some criterion.
					if (this.SearchQuery!=null && this.SearchQuery.Length>0 || (this.CategoryCriterias!=null && this.CategoryCriterias.Count>0 || this.MetaDataCriterias!=null && this.MetaDataCriterias.Count>0))
					{
						Control wrapper = new IVFileTemplateContainer(null);
						this.NoFilesTemplate.InstantiateIn(wrapper);
						this.Controls.Add(wrapper);
					}
				}
			}

		}
		
	
	
	}
}
