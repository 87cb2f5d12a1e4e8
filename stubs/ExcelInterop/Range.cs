// Stand-in for Microsoft.Office.Interop.Excel (not served; drives Excel over COM): a block of cells of a ClosedXML sheet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Range : IEnumerable
    {
        private readonly bool _byRows;

        internal Range(Worksheet worksheet, int row, int column, int lastRow, int lastColumn, bool byRows = false)
        {
            Worksheet = worksheet;
            Row = row;
            Column = column;
            LastRow = lastRow;
            LastColumn = lastColumn;
            _byRows = byRows;
        }

        public Worksheet Worksheet { get; }

        /// <summary>
        /// Row and column of the top-left cell, from 1.
        /// </summary>
        public int Row { get; }

        public int Column { get; }

        internal int LastRow { get; }

        internal int LastColumn { get; }

        private bool IsSingleCell => Row == LastRow && Column == LastColumn;

        /// <summary>
        /// The cell at row and column counted from this range's top-left cell (1, 1). Setting it
        /// writes the cell's value.
        /// </summary>
        public dynamic this[object RowIndex, object ColumnIndex]
        {
            get { return Cell(Convert.ToInt32(RowIndex), Convert.ToInt32(ColumnIndex)); }
            set { Cell(Convert.ToInt32(RowIndex), Convert.ToInt32(ColumnIndex)).Value2 = (object)value; }
        }

        private Range Cell(int rowIndex, int columnIndex)
        {
            var row = Row + rowIndex - 1;
            var column = Column + columnIndex - 1;
            return new Range(Worksheet, row, column, row, column);
        }

        /// <summary>
        /// The same cells, enumerated one row at a time.
        /// </summary>
        public Range Rows => new Range(Worksheet, Row, Column, LastRow, LastColumn, true);

        public Interior Interior => new Interior(XLRange());

        /// <summary>
        /// A date as its serial number; several cells as an object[,] from (1, 1).
        /// </summary>
        public dynamic Value2
        {
            get { return Read(true); }
            set { Write((object)value); }
        }

        /// <summary>
        /// As Value2, but a date as DateTime.
        /// </summary>
        public dynamic Value
        {
            get { return Read(false); }
            set { Write((object)value); }
        }

        private IXLRange XLRange()
        {
            return Worksheet.Sheet.Range(Row, Column, LastRow, LastColumn);
        }

        private object Read(bool serialDates)
        {
            if (IsSingleCell)
                return ToObject(Worksheet.Sheet.Cell(Row, Column).Value, serialDates);

            var values = (object[,])Array.CreateInstance(typeof(object), new[] { LastRow - Row + 1, LastColumn - Column + 1 }, new[] { 1, 1 });
            foreach (var cell in Worksheet.Sheet.Range(Row, Column, LastRow, LastColumn).CellsUsed())
            {
                values[cell.Address.RowNumber - Row + 1, cell.Address.ColumnNumber - Column + 1] = ToObject(cell.Value, serialDates);
            }
            return values;
        }

        private void Write(object value)
        {
            var cellValue = XLCellValue.FromObject(value, CultureInfo.InvariantCulture);
            if (IsSingleCell)
                Worksheet.Sheet.Cell(Row, Column).Value = cellValue;
            else
                XLRange().Value = cellValue;
        }

        private static object ToObject(XLCellValue value, bool serialDates)
        {
            switch (value.Type)
            {
                case XLDataType.Blank:
                    return null;
                case XLDataType.Boolean:
                    return value.GetBoolean();
                case XLDataType.Number:
                    return value.GetNumber();
                case XLDataType.Text:
                    return value.GetText();
                case XLDataType.DateTime:
                    return serialDates ? (object)value.GetDateTime().ToOADate() : value.GetDateTime();
                case XLDataType.TimeSpan:
                    return value.GetTimeSpan().TotalDays;
                default:
                    return value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The last cell of the sheet's used rows and columns (row 1, column 1 on an empty sheet).
        /// </summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            var lastRow = Worksheet.Sheet.LastRowUsed()?.RowNumber() ?? 1;
            var lastColumn = Worksheet.Sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
            return new Range(Worksheet, lastRow, lastColumn, lastRow, lastColumn);
        }

        /// <summary>
        /// The first cell whose shown value matches, searched by rows after the top-left cell,
        /// which comes last; null when none matches.
        /// </summary>
        public Range Find(object What, object After, object LookIn, object LookAt, object SearchOrder,
            XlSearchDirection SearchDirection, object MatchCase)
        {
            var text = Convert.ToString(What, CultureInfo.CurrentCulture);
            var whole = !(LookAt is XlLookAt lookAt) || lookAt == XlLookAt.xlWhole;
            var comparison = MatchCase is bool matchCase && matchCase ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;

            Range first = null;
            foreach (var cell in Worksheet.Sheet.Range(Row, Column, LastRow, LastColumn).CellsUsed())
            {
                var shown = cell.GetFormattedString();
                var matches = whole ? string.Equals(shown, text, comparison) : shown.IndexOf(text, comparison) >= 0;
                if (!matches)
                    continue;
                var found = new Range(Worksheet, cell.Address.RowNumber, cell.Address.ColumnNumber, cell.Address.RowNumber, cell.Address.ColumnNumber);
                if (found.Row != Row || found.Column != Column)
                    return found;
                first = found;
            }
            return first;
        }

        /// <summary>
        /// Each cell by rows, or each row for Rows.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return Enumerate().GetEnumerator();
        }

        private IEnumerable<Range> Enumerate()
        {
            for (var row = Row; row <= LastRow; row++)
            {
                if (_byRows)
                {
                    yield return new Range(Worksheet, row, Column, row, LastColumn);
                    continue;
                }
                for (var column = Column; column <= LastColumn; column++)
                    yield return new Range(Worksheet, row, column, row, column);
            }
        }
    }
}
