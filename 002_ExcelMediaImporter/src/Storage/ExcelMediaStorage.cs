using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExcelMediaImporter.Jobs;
using QuasaRo.ContentTransfer.Common;
using QuasaRo.ContentTransfer.Common.Storage;

namespace ExcelMediaImporter.Storage
{
  /// <summary>
  /// The media files the import sheet lists, with the vault, categories and metadata of their
  /// rows; a path that is not rooted is taken from the working folder. Only read from.
  /// </summary>
  public class ExcelMediaStorage : IMediaStorage
  {
    private readonly ImportJobInfo _info;

    public ExcelMediaStorage(ImportJobInfo info)
    {
      _info = info;
    }

    public IEnumerable<IMedia> GetMedia(string location, ref Exception lastException)
    {
      return _info.ImportJobList
        .Take(_info.MaxNumberOfMedia)
        .Select(job => new MediaFile(Path.GetFullPath(job.MediaPath))
        {
          RelativePath = Path.IsPathRooted(job.MediaPath) ? null : job.MediaPath,
          Vault = job.Vault,
          Categories = job.Categories,
          Metadata = job.Metadata
        })
        .ToList();
    }

    public void Store(IMedia media, string location)
    {
      throw new NotSupportedException("The import sheet is read only");
    }
  }
}
