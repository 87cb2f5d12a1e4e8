// Stand-in for Microsoft.Office.Interop.Excel (not served; drives Excel over COM): the fill of a block of cells.
using System;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Interior
    {
        private readonly IXLRange _range;

        internal Interior(IXLRange range)
        {
            _range = range;
        }

        /// <summary>
        /// Excel's colour number, 0xBBGGRR.
        /// </summary>
        public dynamic Color
        {
            set
            {
                int bgr = Convert.ToInt32((object)value);
                _range.Style.Fill.BackgroundColor = XLColor.FromArgb(bgr & 0xFF, (bgr >> 8) & 0xFF, (bgr >> 16) & 0xFF);
            }
        }
    }
}
