/*
 * Reads a sheet whose header row has Id in column A, followed in order by Name, Vault and
 * Categories; every named column after Categories is a metadata tag. Each data row becomes a
 * MediaItem, and items are saved in blocks of up to 50 rows. IVHelper supplies vault lookup,
 * category parsing, metadata building and the media service. Rows that fail validation are logged
 * and skipped. When a block save throws, each item is saved alone, and two server-side failures
 * get clearer log messages.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ExcelMediaImporter.Excel;
using QuasaRo.Common.Data;
using QuasaRo.Import.Core;
using QuasaRo.Import.Core.Models;
using System.IO;
using log4net;

namespace ExcelMediaImporter.Jobs
{
	public class ImportMetadataJob : IJob
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof (ImportMetadataJob));
    public string InputFile { get; set; }

    public void Start()
    {
      if (!File.Exists(this.InputFile))
        throw new FileNotFoundException("File does not exists", InputFile);

      using (ExcelWorkbook workbook = new ExcelWorkbook(InputFile))
      {
        Log.Debug("Starting Metadata import job");
        var helper = new IVHelper(null);

        SystemTrayModel.InformUser("Starting up Excel");
        Microsoft.Office.Interop.Excel.Worksheet sheet;
        try
        {
          sheet = workbook.GetWorksheet("Import");
        }
        catch (Exception)
        {
          sheet = workbook.GetWorksheet(1);
        }

        if (sheet == null)
          throw new ApplicationException("Could not open sheet from workbook!");

        // The bottom-right cell of the used area sets both how wide the header read is and how far
        // down the row loop goes.
        var endCell = sheet.Cells.SpecialCells(Microsoft.Office.Interop.Excel.XlCellType.xlCellTypeLastCell);
        // Header lookups below index this array with Excel column numbers starting at 1.
        object[,] headers = sheet.GetValues(1, 1, 1, endCell.Column);

        // Id
        // Name
        // Vault
        // Categories

        EnsureColumn(headers, 1, "Id");
        // Each search starts just after the column found before it, so the order is fixed but gaps
        // are allowed. For example, with Name in C, Vault is looked for from D onward.
        int nameColumn = FindColumn(headers, 2, "Name");
        int vaultColumn = FindColumn(headers, nameColumn+1, "Vault");
        int categoriesColumn = FindColumn(headers, vaultColumn + 1, "Categories");

        int metadataColumnStart = categoriesColumn + 1;
        var tagDefinitions = new Dictionary<int, string>();

        // Header cells that are not strings, such as blanks, are skipped. Each tag is keyed by its
        // column number, so data cells can be read by the same index.
        for (int i = metadataColumnStart; i <= endCell.Column; i++)
        {
          var name = headers[1, i] as string;
          if (name != null)
            tagDefinitions.Add(i, name);
        }
        Log.Info("Import sheet analyzed: " +
                 $"Id ({GetExcelColumnName(1)}), " +
                 $"Name ({GetExcelColumnName(nameColumn)}), " +
                 $"Vault ({GetExcelColumnName(vaultColumn)}), "+
                 $"Categories ({GetExcelColumnName(categoriesColumn)}), "+
                 $"Metadata ({GetExcelColumnName(metadataColumnStart)} to {GetExcelColumnName(endCell.Column)})");

        int readSize = 50;
        int row = 2;
        while (row <= endCell.Row)
        {
          // Example: with the last row 120 and row 2, block one covers rows 2 to 51, block two 52
          // to 101 and block three 102 to 120.
          int endRow = Math.Min( endCell.Row, row + readSize - 1);
          object[,] values = sheet.GetValues(row, 1, endRow, endCell.Column);
          var mediaItems = new List<MediaItem>();
          for (var rowIdx = 0; rowIdx < values.GetLength(0); rowIdx++)
          {
            int excelRow = row + rowIdx;
            // Adding the array's lower bound maps rowIdx 0 to the block's first row, whatever base
            // the array uses.
            int valuesRow = values.GetLowerBound(0) + rowIdx;
            // Subtracting 1 numbers items from 1, because row 1 is the header.
            SystemTrayModel.InformUser("Processing item " + (excelRow -1));
            try
            {
              object idValue = values[valuesRow, 1];
              // A row with an empty Id is skipped silently and is not logged as a failure.
              if (idValue == null)
                continue;
              int id;
              // The Id is parsed from the cell's text, so a value such as 12.5 fails the row.
              if (!int.TryParse(idValue.ToString(), out id))
                throw new ApplicationException("Cannot parse Id column");

              string name = values[valuesRow, nameColumn] as string;
              if (string.IsNullOrWhiteSpace(name))
                throw new ApplicationException("Name cannot be empty");
              if (name.Length > 250)
                throw new ApplicationException("Name cannot be longer than 250 characters");
              // Stays null for an empty Vault cell, which GetValueOrDefault below turns into 0.
              int? vaultId = null;
              var vaultName = values[valuesRow, vaultColumn] as string;
              if (!string.IsNullOrEmpty(vaultName))
              {
                if (vaultName.Length > 255)
                  throw new ApplicationException("Vault name is too long, max 255 characters");
                vaultId = helper.EnsureVault(vaultName);
              }
              var categoryNames = values[valuesRow, categoriesColumn] as string;
              var categories = helper.CategoryHelper.ParseCategories(categoryNames);

              var valuesDictionary = new Dictionary<string, object>();
              foreach (int tagColumn in tagDefinitions.Keys)
              {
                string tagName = tagDefinitions[tagColumn];
                object value = values[valuesRow, tagColumn];
                // Empty tag cells are passed as null values for CreateMetadataList to handle.
                valuesDictionary.Add(tagName, value);
              }

              var metadataList = helper.CreateMetadataList(valuesDictionary);

              var mediaItem = new MediaItem()
              {
                Id = id,
                Name = name,
                VaultId = vaultId.GetValueOrDefault(),

              };
              // When there are no categories or metadata, the item keeps its default lists.
              if (categories != null)
                mediaItem.Categories = categories.ToList();

              if (metadataList != null)
                mediaItem.Metadata = metadataList.ToList();

              mediaItems.Add(mediaItem);

            }
            catch (Exception ex)
            {
              // A row that fails is logged by its sheet row and left out of the block; later rows
              // continue.
              Log.Warn("Failed parsing asset at row "+ excelRow +".\n\t"+ ex.Message);
            }
          }
          Log.Info("Saving " + mediaItems.Count + " items of " + values.GetLength(0) + " excel rows (" + row +"-"+(row + values.GetLength(0)) +").");
          // save
          SystemTrayModel.InformUser("Saving row " + row + "-" + (row + values.GetLength(0)));


          var options = MediaServiceSaveOptions.UpdateIndex | MediaServiceSaveOptions.Metadata | MediaServiceSaveOptions.Categories | MediaServiceSaveOptions.Vault | MediaServiceSaveOptions.IgnoreErrors;

          try
          {
            // One call saves the whole block; any exception moves on to saving the items one by
            // one.
            helper.MediaService.Save(mediaItems, options);
          }
          catch
          {
            Log.Debug("Failed to save batch, will try to save each item individually.");
            for (int batchRowIdx = 0; batchRowIdx < mediaItems.Count; batchRowIdx++)
            {
              int excelRow = row + batchRowIdx;
              SystemTrayModel.InformUser("Saving row " + excelRow);

              MediaItem mediaItem = mediaItems[batchRowIdx];
              try
              {
                helper.MediaService.Save(new[] { mediaItem }, options);
              }
              catch (Exception ex)
              {
                string errorMessage = ex.GetMessageTree();
                var serverException = ex.InnerException as QuasaRo.Client.QuasaRoServerException;
                if (serverException != null)
                {
                  // The server stack trace text decides which clearer message applies. If neither
                  // case matches, or the extra lookups find nothing, the full message tree is
                  // logged.
                  if (serverException.ServerStackTrace.Contains("ValidateMandatoryMetadataForItem"))
                  {
                    // Special exception handling for when mandatory metadata are empty
                    Vault vault = helper.GetVault(mediaItem.VaultId);

                    // Collects mandatory definitions whose value in this item is null. A missing
                    // vault gives null, and null?.Count > 0 is false, so the default message
                    // stays.
                    var missingValues = vault?.MetadataDefinitions.Where(m => m.IsMandatory)
                      .Where(m => mediaItem.Metadata.Any(md => md.MetadataDefinitionId == m.MetadataDefinition.Id && md.IsNull))
                      .ToList();

                    if (missingValues?.Count > 0)
                    {
                      errorMessage = "The following metadata is mandatory and is missing values: " +
                                     missingValues.Select(m => m.MetadataDefinition.Name).Aggregate((a, b) => a + "," + b);
                    }
                  }
                  else if (serverException.ServerStackTrace.Contains("MediaItemRepository.UpdateVault"))
                  {
                    // Special exception handling for when the media item no longer exists on the server
                    MediaItem media = helper.Client.Load<MediaItem>(mediaItem.Id).SingleOrDefault();
                    if (media == null)
                    {
                      errorMessage = "The MediaItem has been deleted on the server and cannot be updated";
                    }
                  }
                }
                Log.Warn($"Failed saving asset with id {mediaItem.Id}\n\t{errorMessage}");
              }
            }
          }
          // Moves on by the rows actually read, so the loop ends after the last used row.
          row += values.GetLength(0);
        }
      }
    }

    private void EnsureColumn(object[,] headers, int col, string expectedValue)
    {
      // Equals needs an exact string match, so case differences or extra spaces fail the check.
      if (!Equals(headers[1, col], expectedValue))
      {
        throw new ApplicationException(
          GetExcelColumnName(col) +" column in import excel should contain the " + expectedValue + " column");
      }
    }

    /// <summary>
    /// Returns the first column at or after startCol whose header matches, and throws when none
    /// does.
    /// </summary>
    private int FindColumn(object[,] headers, int startCol, string headerValue)
    {
      var lastColumn = headers.GetLength(1);
      for (int i = startCol; i <= lastColumn; i++)
      {
        if (Equals(headers[1, i], headerValue))
          return i;
      }
      throw new ApplicationException($"Cannot find column named {headerValue} in import excel sheet. Started searched columns {GetExcelColumnName(startCol)} to {GetExcelColumnName(lastColumn)}");
    }
    private string GetExcelColumnName(int columnNumber)
    {
      int dividend = columnNumber;
      string columnName = String.Empty;
      int modulo;

      while (dividend > 0)
      {
        // Example: 28 gives (27)%26=1, so B, and then (28-1)/26=1, which gives A, for "AB". 26
        // gives modulo 25, so Z, and then 0, for "Z".
        modulo = (dividend - 1) % 26;
        columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
        dividend = (dividend - modulo) / 26;
      }

      return columnName;
    }


    public bool Prepare()
    {
      return true;
    }
  }
}
