/*
 * Holds TreeItem entries in order as a typed wrapper over CollectionBase. The indexer, Add, Insert
 * and Remove pass through List, which runs OnValidate and then the matching On* hook, so null or
 * any other type throws ArgumentException before the inner list changes.
 */
namespace Se.AlteTec.Web.HTMLElements {
    using System;
    using System.Collections;

    public class TreeItemList : CollectionBase {
        public TreeItem this[int i] {
            get {
                return (TreeItem)this.List[i];
            }

            set {
                this.List[i] = value;
            }
        }

        public TreeItemList() {
        }

        /// <summary>
        /// Returns the index the item was appended at, equal to Count before the call.
        /// </summary>
        public int Add(TreeItem treeItem) {
            return this.List.Add(treeItem);
        }

        public void Remove(TreeItem treeItem) {
            this.List.Remove(treeItem);
        }

        /// <summary>
        /// Scans from the front and returns the first index whose entry == the argument, or -1 if
        /// none does.
        /// </summary>
        public int GetIndex(TreeItem treeItem) {
            for (int i = 0; i < Count; i++) {
                if (this[i] == treeItem)
                    return (i);
            }
            return (-1);
        }

        public void Insert(int index, TreeItem treeItem) {
            this.List.Insert(index, treeItem);
        }

        protected override void OnInsert(int index, Object value) {
            if (!(value is TreeItem))
                throw new ArgumentException("value must be of type TreeItem.", "value");
        }

        protected override void OnRemove(int index, Object value) {
            if (!(value is TreeItem))
                throw new ArgumentException("value must be of type TreeItem.", "value");
        }

        protected override void OnSet(int index, Object oldValue, Object newValue) {
            if (!(newValue is TreeItem))
                throw new ArgumentException("newValue must be of type TreeItem.", "newValue");
        }

        /// <summary>
        /// Runs ahead of the other hooks on every List change, so it is the first check to throw.
        /// </summary>
        protected override void OnValidate(Object value) {
            if (!(value is TreeItem))
                throw new ArgumentException("value must be of type TreeItem.");
        }
    }
}
