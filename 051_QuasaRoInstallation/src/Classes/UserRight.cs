/*
 * Mutable pair of a rights id and its rights value.
 */
using System;

namespace QuasaRo.Installation.Classes
{
    public class UserRight
    {
        private Int32 _iD;

        public Int32 ID
        {
            get { return _iD; }
            set { _iD = value; }
        }
        private Int32 _rightsValue;

        public Int32 RightsValue
        {
            get { return _rightsValue; }
            set { _rightsValue = value; }
        }

        /// <summary>
        /// The rightsId argument becomes the ID property; both values can be changed later.
        /// </summary>
        public UserRight(Int32 rightsId, Int32 rightsValue)
        {
            _iD = rightsId;
            _rightsValue = rightsValue;
        }
    }
}
