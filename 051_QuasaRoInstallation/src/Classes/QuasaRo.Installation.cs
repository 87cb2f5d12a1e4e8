/*
 * Holds installer data in two types: a collection that accepts only IVFileObject items, and a User
 * record with an ID, a name, an EPiID and a UserRightList. The collection adds and removes items
 * through CollectionBase's inner List, so every change passes through the OnInsert, OnRemove,
 * OnSet and OnValidate checks. Items can be found by reference with GetIndex, or by their ID with
 * GetByID.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections;
using System.Security.AccessControl;
using Microsoft.Win32;
using EPiServer.Installation;
using System.Xml.XPath;

namespace QuasaRo.Installation.Classes
{
    public class IVFileObjectList : System.Collections.CollectionBase
    {
        // Define a default Item property
        public IVFileObject this[int i]
        {
            get { return (IVFileObject)List[i]; }
            set { List[i] = value; }
        }


        public IVFileObjectList()
        {
            
        }

        public int Add(IVFileObject iVFileObject)
        {
            // Returns the zero-based position of the new item, so after three adds the next Add
            // returns 3.
            return List.Add(iVFileObject);
        }

        public void Remove(IVFileObject iVFileObject)
        {
            List.Remove(iVFileObject);
        }

        public int GetIndex(IVFileObject iVFileObject)
        {
            // Find the 0 based index of the specified object by reference.
            // Returns -1 if the object is not found. 
            for (int i = 0; i < Count; i++)
            {
                // Casting both sides to object forces a reference comparison, so two distinct
                // objects with equal contents are never treated as the same item.
                if ((object)this[i] == (object)iVFileObject)
                {
                    return i;
                }
            }
            // If we get here, it wasn't in the list.
            return -1;
        }

        public void Insert(int index, IVFileObject iVFileObject)
        {
            List.Insert(index, iVFileObject);
        }

        /// <summary>
        /// Scans from the start and returns the first item whose ID matches, or null when no item
        /// has that ID.
        /// </summary>
        public IVFileObject GetByID(int id)
        {
            for (int i = 0; i < Count; i++)
            {
                // Null is not an IVFileObject, so the type checks keep null entries out of the
                // list and reading ID here cannot hit a null item.
                if(this[i].ID == id)
                {
                    return this[i];
                }
            }
            return null;
        }


        protected override void OnInsert(int index, object value)
        {
            if (!(value is IVFileObject))
            {
                throw new ArgumentException("value must be of type IVFileObject.", "value");
            }

        }

        protected override void OnRemove(int index, object value)
        {

            if (!(value is IVFileObject))
            {
                throw new ArgumentException("value must be of type IVFileObject.", "value");
            }
        }

        protected override void OnSet(int index, object oldValue, object newValue)
        {
            if (!(newValue is IVFileObject))
            {
                throw new ArgumentException("newValue must be of type IVFileObject.", "newValue");
            }

        }

        /// <summary>
        /// CollectionBase calls this before every insert, remove and set, so any value that is not
        /// an IVFileObject, null included, raises an ArgumentException before the list changes.
        /// </summary>
        protected override void OnValidate(object value)
        {
            if (!(value is IVFileObject))
            {
                throw new ArgumentException("value must be of type IVFileObject.");
            }
        }


    }

    public class User
    {
        
        private int _iD;

        public int ID
        {
            get { return _iD; }
            set { _iD = value; }
        }

        private string _name;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private int _ePiID;

        public int EPiID
        {
            get { return _ePiID; }
            set { _ePiID = value; }
        }

        /// <summary>
        /// Neither constructor sets this, so it stays null until a caller assigns a list.
        /// </summary>
        private UserRightList _userRights;

        public UserRightList UserRights
        {
            get { return _userRights; }
            set { _userRights = value; }
        }

        public User(int id, string name, int epiId)
        {
            _iD = id;
            _name = name;
            _ePiID = epiId;
        }

        /// <summary>
        /// Chains to the full constructor with an EPiID of 0.
        /// </summary>
        public User(int id, string name)
            :this(id ,name, 0)
         {}

    }

}
