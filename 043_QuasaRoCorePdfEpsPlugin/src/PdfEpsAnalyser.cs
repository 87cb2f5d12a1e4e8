/*
 * Extracts image width and height, plus any embedded metadata, from PDF and EPS media content. The
 * content is copied to a temp file named with a matching extension, because the GhostScript
 * analyser classifies files by extension. That file is then handed to the external analyser
 * client, which defaults to the shared GhostScriptAnalyser and can be replaced through the
 * property.
 */
namespace QuasaRo.Core.PdfEpsPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;

    using QuasaRo.Common;
    using QuasaRo.Common.Data;
    using QuasaRo.Core.Common.Analysers;
    using QuasaRo.Core.Common.Analysers.Data;
    using QuasaRo.Core.Common.Data;
    using QuasaRo.Core.Common.Logging;

    public class PdfEpsAnalyser : IMediaAnalyser
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PdfEpsAnalyser));

        public IExternalAnalyserClient ExternalAnalyserClient { get; set; }

        public PdfEpsAnalyser()
        {
            //initial set, could be overwritten if desired
            ExternalAnalyserClient = GhostScriptAnalyser.Instance;
        }

        public IList<RawMetadata> ReadMetadata(MediaContent content)
        {
            // A disabled client makes the method return null before content is even checked for
            // null.
            if (!ExternalAnalyserClient.Enabled)
            {
                return null;
            }
            if (content == null)
                throw new ArgumentNullException("content");

            if (!PdfEpsConverter.CanReadContent(content))
                return null;

            Log.Debug("Reading content from " + content.Name + " (" + content.VersionId + ")");
            var binaryContent = content as BinaryHttpMediaContent;
            if (binaryContent == null)
            {
                Log.Debug("Cannot read meta data from non BinaryMediaContentBase " + content.GetType().FullName);
                return null;
            }

            var metaData = new List<RawMetadata>();
            // No media content service is passed, so the extension comes from the name or the
            // content type's subtype. With the default client, an unsupported extension makes size
            // reading fail, and the failure is logged below.
            FileInfo tempFile = ContentUtil.GetTempFileNameMatchingContent(content.Name, content.ContentType);
            try
            {
                using (var targetStream = File.OpenWrite(tempFile.FullName))
                {
                    binaryContent.ContentSource.WriteToStream(targetStream);
                }

                // Size and embedded metadata are read in separate try blocks, so a failure in one
                // still keeps what the other found.
                try
                {
                    Size size = ExternalAnalyserClient.GetDefaultImageSize(tempFile.FullName);
                    Log.Debug("Read size from content: " + size);
                    // Only positive dimensions are recorded, so a zero or empty size adds no
                    // entries.
                    if (size != Size.Empty)
                    {
                        if (size.Width > 0)
                        {
                            metaData.Add(new RawMetadata { Name = "ImageWidth", DefinitionType = MetadataDefinitionTypes.System, Type = MetadataTypes.Integer, Value = size.Width });
                        }
                        if (size.Height > 0)
                        {
                            metaData.Add(new RawMetadata { Name = "ImageHeight", DefinitionType = MetadataDefinitionTypes.System, Type = MetadataTypes.Integer, Value = size.Height });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to read ImageSize from content ", ex);
                }

                try
                {
                    IEnumerable<RawMetadata> metaDataItems = ExternalAnalyserClient.ReadEmbeddedMetadata(tempFile.FullName);
                    if (metaDataItems != null)
                        metaData.AddRange(metaDataItems);
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to read meta data from content ", ex);
                }
            }
            catch (Exception ex)
            {
                // A failure outside the inner blocks, such as writing the temp file, discards
                // everything and returns null.
                Log.Error(ex);
                return null;
            }
            finally
            {
                if (tempFile != null)
                {
                    // Refresh updates the cached Exists state, which was taken before the file was
                    // written, so the temp file is deleted whenever it exists.
                    tempFile.Refresh();
                    if (tempFile.Exists)
                        tempFile.Delete();
                }
            }

            Log.Debug("Meta data read. Found " + metaData.Count + " items.");
            return metaData;
        }
    }
}
