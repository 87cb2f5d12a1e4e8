/*
 * Read-only holder for a numeric id, a file name and an original name, all set once through the
 * constructor.
 */
using System;

namespace QuasaRo.Installation.Classes
{
    public class IVFileObject
    {
        Int32 _iD;
        string _fileName;
        string _originalName;

        public int ID
        {
            get { return _iD; } 
            
        }

        public string FileName
        {
            get { return _fileName; }
        }

        public string OriginalName
        {
            get { return _originalName; }
        }

        /// <summary>
        /// Arguments are stored as given; nothing is checked.
        /// </summary>
        public IVFileObject(Int32 id, string filename, string originalName)
        {
            _iD = id;
            _fileName = filename;
            _originalName = originalName;
        }
    }
}
