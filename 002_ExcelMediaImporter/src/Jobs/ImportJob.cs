using System;
using System.Collections.Generic;
using System.Linq;
using ExcelMediaImporter.Excel;
using Microsoft.Office.Interop.Excel;

namespace ExcelMediaImporter.Jobs
{
  /// <summary>
  /// One row of the import sheet, six cells from the "Media Path" column: the media file's path,
  /// the vault name, the categories (paths such as "Products/Shoes", several separated by ';') and
  /// three metadata cells, each "Name=Value". Throws for a row without a path.
  /// </summary>
  public class ImportJob
  {
    public string MediaPath { get; }
    public string Vault { get; }
    public IList<string> Categories { get; }
    public IList<string> Metadata { get; }

    public ImportJob(Range range)
    {
      MediaPath = CellText(range, 1);
      if (string.IsNullOrWhiteSpace(MediaPath))
        throw new ApplicationException("Row " + range.Row + " has no media path");

      Vault = CellText(range, 2);

      var categories = CellText(range, 3);
      Categories = string.IsNullOrWhiteSpace(categories)
        ? null
        : categories.Split(';').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();

      var metadata = new[] { CellText(range, 4), CellText(range, 5), CellText(range, 6) }
        .Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
      Metadata = metadata.Any() ? metadata : null;
    }

    private static string CellText(Range range, int column)
    {
      Range cell = range[1, column];
      return cell.GetValue()?.Trim();
    }
  }
}
