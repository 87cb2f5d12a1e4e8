using ImageStoreNET.Developer.Core;

namespace ImageStoreNET.Developer.Filters
{
    /// <summary>
    /// A filter for countin the number of displayed files in a controller.
    /// The number of created delegates depends on the requirements of the partner site.
    /// </summary>
    public class IVFileFilterCount
    {
        private int _count;

        /// <summary>
        /// Number of possible objects.
        /// </summary>
        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }

        /// <summary>
        /// Count constructor.
        /// </summary>
        /// <param name="count">Number of possible objects.</param>
        public IVFileFilterCount(int count)
        {
            _count = count;
        }

        /// <summary>
        /// Filters files-
        /// </summary>
        /// <param name="sender">Filter chain.</param>
        /// <param name="e">Filter arguments.</param>
        public void Filter(object sender, IVFileFilterEventArgs e)
        {
            // A count of zero or less disables the limit.
            if (Count > 0)
            {
                IVFileDataCollection list = e.Files;
                
                // Since upper limit is restricted, we need to trim from the end
                // of the list and not remove the first ones
                if (list.Count > Count)
                {
                    // Keeps the first Count files, e.g. Count 3 on 5 files removes indexes 3 and
                    // 4.
                    list.RemoveRange(Count, list.Count - Count);
                }
            }
        }
    }
}
