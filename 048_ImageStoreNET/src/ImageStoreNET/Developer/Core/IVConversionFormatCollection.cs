using System.Collections;
using Classes = ImageStoreNET.Classes;
using ClassData = ImageStoreNET.Classes.Data;

namespace ImageStoreNET.Developer.Core
{
    /// <summary>
    /// Class IVConversionFormatCollection
    /// </summary>
    public class IVConversionFormatCollection : CollectionBase
    {
        /// <summary>
        /// Gets the <see cref="ImageStoreNET.Developer.Core.IVConversionFormat"/> with the specified i.
        /// </summary>
        /// <value></value>
        public IVConversionFormat this[int i]
        {
            get
            {
                return (IVConversionFormat)List[i];
            }
        }

        /// <summary>
        /// Gets the <see cref="ImageStoreNET.Developer.Core.IVConversionFormat"/> with the specified name.
        /// </summary>
        /// <value></value>
        public IVConversionFormat this[string name]
        {
            get
            {
                foreach (IVConversionFormat cf in this.List)
                {
                    // Names match case-insensitively by lowercasing both in the current culture,
                    // and the first match wins. The name must not be null.
                    if (cf.Name.ToLower().Equals(name.ToLower()))
                    {
                        return cf;
                    }
                }
                // If no format has that name, the result is null, not an exception.
                return null;
            }
        }

        /// <summary>
        /// Adding, inserting and removing by value are internal, though CollectionBase still offers
        /// Clear and RemoveAt publicly.
        /// </summary>
        internal IVConversionFormatCollection() { }

        /// <summary>
        /// One entry per source format, in source order, each tied to fileId.
        /// </summary>
        internal IVConversionFormatCollection(ClassData.ConversionFormatList conversionFormatList, int fileId)
        {
            foreach (ClassData.ConversionFormat cf in conversionFormatList)
            {
                this.Add(new IVConversionFormat(cf, fileId));
            }

        }

        internal int Add( IVConversionFormat conversionFormat )
        {
            // Returns the index the format was stored at.
            return (List.Add(conversionFormat));
        }

        internal void Remove(IVConversionFormat conversionFormat)
        {
            List.Remove(conversionFormat);
        }

        internal int GetIndex(IVConversionFormat conversionFormat)
        {
            // Returns the first position whose entry equals conversionFormat under ==, or -1 when
            // none does.
            for (int i = 0; i < this.Count; i++)
                if (this[i] == conversionFormat)
                    return i;
            return -1;
        }

        internal void Insert(int index, IVConversionFormat conversionFormat)
        {
            List.Insert(index, conversionFormat);
        }

        /// <summary>
        /// Performs additional custom processes when inserting a new element at specified position into the instance of the <see cref="T:System.Collections.CollectionBase"/> class.
        /// </summary>
        /// <param name="index">Zero-based index at which to insert value.</param>
        /// <param name="value">New value of the element at index.</param>
        /// <exception cref="T:System.ArgumentException">
        /// Attempted to insert a null value.</exception>
        protected override void OnInsert(int index, object value)
        {
            if (!(value is IVConversionFormat))
                throw new System.ArgumentException("value must be of type IVConversionFormat.", "value");
        }

        /// <summary>
        /// Performs additional custom processes when removing the contents of the instance of the <see cref="T:System.Collections.CollectionBase"/> class.
        /// </summary>
        /// <param name="index">Zero-based index at which to remove value.</param>
        /// <param name="value">Value of the element to remove from index.</param>
        protected override void OnRemove(int index, object value)
        {
            if (!(value is IVConversionFormat))
                throw new System.ArgumentException("value must be of type IVConversionFormat.", "value");
        }

        /// <summary>
        /// Performs additional custom processes when setting a value in the instance of the <see cref="T:System.Collections.CollectionBase"/> class,
        ///  </summary>
        /// <param name="index">Zero-based index at which oldValue can be found.</param>
        /// <param name="oldValue">Value to replace with newValue.</param>
        /// <param name="newValue">New value of the element at index.</param>
        /// <exception cref="T:System.ArgumentException">
        /// Attempted to place a null value in the collection.</exception>
        protected override void OnSet(int index, object oldValue, object newValue)
        {
            if (!(newValue is IVConversionFormat))
                throw new System.ArgumentException("newValue must be of type IVConversionFormat.", "newValue");
        }

        /// <summary>
        /// Performs additional custom processes when validating a value. 
        ///  </summary>
        /// <param name="value">Object representation of a <see cref="IVConversionFormat"/> Object.</param>
        /// <exception cref="T:System.ArgumentException">
        /// value is null or of the incorrect type.</exception>
        protected override void OnValidate(object value)
        {
            // CollectionBase calls this before every insert, remove and set, so null or any other
            // type is rejected before the list changes. The three checks above repeat it.
            if (!(value is IVConversionFormat))
                throw new System.ArgumentException("value must be of type IVConversionFormat.");
        }
    }
}
