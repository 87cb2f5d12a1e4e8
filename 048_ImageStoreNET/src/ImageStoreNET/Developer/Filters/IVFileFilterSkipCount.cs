using ImageStoreNET.Developer.Core;
namespace ImageStoreNET.Developer.Filters
{
    /// <summary>
    /// Class IVFileFilterSkipCount
    /// </summary>
    public class IVFileFilterSkipCount
    {
        private int _skipCount = 0;
        /// <summary>
        /// Gets or sets the skip count.
        /// </summary>
        /// <value>The skip count.</value>
        public int SkipCount
        {
            get
            {
                return _skipCount;
            }
            set
            {
                _skipCount = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IVFileFilterSkipCount"/> class.
        /// </summary>
        /// <param name="skipCount">The skip count.</param>
        public IVFileFilterSkipCount(int skipCount)
        {
            _skipCount = skipCount;
        }

        /// <summary>
        /// Filters the specified sender.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="ImageStoreNET.Developer.Filters.IVFileFilterEventArgs"/> instance containing the event data.</param>
        public void Filter(object sender, IVFileFilterEventArgs e)
        {
            // A count of zero or below leaves the list unchanged.
            if (this.SkipCount > 0)
            {
                IVFileDataCollection files = e.Files;
                if (files.Count > this.SkipCount)
                {
                    // Removes the first SkipCount files in place; with 10 files and a count of 3,
                    // the last 7 remain.
                    files.RemoveRange(0, this.SkipCount);
                return;
            }
            // With no more files than the count, such as 3 files and a count of 3, the list is
            // emptied.
            files.Clear();
        }
    }
}
}
