// Stand-in for Microsoft.Office.Interop.Excel (not served; drives Excel over COM): opens workbook files through ClosedXML.
using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbooks
    {
        private readonly Application _application;
        internal readonly List<Workbook> Open_ = new List<Workbook>();

        internal Workbooks(Application application)
        {
            _application = application;
        }

        /// <summary>
        /// A new workbook holds one sheet, "Sheet1", as Excel's does.
        /// </summary>
        public Workbook Add(object Template)
        {
            var book = new XLWorkbook();
            book.Worksheets.Add("Sheet1");
            return Opened(new Workbook(_application, book, null));
        }

        /// <summary>
        /// Only Filename is read; the other arguments are Excel's options and are ignored.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password,
            object WriteResPassword, object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable,
            object Notify, object Converter, object AddToMru, object Local, object CorruptLoad)
        {
            var path = Path.GetFullPath(Filename);
            return Opened(new Workbook(_application, new XLWorkbook(path), path));
        }

        private Workbook Opened(Workbook workbook)
        {
            Open_.Add(workbook);
            _application.ActiveWorkbook = workbook;
            return workbook;
        }
    }
}
