// Stand-in for Microsoft.Office.Interop.Excel (not served; drives Excel over COM): the sheets of a workbook.
using System;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Sheets
    {
        private readonly Workbook _workbook;

        internal Sheets(Workbook workbook)
        {
            _workbook = workbook;
        }

        /// <summary>
        /// By name, or by position from 1; throws when there is no such sheet, as Excel does.
        /// </summary>
        public object this[object Index]
        {
            get
            {
                IXLWorksheet sheet;
                if (Index is string name)
                {
                    if (!_workbook.Book.Worksheets.TryGetWorksheet(name, out sheet))
                        throw new ArgumentException("No sheet named '" + name + "' in the workbook.", nameof(Index));
                }
                else
                {
                    sheet = _workbook.Book.Worksheet(Convert.ToInt32(Index));
                }
                return new Worksheet(sheet);
            }
        }
    }
}
