/*
 * Builds a templated album hierarchy as a flat sequence of child controls. CreateChildControls
 * takes the albums from GetAlbums and links them into AlbumTreeNode objects in TreeNodes, keyed by
 * id and parent id. It then picks a root and emits the header, the indented children and the
 * footer, while AddNode walks each subtree depth first and picks a template per album. Nothing is
 * built unless ItemTemplate is set. SetDefaultTemplates must run before AddNode so the fallback
 * templates are not null.
 */
using System.Collections.Generic;
using System.Web.UI;
using System.Web;
using ImageStoreNET.Developer.Core;

namespace ImageStoreNET.Developer.WebControls
{
    /// <summary>
    /// The IV Album Tree is a hierarchical navigation control which gives the option to interact with the parent-child
    /// hierarchical structure of albums.
    /// </summary>
    [ToolboxData("<{0}:IVAlbumTree runat=server></{0}:IVAlbumTree>")]
    public class IVAlbumTree : IVAlbumTreeData, INamingContainer
    {
        #region Templates

        /// <summary>
        /// Each template is instantiated into a fresh IVAlbumTemplateContainer bound to one album,
        /// so the item, indent and unindent templates can be instantiated many times in one tree.
        /// </summary>
        private ITemplate _itemTemplate;
        private ITemplate _selectedItemTemplate;
        private ITemplate _expandedItemTemplate;
        private ITemplate _selectedExpandedItemTemplate;
        private ITemplate _headerTemplate;
        private ITemplate _footerTemplate;
        private ITemplate _itemHeaderTemplate;
        private ITemplate _itemFooterTemplate;
        private ITemplate _itemIndentTemplate;
        private ITemplate _itemUnindentTemplate;

