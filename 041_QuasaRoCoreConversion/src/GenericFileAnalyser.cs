/*
 * Reads system metadata from binary HTTP media content: a lowercase file extension taken from the
 * content's name, and the total length of its content source as the file size. ReadMetadata
 * returns null for any other kind of content. AnalyzeContent also returns null, not a partial
 * list, when anything throws, including its own exception for a name without an extension, and
 * logs that as a warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Conversion;

public class GenericFileAnalyser : IMediaAnalyser {

    private static readonly ILog Log = LogManager.GetLogger(typeof(GenericFileAnalyser));

    public GenericFileAnalyser() {
    }

    public IList<RawMetadata> ReadMetadata(MediaContent content) {
        var binaryContent = content as BinaryHttpMediaContent;
        if (binaryContent==null) {
            return null;
        }
        return AnalyzeContent(binaryContent);
    }

    private IList<RawMetadata> AnalyzeContent(BinaryHttpMediaContent binaryContent) {
        var rawMetadatas = new List<RawMetadata>();
        try {
            if (!string.IsNullOrEmpty(binaryContent.Name)) {
                var ext = Path.GetExtension(binaryContent.Name);
                // Path.GetExtension includes the leading dot, so a length under 2 means no suffix
                // follows it; the check guarantees that Substring(1) below yields at least one
                // character.
                if (string.IsNullOrWhiteSpace(ext) || ext.Length<2) {
                    throw new QuasaRoCoreException($"Filename '{binaryContent.Name}' has no extension. VersionId: {binaryContent.VersionId}");
                }
                rawMetadatas.Add(new RawMetadata {
                    Name = "FileExtension",
                    DefinitionType = MetadataDefinitionTypes.System,
                    Value = ext.Substring(1).ToLower(),
                    Type = MetadataTypes.String
                });
            }
            // FileSize is added even when the name is null or empty, so unnamed content yields a
            // one-entry list.
            rawMetadatas.Add(new RawMetadata {
                Name = "FileSize",
                DefinitionType = MetadataDefinitionTypes.System,
                Value = (int)binaryContent.ContentSource.TotalLength,
                Type = MetadataTypes.Integer
            });
        } catch (Exception ex) {
            // Any failure, from the missing-extension check or from reading the size, discards the
            // entries already collected.
            Log.Warn("Could not read metadata", ex);
            return null;
        }
        return rawMetadatas;
    }
    
}
