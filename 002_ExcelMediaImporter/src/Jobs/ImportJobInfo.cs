using System.Collections.Generic;
using QuasaRo.ContentTransfer.Common;

namespace ExcelMediaImporter.Jobs
{
  /// <summary>
  /// The rows read from the import sheet and the connection they are imported over.
  /// </summary>
  public class ImportJobInfo
  {
    public int MaxNumberOfMedia { get; set; }

    public List<ImportJob> ImportJobList { get; } = new List<ImportJob>();

    public Iv4Connection Connection { get; set; }
  }
}
