/*
 * A templated control that lists the metadata entries of one file. It renders an optional header,
 * one ItemTemplate instance per entry, and an optional footer. Each item's container receives its
 * IVMetaData entry, while header and footer containers receive null. The metadata comes lazily
 * from the MetaData property, which uses FileId, then DataSource, then an ancestor IFileSource.
 * DataBind clears that cache so each bind reads the current source again. The same collection is
 * exposed through IEnumerable.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using ImageStoreNET.Developer.Core;

namespace ImageStoreNET.Developer.WebControls
{
    /// <summary>
    /// Represents a QuasaRo list control.
    /// </summary>
    [ParseChildren(ChildrenAsProperties = true), ToolboxData("<{0}:IVMetaDataList runat=server></{0}:IVMetaDataList>")]
    public class IVMetaDataList : Control, INamingContainer, IEnumerable
    {
        private static readonly string FILE_ID = "_ivfileid";

        private ITemplate _itemTemplate;
        private ITemplate _headerTemplate;
        private ITemplate _footerTemplate;
        private IVMetaDataCollection _metaDataCollection;
        /// <summary>
        /// Any IEnumerable whose items are IVMetaData. Other item types make the cast in MetaData
        /// throw.
        /// </summary>
        private object _dataSource;

        /// <summary>
        /// Gets or sets the file id to use.
        /// </summary>
        [Bindable(true)]
        public int FileId
        {
            get { return (int)ViewState[FILE_ID]; }
            set { ViewState[FILE_ID] = value; }
        }

        public object DataSource
        {
            get { return _dataSource; }
            set { _dataSource = value; }
        }

        /// <summary>
        /// Gets the format metadata.
        /// </summary>
        private IVMetaDataCollection MetaData
        {
            get
            {
                // Cached until DataBind resets it. For FileId 7 the entries come from
                // IVFileData(7).MetaData. With FileId at -1 and a DataSource, the entries are
                // copied from the DataSource.
                if (_metaDataCollection == null)
                {
                    if (FileId != -1)
                    {
                        IVFileData currentFile = new IVFileData(FileId);
                        _metaDataCollection = currentFile.MetaData;
                    }
                    else if (_dataSource != null)
                    {
                        // Copies the data source into a new collection, so later changes to the
                        // source are not seen until the next DataBind.
                        _metaDataCollection = new IVMetaDataCollection();
                        IEnumerator result = ((IEnumerable)_dataSource).GetEnumerator();
                        result.Reset();
                        while (result.MoveNext())
                        {
                            _metaDataCollection.Add((IVMetaData)result.Current);
                        }
                        result.Reset();
                    }
                    else
                    {
                        // This branch needs an IFileSource ancestor below the Page to exist.
                        IFileSource fileSource = LoadFileSource();
                        _metaDataCollection = fileSource.CurrentFile.MetaData;
                    }
                }
                return _metaDataCollection;
            }
        }

        /// <summary>
        /// Gets or sets the template to user when displaying the header.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(IVMetaDataTemplateContainer))]
        public ITemplate HeaderTemplate
        {
            get { return _headerTemplate; }
            set { _headerTemplate = value; }
        }

        /// <summary>
        /// Gets or sets the template to user when displaying the footer.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(IVMetaDataTemplateContainer))]
        public ITemplate FooterTemplate
        {
            get { return _footerTemplate; }
            set { _footerTemplate = value; }
        }

        /// <summary>
        /// Gets or sets the template to user when displaying the items.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [TemplateContainer(typeof(IVMetaDataTemplateContainer))]
        public ITemplate ItemTemplate
        {
            get { return _itemTemplate; }
            set { _itemTemplate = value; }
        }

        public IVMetaDataList()
        {
            // -1 is the sentinel meaning no explicit file, and it also keeps the FileId cast from
            // seeing a null ViewState entry.
            FileId = -1;
        }

        /// <summary>
        /// Gets the formats used by this control.
        /// </summary>
        /// <returns></returns>
        protected IVMetaDataCollection GetFormats()
        {
            return MetaData;
        }
        protected override void Render(HtmlTextWriter writer)
        {
            base.RenderChildren(writer);
        }

        /// <summary>
        /// This creates child template controls. The child controls are created based on
        /// the header template, footer template, template and data available.
        /// </summary>
        protected override void CreateChildControls()
        {
            if (_headerTemplate != null)
            {
                // Header and footer containers get a null data item, so their templates cannot
                // bind to a metadata entry.
                Control container = new IVMetaDataTemplateContainer(null);
                _headerTemplate.InstantiateIn(container);
                Controls.Add(container);
            }

            // Because of short-circuit evaluation, the metadata is never loaded when no
            // ItemTemplate is set.
            if (_itemTemplate != null && MetaData.Count != 0)
            {
                for (int i = 0; i < MetaData.Count; i++)
                {
                    // One container per entry, in collection order, so Container-bound expressions
                    // inside the item template see that entry.
                    Control container = new IVMetaDataTemplateContainer(MetaData[i]);
                    _itemTemplate.InstantiateIn(container);
                    Controls.Add(container);
                }
            }

            if (_footerTemplate != null)
            {
                Control container = new IVMetaDataTemplateContainer(null);
                _footerTemplate.InstantiateIn(container);
                Controls.Add(container);
            }
        }

        /// <summary>
        /// Binds the child controls to local data context.
        /// </summary>
        public override void DataBind()
        {
            // Dropping the cache makes this bind pick up a FileId or DataSource assigned since the
            // last read.
            _metaDataCollection = null;
            OnDataBinding(EventArgs.Empty);

            Controls.Clear();
            ClearChildViewState();

            // Resetting the flag and building directly forces the templates to be instantiated
            // again against the fresh metadata.
            ChildControlsCreated = false;

            CreateChildControls();
            ChildControlsCreated = true;

            TrackViewState();

            for (int count = 0; count < Controls.Count; count++)
            {
                Controls[count].DataBind();
            }
        }

        /// <summary>
        /// Gets an enumerator for the <see cref="IVMetaDataCollection" />.
        /// </summary>
        /// <returns></returns>
        public IEnumerator GetEnumerator()
        {
            // Enumerates the same cached collection that CreateChildControls renders.
            return MetaData.GetEnumerator();
        }

        /// <summary>
        /// Loads a file source.
        /// </summary>
        /// <returns></returns>
        private IFileSource LoadFileSource()
        {
            // Walks up from the parent and stops at the Page, which is itself never tested.
            // Returns null if no IFileSource ancestor exists.
            Control current = Parent;
            while (current != Page && current != null)
            {
                if (current is IFileSource)
                {
                    return (IFileSource)current;
                }
                else
                {
                    current = current.Parent;
                }
            }
            return null;
        }
    }
}
