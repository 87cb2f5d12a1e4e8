/*
 * Entity with an integer Id, a name and an item count; as an IItem<int> it can be matched by Id
 * through ItemExtensions.Contains. The copy constructor rejects a null source, while CopyFrom
 * overwrites an existing instance.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public class Collection : IItem<int>
    {
        public int Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public int NumberOfItems
        {
            get;
            set;
        }

        public Collection()
        {
        }

        public Collection(Collection collection)
        {
            // Guard clause
            if (collection == null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            Id = collection.Id;
            Name = collection.Name;
            NumberOfItems = collection.NumberOfItems;
        }

        /// <summary>
        /// Overwrites all three properties in place, so other holders of this instance see the new
        /// values.
        /// </summary>
        public void CopyFrom(Collection collection)
        {
            Id = collection.Id;
            Name = collection.Name;
            NumberOfItems = collection.NumberOfItems;
        }
    }
}
