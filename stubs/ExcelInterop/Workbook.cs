// Stand-in for Microsoft.Office.Interop.Excel (not served; drives Excel over COM): a workbook file held by ClosedXML.
using System;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Workbook
    {
        Sheets Worksheets { get; }
        Sheets Sheets { get; }
        string FullName { get; }

        void Close(object SaveChanges, object Filename, object RouteWorkbook);

        void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended,
            object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru,
            object TextCodepage, object TextVisualLayout, object Local);
    }

    public class Workbook : _Workbook
    {
        private readonly Application _application;
        internal XLWorkbook Book { get; private set; }

        internal Workbook(Application application, XLWorkbook book, string fullName)
        {
            _application = application;
            Book = book;
            FullName = fullName;
            Worksheets = new Sheets(this);
        }

        public Sheets Worksheets { get; }

        public Sheets Sheets => Worksheets;

        /// <summary>
        /// The file's full path; null until a new workbook is saved.
        /// </summary>
        public string FullName { get; private set; }

        /// <summary>
        /// SaveChanges true (or not 0) saves to Filename, or else to the file the workbook came from.
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (Book == null)
                return;
            if (IsSet(SaveChanges) && Convert.ToBoolean(SaveChanges))
            {
                var file = Filename as string ?? FullName;
                if (file == null)
                    throw new InvalidOperationException("A new workbook needs a file name to be saved.");
                Book.SaveAs(file);
            }
            Book.Dispose();
            Book = null;
            _application.Workbooks.Open_.Remove(this);
            if (_application.ActiveWorkbook == this)
                _application.ActiveWorkbook = null;
        }

        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended,
            object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru,
            object TextCodepage, object TextVisualLayout, object Local)
        {
            var path = System.IO.Path.GetFullPath((string)Filename);
            Book.SaveAs(path);
            FullName = path;
            _application.ActiveWorkbook = this;
        }

        private static bool IsSet(object value)
        {
            return value != null && value != Type.Missing && !(value is System.Reflection.Missing);
        }
    }
}
