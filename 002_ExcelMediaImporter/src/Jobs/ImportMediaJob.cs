/*
 * Reads media rows from the "Import" sheet, or the first sheet, into an ImportJobInfo and passes
 * them to QuasaRoMediaImporter through ExcelMediaStorage. Excel stays open only while rows are
 * read. The connection and the import happen after the workbook is disposed. InputFile and
 * MaxNoOfItems must be set before Start.
 */
using System;
using System.IO;
using System.Linq;
using ExcelMediaImporter.Excel;
using ExcelMediaImporter.Storage;
using QuasaRo.ContentTransfer.Common;
using QuasaRo.Import.Core;
using QuasaRo.Import.Core.Models;

namespace ExcelMediaImporter.Jobs
{
  /// <summary>
  /// Reads up to MaxNoOfItems rows below the "Media Path" header from an Excel sheet and imports
  /// them into QuasaRo in one call.
  /// </summary>
  public class ImportMediaJob : IJob
  {
    /// <summary>
    /// Sets both how many rows below the header are read and ImportJobInfo.MaxNumberOfMedia.
    /// </summary>
    public int MaxNoOfItems { get; set; }

    public void Start()
    {
      if (!File.Exists(InputFile))
        throw new FileNotFoundException("File does not exists", InputFile);

      ImportJobInfo importInfo;
      Iv4Connection connection;
      using (ExcelWorkbook workbook = new ExcelWorkbook(this.InputFile))
      {
        importInfo = new ImportJobInfo() { MaxNumberOfMedia = MaxNoOfItems };

        Microsoft.Office.Interop.Excel.Worksheet sheet; 
        try
        {
          sheet = workbook.GetWorksheet("Import");
        }
        catch (Exception)
        {
          sheet = workbook.GetWorksheet(1);
        }

        if(sheet == null)
        {
          throw new Exception("Could not open sheet from workbook!");
        }
        var headerCell = sheet.FindString("Media Path").GetCell(CellTarget.Below);
        // Example: the first data cell is C5 (row 5, column 3) and the limit is 100. The end row
        // is 5-1+100=104 and the end column is 8, so rows 5 to 104 are read across columns C to H.
        dynamic endCell = sheet.Cells[headerCell.Row - 1 + importInfo.MaxNumberOfMedia, headerCell.Column + 5];
        dynamic excelScope = sheet.Range[headerCell, endCell];
        int exceptionCount = 0;
        foreach (dynamic row in excelScope.Rows)
        {
          Microsoft.Office.Interop.Excel.Range range = row;
          try
          {
            importInfo.ImportJobList.Add(new ImportJob(range));
          }
          catch (Exception)
          {
            exceptionCount++;
            // The sixth row that fails to parse stops reading; rows already added are kept and
            // imported.
            if (exceptionCount > 5)
              break;
          }
        }
      }

      connection = new Iv4Connection(LoginModel.Instance.GetOrCreateClient);
      importInfo.Connection = connection;

      var importer = new QuasaRoMediaImporter();
      importer.connection = importInfo.Connection;
      importer.Import(null, new ExcelMediaStorage(importInfo));
    }

    public bool Prepare()
    {
      return true;
    }

    public string InputFile { get; set; }
  }
}
