/*
 * Opens or creates one workbook in a private Excel instance and holds both COM objects for the
 * life of the wrapper. Callers build it in a using block, get sheets by name or 1-based index, can
 * save to a new path, and then dispose it. Dispose closes the workbook without saving and quits
 * Excel. If opening fails, the constructor quits Excel itself, because a half-built object is
 * never disposed.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using QuasaRo.Import.Core.Models;

namespace ExcelMediaImporter.Excel
{
  public class ExcelWorkbook : IDisposable
  {
    private readonly Microsoft.Office.Interop.Excel.Workbook _workbook;

    private readonly Microsoft.Office.Interop.Excel.Application _application;
    public ExcelWorkbook(string filePath)
    {
      // A null path is allowed and yields a new blank workbook; only a non-null path has to exist
      // on disk.
      if (filePath != null && !File.Exists(filePath))
        throw new FileNotFoundException("File not found", filePath);
      SystemTrayModel.InformUser("Starting up Excel");
      // A private instance rather than a shared running one (the interop stand-in has no COM class to look up).
      _application = new Microsoft.Office.Interop.Excel.Application();
      try
      {
        if (filePath == null)
          _workbook = _application.Workbooks.Add(Type.Missing);
        else
          _workbook = _application.Workbooks.Open(filePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
            Type.Missing, Type.Missing, Type.Missing);
      }
      catch
      {
        // When the constructor fails, Dispose can never run, so Excel is quit and released here
        // before the original exception is rethrown.
        _application.Quit();
        if (Marshal.IsComObject(_application))
          Marshal.ReleaseComObject(_application);
        throw;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// All work happens only when disposing is true. The order is to release the worksheets, close
    /// the workbook, then quit Excel, so the application is not closed while it still holds the
    /// workbook.
    /// </summary>
    protected void Dispose(bool disposing)
    {
      if(disposing)
      {
        if(_workbook != null)
        {
          if(_workbook.Worksheets != null && Marshal.IsComObject(_workbook.Worksheets))
            Marshal.ReleaseComObject(_workbook.Worksheets);

          ((Microsoft.Office.Interop.Excel._Workbook)_workbook).Close(0, Type.Missing, Type.Missing);
          // The 0 passed to Close just above is the SaveChanges argument, so edits that were not
          // saved are discarded.
          if (Marshal.IsComObject(_workbook))
            Marshal.ReleaseComObject(_workbook);
        }
        if (_application != null)
        {
          _application.Quit();
          if (Marshal.IsComObject(_application))
            Marshal.ReleaseComObject(_application);
        }

      }
    }

    /// <summary>
    /// The callers in this document catch the exception thrown for a missing sheet name and fall
    /// back to an index.
    /// </summary>
    public Microsoft.Office.Interop.Excel.Worksheet GetWorksheet(string name)
    {
      return (Microsoft.Office.Interop.Excel.Worksheet)_workbook.Worksheets[name];
    }
    /// <summary>
    /// Index is 1-based, as in Excel's Sheets collection, so 1 is the first sheet.
    /// </summary>
    public Microsoft.Office.Interop.Excel.Worksheet GetWorksheet(int index)
    {
      return (Microsoft.Office.Interop.Excel.Worksheet)_workbook.Sheets[index];
    }

    public string SaveAs(string outputFile)
    {
      ((Microsoft.Office.Interop.Excel._Workbook)_workbook).SaveAs(outputFile, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, 
        Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
      // Returns the full path that Excel reports for the active workbook after the save, rather
      // than echoing the argument.
      return _application.ActiveWorkbook.FullName;
    }
  }
}
