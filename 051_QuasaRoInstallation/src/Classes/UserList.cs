/*
 * Keeps User objects in a list that rejects any other value, including null, through
 * CollectionBase's validation hooks, and offers lookups by position, ID and case-insensitive name.
 */
using System;

namespace QuasaRo.Installation.Classes
{
    public class UserList : System.Collections.CollectionBase
    {
        public User this[int i] 
        {
            get { return (User)List[i]; }
            set { List[i] = value; }
        }

        //Constructor:
        public UserList() {}

        public int Add(User user) 
        {
            return List.Add(user);
        }

        public void Remove(User user) 
        {
            List.Remove(user);
        }

        public int GetIndex(User user) 
        {
            // Linear scan comparing with ==; returns the first matching position, or -1 when the
            // user is absent.
            for (int i = 0; i < Count; i++)
                if (this[i] == user) return i; 
            return -1;
        }

        public void Insert(int index, User user) 
        {
            List.Insert(index, user);  
        }

        public User GetById(int id)
        {
            // Returns the first user whose ID matches, or null when none does.
            for (int i = 0; i < Count; i++)
                if (this[i].ID == id) return this[i];

            return null;
        }

        public UserList GetByNameIgnoreCase(string name)
        {
            // Both sides are lowercased with the current culture, so a null name, or a stored user
            // with a null Name, throws here or in the loop.
            name = name.ToLower();
            // A new list, empty when nothing matches, that holds the same User objects as this
            // one.
            UserList arList = new UserList();

            foreach(User user in this)
                if (user.Name.ToLower().Equals(name))
                    arList.Add(user);

            return arList;
        }

        #region Overridden methods
        protected override void OnInsert(int index, object value)
        {
            if (!(value is User))
            {
                throw new ArgumentException("value must be of type User.", "value");
            }
        }

        protected override void OnRemove(int index, object value)
        {
            if (!(value is User))
            {
                throw new ArgumentException("value must be of type User.", "value");
            }
        }

        protected override void OnSet(int index, object oldValue, object newValue)
        {
            if (!(newValue is User))
            {
                throw new ArgumentException("newValue must be of type User.", "newValue");
            }
        }

        /// <summary>
        /// CollectionBase calls this before each insert, set and remove, so null is refused too,
        /// since null is not a User.
        /// </summary>
        protected override void OnValidate(object value)
        {
            if (!(value is User))
            {
                throw new ArgumentException("value must be of type User.");
            }
        }
        #endregion
    }
}
