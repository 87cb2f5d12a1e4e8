/*
 * Builds names for ZIP archives and passes media files to a caller-supplied action for packing.
 * MakeZipKey supplies a random GUID key, and MakeZipArchiveName wraps it with the configured
 * prefix and the ".zip" extension. EnumerateContent asks the media content service for each
 * reference as a stream in one chosen format. It hands each binary result to the callback with a
 * sanitized file name.
 */
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Util;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;

using System;
using System.Collections.Generic;

namespace QuasaRo.Core.Platform;

public class ZipDownloadHelper
{
    public const string ArchiveExtension = ".zip";

    /// <summary>
    /// Read from configuration when the type is first initialized; the field is mutable, so
    /// reassigning it changes every later archive name.
    /// </summary>
    public static string ArchivePrefix = CoreConfigurationSection.Instance.ZipFilePrefix;

    
    // ======== Utils ========
    
    public static string MakeZipArchiveName(string key)
    {
        // For example, prefix "arc_" and key "k1" give "arc_k1.zip".
        return ArchivePrefix + key + ArchiveExtension;
    }

    /// <summary>
    /// Создет уникальный ключ по которому будет сохранен ZIP-архив с нашим блобом
    /// </summary>
    public static string MakeZipKey()
    {
        return Guid.NewGuid().ToString();
    }


    /// <summary>
    /// Перебирает содержимое по переданному списку ссылок на ресурсы и передает каждый найденный файл с его именем в zipContentAction
    /// </summary>
    public static void EnumerateContent(IList<MediaContentReference> references,
                                        int mediaFormatId,
                                        Action<BinaryHttpMediaContent, string> zipContentAction)
    {
        var mediaContentService = IVObjectFactory.GetInstance<IMediaContentService>();

        foreach (MediaContentReference reference in references)
        {
            // Each reference is copied so every request uses the caller's mediaFormatId.
            var element = new DbMediaContentReference(reference)
            {
                MediaFormatId = mediaFormatId
            };

            // The "as" cast yields null for a null result or a non-binary content type, and those
            // references are skipped without error.
            var httpContent = mediaContentService.GetMediaContent(element, MediaContentRequestParameters.Stream) as BinaryHttpMediaContent;
            if (httpContent != null)
            {
                // The VersionId prefix keeps versions that share a Name from colliding.
                string name = IVStringUtil.MakeValidFileName($"{httpContent.VersionId}_{httpContent.Name}");
                zipContentAction(httpContent, name);
            }
        }
    }
}
