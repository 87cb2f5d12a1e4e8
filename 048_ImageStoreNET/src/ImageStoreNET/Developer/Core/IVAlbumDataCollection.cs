/*
 * Wraps a list of albums in a collection that only accepts IVAlbumData items. Every path through
 * List (the indexer setter, Add, Insert and Remove) runs the CollectionBase hooks below, which
 * reject anything else, null included, with an ArgumentException. AddRange, RemoveRange and Sort
 * work on InnerList directly, so those hooks are not called for them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.CMS.EPiServer;
using ImageStoreNET.Developer.Security;

namespace ImageStoreNET.Developer.Core
{
    public class IVAlbumDataCollection : CollectionBase
    {
        /// <summary>
        /// Sets or gets an IVAlbumData object
        /// </summary>
        public IVAlbumData this[int i] 
        {
            get { return List[i] as IVAlbumData; }
            set { List[i] = value; }
        }

        public IVAlbumDataCollection() : base()
        {
        }

        /// <summary>
        /// Each Album goes through Add, so every wrapped item passes the type check.
        /// </summary>
        internal IVAlbumDataCollection(AlbumList albums)
        {
            foreach (Album album in albums)
                this.Add (new IVAlbumData(album));
        }

        public int Add(IVAlbumData albumData)
        {
            return List.Add(albumData);
        }

        public void AddRange(IVAlbumDataCollection albums)
        {
            // The argument is itself an IVAlbumDataCollection, so its items already passed the
            // type check when they were added to it.
            InnerList.AddRange(albums);
        }

        public void Remove(IVAlbumData albumData)
        {
            List.Remove(albumData);
        }

        public void RemoveRange(int index, int count)
        {
            InnerList.RemoveRange(index, count);
        }

        public int GetIndex(IVAlbumData albumData)
        {
            // Linear scan from the start that returns the first matching position, or -1 when the
            // item is absent or the collection is empty.
            for (int i = 0; i < this.Count; ++i)
            {
                if (this[i] == albumData) return i;
            }
            return -1;
        }

        public void Insert(int index, IVAlbumData albumData)
        {
            List.Insert(index, albumData);
        }

        public void Sort(IComparer comparer)
        {
            InnerList.Sort(comparer);
        }

        protected override void OnInsert(int index, object value)
        {
            // A null value also fails this test, so null items cannot be stored.
            if (!(value is IVAlbumData))
            {
                throw new ArgumentException("value must be of type IVAlbumData.", "value");
            }
        }

        protected override void OnRemove(int index, object value)
        {
            if (!(value is IVAlbumData))
            {
                throw new ArgumentException("value must be of type IVAlbumData.", "value");
            }
        }

        protected override void OnSet(int index, object oldValue, object newValue)
        {
            if (!(newValue is IVAlbumData))
            {
                throw new ArgumentException("newValue must be of type IVAlbumData.", "newValue");
            }
        }

        protected override void OnValidate(object value)
        {
            if (!(value is IVAlbumData))
            {
                throw new ArgumentException("value must be of type IVAlbumData.");
            }
        }
    }
}
