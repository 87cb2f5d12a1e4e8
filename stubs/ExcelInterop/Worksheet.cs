// Stand-in for Microsoft.Office.Interop.Excel (not served; drives Excel over COM): one sheet of a ClosedXML workbook.
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Worksheet
    {
        internal IXLWorksheet Sheet { get; }

        internal Worksheet(IXLWorksheet sheet)
        {
            Sheet = sheet;
        }

        /// <summary>
        /// Every cell of the sheet; Cells[row, column] is one cell, from 1.
        /// </summary>
        public Range Cells => new Range(this, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber);

        /// <summary>
        /// Range[cell1, cell2] is the block between two cells (or ranges), Range["A1:C3"] one address.
        /// </summary>
        public RangeAccessor Range => new RangeAccessor(this);

        public class RangeAccessor
        {
            private readonly Worksheet _sheet;

            internal RangeAccessor(Worksheet sheet)
            {
                _sheet = sheet;
            }

            public Range this[object Cell1, object Cell2 = null]
            {
                get
                {
                    var first = ToRange(Cell1);
                    if (Cell2 == null || Cell2 == System.Type.Missing)
                        return first;
                    var second = ToRange(Cell2);
                    return new Range(_sheet,
                        System.Math.Min(first.Row, second.Row), System.Math.Min(first.Column, second.Column),
                        System.Math.Max(first.LastRow, second.LastRow), System.Math.Max(first.LastColumn, second.LastColumn));
                }
            }

            private Range ToRange(object cell)
            {
                if (cell is Range range)
                    return range;
                var address = _sheet.Sheet.Range((string)cell).RangeAddress;
                return new Range(_sheet, address.FirstAddress.RowNumber, address.FirstAddress.ColumnNumber,
                    address.LastAddress.RowNumber, address.LastAddress.ColumnNumber);
            }
        }
    }
}