        [PersistenceMode(PersistenceMode.InnerProperty),
        TemplateContainer(typeof(IVAlbumTemplateContainer))]
        public ITemplate HeaderTemplate
        {
            get { return _headerTemplate; }
            set { _headerTemplate = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        TemplateContainer(typeof(IVAlbumTemplateContainer))]
        public ITemplate FooterTemplate
        {
            get { return _footerTemplate; }
            set { _footerTemplate = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        TemplateContainer(typeof(IVAlbumTemplateContainer))]
        public ITemplate ItemTemplate
        {
            get { return _itemTemplate; }
            set { _itemTemplate = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        TemplateContainer(typeof(IVAlbumTemplateContainer))]
        public ITemplate SelectedItemTemplate
        {
            get { return _selectedItemTemplate; }
            set { _selectedItemTemplate = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        TemplateContainer(typeof(IVAlbumTemplateContainer))]
        public ITemplate ExpandedItemTemplate
        {
            get { return _expandedItemTemplate; }
            set { _expandedItemTemplate = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        TemplateContainer(typeof(IVAlbumTemplateContainer))]
        public ITemplate SelectedExpandedItemTemplate
        {
            get { return _selectedExpandedItemTemplate; }
            set { _selectedExpandedItemTemplate = value; }
        }

        /// <summary>
        /// The item header, footer, indent and unindent templates carry no TemplateContainer
        /// attribute, yet at run time they too are instantiated into IVAlbumTemplateContainer.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate ItemHeaderTemplate
        {
            get { return _itemHeaderTemplate; }
            set { _itemHeaderTemplate = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate ItemFooterTemplate
        {
            get { return _itemFooterTemplate; }
            set { _itemFooterTemplate = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate ItemIndentTemplate
        {
            get { return _itemIndentTemplate; }
            set { _itemIndentTemplate = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        public ITemplate ItemUnindentTemplate
        {
            get { return _itemUnindentTemplate; }
            set { _itemUnindentTemplate = value; }
        }

        #endregion

        /// <summary>
        /// Keys come both from album ids and from ParentAlbumId values, so a key can exist before
        /// the album with that id has been processed.
        /// </summary>
        private Dictionary<int, AlbumTreeNode> _treeNodes = new Dictionary<int, AlbumTreeNode>();

        private Dictionary<int, AlbumTreeNode> TreeNodes
        {
            get { return _treeNodes; }
            set { _treeNodes = value; }
        }

        /// <summary>
        /// Children are appended in the order their albums appear in the GetAlbums result, and that
        /// order is the render order.
        /// </summary>
        private class AlbumTreeNode
        {
            public IVAlbumData IVAlbumData;
            public List<AlbumTreeNode> children = new List<AlbumTreeNode>();

            public AlbumTreeNode(IVAlbumData iVAlbumData)
            {
                IVAlbumData = iVAlbumData;
            }
        }

        /// <summary>
        /// No wrapping tag is written, so all markup comes from the controls added in
        /// CreateChildControls.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            RenderChildren(writer);
        }

        /// <summary>
        /// Example of the linking loop with albums B (id 5, parent 2) then A (id 2, parent 1): B
        /// gets node 5, key 2 gets a placeholder holding B's data, and node 5 joins its children. A
        /// then finds key 2 and replaces the placeholder data with A, a placeholder is made at key
        /// 1, and node 2 joins key 1's children.
        /// </summary>
        protected override void CreateChildControls()
        {
            if (_itemTemplate != null)
            {
                SetDefaultTemplates();

                IVAlbumDataCollection albums = GetAlbums();

                // An empty collection leaves the control with no children at all, not even header
                // or footer.
                if (albums.Count != 0)
                {
                    // Create root albums and their children.
                    foreach (IVAlbumData album in albums)
                    {
                        AlbumTreeNode parentNode = null;        // Should always be set to the albumTreeNode instance representing "this" album.
                        AlbumTreeNode thisNode = null;

                        if (TreeNodes.ContainsKey(album.Id))
                        {
                            // Current album is already a node. Only update the node with a new IVAlbumData (containing the albums children)
                            TreeNodes[album.Id].IVAlbumData = album;
                            parentNode = TreeNodes[album.Id];
                        }
                        else
                        {
                            parentNode = new AlbumTreeNode(album);
                            TreeNodes.Add(album.Id, parentNode);
                        }

                        // A missing parent key gets a placeholder carrying this album's data,
                        // which is overwritten only if that parent album appears later in the
                        // list.
                        if (!TreeNodes.ContainsKey(album.ParentAlbumId))
                        {
                            // Create a node with the parent album if it were not already a node in the collection.
                            // This is the case when we start to resolve albums which are not root albums.
                            thisNode = new AlbumTreeNode(album);
                            TreeNodes.Add(album.ParentAlbumId, thisNode);
                        }

                        // The node is appended whether or not it is already there, so an album id
                        // listed twice is linked twice.
                        TreeNodes[album.ParentAlbumId].children.Add(parentNode);
                    }

                    // Start generating the tree
                    AlbumTreeNode root = null;
                    // The root is never passed to AddNode: its data feeds only the header, footer
                    // and outer indent containers, and only its children become items.
                    // RootAlbum.Id must be a key in TreeNodes, or the indexer throws.
                    if (RootAlbum == null)
                        root = TreeNodes[albums[0].Id];     // Just grab the first root album that is found - should only be one!
                    else
                        root = TreeNodes[RootAlbum.Id];     // Or maybe the specified one!

                    // HeaderTemplate
                    if (_headerTemplate != null)
                    {
                        Control headerControl = new IVAlbumTemplateContainer(root.IVAlbumData);
                        _headerTemplate.InstantiateIn(headerControl);
                        Controls.Add(headerControl);
                    }

                    // Generate the tree
                    if (root.children.Count > 0)
                    {
                        // The outer indent and unindent appear only when the root has children,
                        // bracketing the whole list.
                        if (_itemIndentTemplate != null)
                        {
                            Control childIndentControl = new IVAlbumTemplateContainer(root.IVAlbumData);
                            _itemIndentTemplate.InstantiateIn(childIndentControl);
                            Controls.Add(childIndentControl);
                        }

                        foreach (AlbumTreeNode child in root.children)
                            AddNode(child.IVAlbumData.Id);

                        if (_itemUnindentTemplate != null)
                        {
                            Control childUnindentControl = new IVAlbumTemplateContainer(root.IVAlbumData);
                            _itemUnindentTemplate.InstantiateIn(childUnindentControl);
                            Controls.Add(childUnindentControl);
                        }
                    }

                    // FooterTemplate
                    if (_footerTemplate != null)
                    {
                        Control footerControl = new IVAlbumTemplateContainer(root.IVAlbumData);
                        _footerTemplate.InstantiateIn(footerControl);
                        Controls.Add(footerControl);
                    }

                }
            }
        }

        /// <summary>
        /// Emits one node and its subtree in this order: item header, item, indent, children,
        /// unindent, item footer. For child A with child C this gives header(A), item(A),
        /// indent(A), header(C), item(C), footer(C), unindent(A), footer(A).
        /// </summary>
        private void AddNode(int albumId)
        {
            AlbumTreeNode node = TreeNodes[albumId];

            // Item header
            if (_itemHeaderTemplate != null)
            {
                Control itemHeaderControl = new IVAlbumTemplateContainer(node.IVAlbumData);
                _itemHeaderTemplate.InstantiateIn(itemHeaderControl);
                Controls.Add(itemHeaderControl);
            }

            // Find the correct template
            Control itemControl = new IVAlbumTemplateContainer(node.IVAlbumData);
            
            // Process the current album
            if (node.IVAlbumData.Id == OpenAlbum && node.children.Count > 0)
                _selectedExpandedItemTemplate.InstantiateIn(itemControl);
            else if (node.children.Count > 0)
                _expandedItemTemplate.InstantiateIn(itemControl);
            else if (node.IVAlbumData.Id == OpenAlbum)
                _selectedItemTemplate.InstantiateIn(itemControl);
            else
                _itemTemplate.InstantiateIn(itemControl);

            // Any node with children gets an expanded template, so every level is shown open. An
            // open leaf gets SelectedItemTemplate, and other leaves get ItemTemplate.
            Controls.Add(itemControl);

            // Render the children of the current album
            if (node.children.Count > 0)
            {
                // ChildrenHeader
                if (_itemIndentTemplate != null)
                {
                    // Indent and unindent containers hold the parent album, so those templates can
                    // refer to the album whose children they enclose.
                    Control childIndentControl = new IVAlbumTemplateContainer(node.IVAlbumData);
                    _itemIndentTemplate.InstantiateIn(childIndentControl);
                    Controls.Add(childIndentControl);
                }

                // ChildrenRender
                foreach (AlbumTreeNode child in node.children)
                    AddNode(child.IVAlbumData.Id);

                // ChildrenFooter
                if (_itemUnindentTemplate != null)
                {
                    Control childUnindentControl = new IVAlbumTemplateContainer(node.IVAlbumData);
                    _itemUnindentTemplate.InstantiateIn(childUnindentControl);
                    Controls.Add(childUnindentControl);
                }
            }

            // Item footer
            if (_itemFooterTemplate != null)
            {
                Control itemFooterControl = new IVAlbumTemplateContainer(node.IVAlbumData);
                _itemFooterTemplate.InstantiateIn(itemFooterControl);
                Controls.Add(itemFooterControl);
            }
        }

        /// <summary>
        /// If any of these are not set, use the overriding templates as default.
        /// </summary>
        private void SetDefaultTemplates()
        {
            if (_selectedItemTemplate == null)
                _selectedItemTemplate = _itemTemplate;

            if (_expandedItemTemplate == null)
                _expandedItemTemplate = _itemTemplate;

            // This runs after the selected fallback above. When neither selected template is set,
            // both resolve to ItemTemplate; when only SelectedItemTemplate is set, it also serves
            // the selected-expanded case.
            if (_selectedExpandedItemTemplate == null)
                _selectedExpandedItemTemplate = _selectedItemTemplate;
        }
    }
}
