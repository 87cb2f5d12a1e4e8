/*
 * Keeps an ordered list of HTML attributes and renders them as the attribute text of a tag. The
 * typed indexer, Add, Insert and Remove all go through CollectionBase's List, which runs the On*
 * overrides below before the inner list changes.
 */
namespace Se.AlteTec.Web.HTMLElements {
    using System;
    using System.Collections;

    /// <summary>
    /// Holds only BeldaviaHTMLAttribute instances; the On* overrides reject any other value, null
    /// included.
    /// </summary>
    public class BeldaviaHTMLAttributeList : CollectionBase {
        public BeldaviaHTMLAttribute this[int i] {
            set {
                this.List[i] = value;
            }

            get {
                return (BeldaviaHTMLAttribute)this.List[i];
            }
        }
        /// <summary>
        /// Joins each pair as key="value", with one space between pairs and none at either end. For
        /// pairs (id, x) and (class, y) it gives id="x" class="y"; an empty list gives an empty
        /// string.
        /// </summary>
        public string Attributes {
            get {
                string ret = "";

                for (int i = 0; i < Count; i++) {
                    ret += this[i].Key + "=\"" + this[i].Value + "\"";
                    if ((i+1) < Count) ret += " ";
                }

                return ret;
            }
        }

        public BeldaviaHTMLAttributeList() {
        }

        /// <summary>
        /// Returns the position the attribute was appended at, which equals Count before the call.
        /// </summary>
        public int Add(BeldaviaHTMLAttribute beldaviaHTMLAttribute) {
            return this.List.Add(beldaviaHTMLAttribute);
        }

        /// <summary>
        /// Wraps the two strings in a new attribute and appends it through the typed Add above, so
        /// the same type checks apply.
        /// </summary>
        public int Add(string key, string attributeValue) {
            return Add( new BeldaviaHTMLAttribute(key, attributeValue) );
        }

        public void Remove(BeldaviaHTMLAttribute beldaviaHTMLAttribute) {
            this.List.Remove(beldaviaHTMLAttribute);
        }

        /// <summary>
        /// Walks from index 0 and returns the first position whose entry == the argument, or -1
        /// when none matches.
        /// </summary>
        public int GetIndex(BeldaviaHTMLAttribute beldaviaHTMLAttribute) {
            for (int i = 0; i < Count; i++) {
                if (this[i] == beldaviaHTMLAttribute) {
                    return( i );
                }
            }
            return (-1);
        }

        public void Insert(int index, BeldaviaHTMLAttribute beldaviaHTMLAttribute) {
            this.List.Insert(index, beldaviaHTMLAttribute);
        }

        protected override void OnInsert(int index, Object value) {
            if (!(value is BeldaviaHTMLAttribute))
                throw new ArgumentException("value must be of type BeldaviaHTMLAttribute.", "value");
        }

        protected override void OnRemove(int index, Object value) {
            if (!(value is BeldaviaHTMLAttribute))
                throw new ArgumentException("value must be of type BeldaviaHTMLAttribute.", "value");
        }

        protected override void OnSet(int index, Object oldValue, Object newValue) {
            if (!(newValue is BeldaviaHTMLAttribute))
                throw new ArgumentException("newValue must be of type BeldaviaHTMLAttribute.", "newValue");
        }

        /// <summary>
        /// CollectionBase calls this before OnInsert, OnRemove and OnSet, so null or a wrong type
        /// is rejected here first.
        /// </summary>
        protected override void OnValidate(Object value) {
            if (!(value is BeldaviaHTMLAttribute))
                throw new ArgumentException("value must be of type BeldaviaHTMLAttribute.");
        }
    }
}
