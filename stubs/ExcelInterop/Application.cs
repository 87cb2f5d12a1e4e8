// Stand-in for Microsoft.Office.Interop.Excel (not served; drives Excel over COM): the workbook host, with no Excel behind it.
namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }

        /// <summary>
        /// The workbook last added, opened or saved.
        /// </summary>
        public Workbook ActiveWorkbook { get; internal set; }

        /// <summary>
        /// Closes every workbook without saving.
        /// </summary>
        public void Quit()
        {
            foreach (var workbook in Workbooks.Open_.ToArray())
            {
                workbook.Close(false);
            }
        }
    }
}
