/*
 * Stores UserRight objects in a CollectionBase-backed list, exposing typed indexing, adding,
 * inserting and removal, plus linear lookups by reference or by ID. The CollectionBase hooks
 * reject any value that is not a UserRight, including null, so the cast in the indexer and the ID
 * reads in GetById rely on that validation.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace QuasaRo.Installation.Classes
{
    public class UserRightList : CollectionBase
    {
        #region Properties

        public UserRight this[int i]
        {
            get
            {
                return (UserRight)this.List[i];
            }

            set
            {
                this.List[i] = value;
            }
        }

        #endregion 

        #region Constructor
        public UserRightList()
        {
        }

        #endregion

        #region Methods

        public int Add(UserRight userRight)
        {
            return this.List.Add(userRight);
        }

        public void Remove(UserRight userRight)
        {
            this.List.Remove(userRight);
        }

        /// <summary>
        /// Scans from the start with the == operator and returns the first matching position, or -1
        /// when the item is absent or the list is empty.
        /// </summary>
        public int GetIndex(UserRight userRight)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i] == userRight)
                    return i;
            }

            return -1;
        }

        public void Insert(int index, UserRight userRight)
        {
            this.List.Insert(index, userRight);
        }

        /// <summary>
        /// Returns the first element whose ID equals id, so with duplicate IDs the later ones are
        /// not returned by this method; yields null when none match.
        /// </summary>
        public UserRight GetById(int id)
        {
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].ID == id)
                    return this[i];
            }
            return null;
        }

        public bool Contains(int id)
        {
            return GetById(id) != null;
        }

        #endregion

        #region CollectionBase Methods

        protected override void OnInsert(int index, object value)
        {
            if (!(value is UserRight))
                throw new ArgumentException("value must be of type UserRight.", "value");
        }


        protected override void OnRemove(int index, object value)
        {
            if (!(value is UserRight))
                throw new ArgumentException("value must be of type UserRight.", "value");
        }


        protected override void OnSet(int index, object oldValue, object newValue)
        {
            if (!(newValue is UserRight))
                throw new ArgumentException("newValue must be of type UserRight.", "newValue");
        }


        /// <summary>
        /// CollectionBase calls this before insert, set and remove, so a null or non-UserRight
        /// object fails here first.
        /// </summary>
        protected override void OnValidate(object value)
        {
            if (!(value is UserRight))
                throw new ArgumentException("value must be of type UserRight.");
        }
        #endregion
    }
}
