/*
 * Wraps Excel interop calls as extension methods that find cells by value, step to neighbouring
 * cells, read cells as text, and write or colour cells by 1-based row and column. FindString,
 * GetCell and GetValue chain to read the value beside a label.
 */
using Microsoft.Office.Interop.Excel;
using System;

namespace ExcelMediaImporter.Excel
{
    /// <summary>
    /// Direction GetCell uses to pick the cell one step away, or the cell itself.
    /// </summary>
    public enum CellTarget
    {
        This,
        Above,
        Right,
        Below,
        Left
    }

    public static class ExcelExtensions
    {
        /// <summary>
        /// Searches cell values for a whole-cell, case-insensitive match, going forward; Excel
        /// returns null when nothing matches.
        /// </summary>
        public static Range FindString(this Worksheet sheet, string search)
        {
            return sheet.Cells.Find(search, 
                Type.Missing, 
                XlFindLookIn.xlValues, 
                XlLookAt.xlWhole, 
                Type.Missing, 
                XlSearchDirection.xlNext, 
                false);
        }

        /// <summary>
        /// Steps one cell from the range's top-left cell; at row 3, column 2, Right gives column 3.
        /// </summary>
        public static Range GetCell(this Range range, CellTarget target = CellTarget.This)
        {
            var horizontal = 0;
            var vertical = 0;

            switch(target)
            {
                case CellTarget.Above:
                    vertical = -1;
                    break;
                case CellTarget.Below:
                    vertical = 1;
                    break;
                case CellTarget.Left:
                    horizontal = -1;
                    break;
                case CellTarget.Right:
                    horizontal = 1;
                    break;
            }

            return range.Worksheet.Cells[range.Row + vertical, range.Column + horizontal];
        }

        public static string GetValue(this Range range)
        {
            // Empty cells give null; Value2 returns dates and currency as raw numbers.
            return range.Value2 != null ? 
                range.Value2.ToString() : 
                null;
        }

        public static void SetValue(this Worksheet worksheet, int row, int col, string value)
        {
            worksheet.Cells[row, col] = value;
        }

        public static void SetRow(this Worksheet worksheet, int row, params string[] values)
        {
            // Values fill columns from 1 upward, so three values land in columns 1 to 3.
            for (int i = 0; i < values.Length; i++)
            {
                worksheet.Cells[row, i + 1] = values[i];
            }
        }

        public static void SetBackgroundColor(this Worksheet worksheet, string range, int color)
        {
            worksheet.Range[range].Interior.Color = color;
        }

        public static void SetBackgroundColor(this Worksheet worksheet, int r1, int c1, int r2, int c2, int color)
        {
            var c1Range = worksheet.Cells[r1, c1];
            var c2Range = worksheet.Cells[r2, c2];

            worksheet.Range[c1Range, c2Range].Interior.Color = color;
        }

        public static object[,] GetValues(this Worksheet worksheet, int r1, int c1, int r2, int c2)
        {
            var c1Range = worksheet.Cells[r1, c1];
            var c2Range = worksheet.Cells[r2, c2];

            // For a multi-cell span, Excel returns a 1-based two-dimensional array.
            return worksheet.Range[c1Range, c2Range].Value;
        }
    }
}
