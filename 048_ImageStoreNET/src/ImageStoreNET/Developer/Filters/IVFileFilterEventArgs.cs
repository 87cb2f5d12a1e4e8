using System;
using ImageStoreNET.Developer.Core;

namespace ImageStoreNET.Developer.Filters
{
    /// <summary>
    /// Event data holding the files to be filtered.
    /// </summary>
    public class IVFileFilterEventArgs : EventArgs
    {
        /// <summary>
        /// Files has no setter, so a filter changes this collection in place instead of replacing
        /// it.
        /// </summary>
        private IVFileDataCollection _files;

        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <value>The files.</value>
        public IVFileDataCollection Files
        {
            get
            {
                return _files;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IVFileFilterEventArgs"/> class.
        /// </summary>
        public IVFileFilterEventArgs()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IVFileFilterEventArgs"/> class.
        /// </summary>
        /// <param name="files">The files.</param>
        public IVFileFilterEventArgs(IVFileDataCollection files)
        {
            // The parameterless constructor passes null here, so Files can be null.
            _files = files;
        }
    }
}
