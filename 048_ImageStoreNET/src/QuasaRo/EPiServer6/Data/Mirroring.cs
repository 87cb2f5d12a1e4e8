/*
 * Moves image-store images between EPiServer export packages and the local image store, in both
 * directions. On export, DataExporter_ExportPropertyEvent asks an IMirroringProperty from
 * MirroringPropertyFactory for each referenced file. It copies that file, plus an XML sidecar
 * describing album, categories, metadata and conversion formats, into the exporter's zip package.
 * For old style XHTML it instead copies linked images into the mirroring virtual directory and
 * rewrites their URLs. On import, DataImporter_ImportPropertyEvent reads each file and sidecar
 * back from the importer's stream, stores the file through ImportAndGetId, recreates albums,
 * categories, metadata and conversion formats by name, and writes the new id into the property.
 * Both handlers loop until the property object reports every image handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Web.Hosting;
using System.Xml.Serialization;
using EPiServer.Configuration;
using EPiServer.Core.Transfer;
using EPiServer.Enterprise;
using EPiServer.Web.Hosting;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Handlers;
using ImageStoreNET.Classes.Util;
using ImageStoreNET.CMS.Data;
using QuasaRo.EPiServer6.Mirroring;
using Meridium;
using Meridium.IO;
using Meridium.Web.MILHtml;

namespace QuasaRo.EPiServer6.Data
{
    /// <summary>
    /// Instances hold one piece of state, the cached mirroring directory, so one instance is
    /// expected to serve both event handlers across a transfer.
    /// </summary>
    public class Mirroring
    {
        /// <summary>
        /// Shared by every method; most diagnostics are guarded by IsDebugEnabled so their string
        /// building is skipped when debug logging is off.
        /// </summary>
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Mirroring));

        /// <summary>
        /// Lazily filled by IVMirroringDirectory. It stays null, and the lookup is retried on each
        /// access, until a directory is found or created.
        /// </summary>
        private EPiServer.Web.Hosting.UnifiedDirectory _ivMirroringDirectory = null;
        /// <summary>
        /// Resolves the directory named by DataFactory.MirroringVirtualPath, creating missing
        /// segments on the way. A null result turns off the export handler entirely and makes
        /// AddUnifiedFile return null.
        /// </summary>
        public UnifiedDirectory IVMirroringDirectory
        {
            get
            {
                // Once a directory has been found it is reused, so a later change to
                // MirroringVirtualPath has no effect on this instance.
                if (_ivMirroringDirectory == null)
                {
                    #region Mirroring directory
                    // the mirroring directory is hard to get if running in medium trust
                    // instead of getting the file with the VirtualPathProvider
                    // we just loop around the virtual path besause we can create files there
                    // without access to non-public classes or constructors in the EPiServer api

                    string mirroringPath = ImageStoreNET.Classes.Data.DataFactory.Instance.MirroringVirtualPath;
                    // An empty or null mirroring path leaves the field null, which means no
                    // mirroring export happens.
                    if (!string.IsNullOrEmpty(mirroringPath))
                    {
                        // The direct lookup uses the unescaped path, while the segment walk below
                        // splits the original, still escaped string.
                        string unescapedPath = Uri.UnescapeDataString(mirroringPath);

                        // The as-cast yields null both when the provider returns nothing and when
                        // it returns a directory of another type; both cases fall through to the
                        // walk.
                        _ivMirroringDirectory = HostingEnvironment.VirtualPathProvider.GetDirectory(unescapedPath) as UnifiedDirectory;

                        if (_ivMirroringDirectory == null)
                        {
                            // Example: "/Global/Mirroring/" splits into "", "Global", "Mirroring",
                            // "". The empty parts are skipped, "Global" is looked up as
                            // "/Global/", and "/Global/Mirroring" is then either fetched or
                            // created under it.
                            string[] mirroringPathParts = mirroringPath.Split('/');
                            // Marks the first non-empty segment, which must already exist as a
                            // root directory because there is no parent to create it in.
                            bool first = true;
                            // Accumulates "/seg1/seg2..." without a trailing slash and is used for
                            // the existence check of each deeper segment.
                            string mirroringPathPartsWalker = "";
                            foreach (string pathPart in mirroringPathParts)
                            {
                                // Whitespace-only segments trim to empty and are skipped like the
                                // empty parts produced by leading, trailing or doubled slashes.
                                string pathPartTrimmed = pathPart == null ? null : pathPart.Trim();
                                if (pathPartTrimmed != null && pathPartTrimmed.Length > 0)
                                {
                                    mirroringPathPartsWalker += "/" + pathPartTrimmed;
                                    if (first)
                                    {
                                        first = false;
                                        // If the root segment does not resolve, the field stays
                                        // null and every later segment is skipped by the else-if,
                                        // so the property returns null.
                                        _ivMirroringDirectory = HostingEnvironment.VirtualPathProvider.GetDirectory("/" + pathPartTrimmed + "/") as UnifiedDirectory;
                                    }
                                    else if (_ivMirroringDirectory != null)
                                    {
                                        // Segments are created only where the provider says the
                                        // accumulated path does not exist yet, so existing
                                        // subdirectories are reused.
                                        if (!HostingEnvironment.VirtualPathProvider.DirectoryExists(mirroringPathPartsWalker))
                                        {
                                            // CreateSubdirectory returns the new child, so the
                                            // field always points at the deepest segment handled
                                            // so far.
                                            _ivMirroringDirectory = _ivMirroringDirectory.CreateSubdirectory(pathPartTrimmed);
                                        }
                                        else
                                        {
                                            // An existing segment is fetched by its full
                                            // accumulated path rather than by navigating from the
                                            // parent object.
                                            _ivMirroringDirectory = HostingEnvironment.VirtualPathProvider.GetDirectory(mirroringPathPartsWalker) as UnifiedDirectory;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                }

                // Returns null when the path is empty or its root segment cannot be resolved.
                return _ivMirroringDirectory;
            }
        }

        #region EPiServer events

        /// <summary>
        /// Event handler for ImportPropertyEvent from DataImporter, imports image to QuasaRo database
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DataImporter_ImportPropertyEvent(object sender, TransformPropertyEventArgs e)
        {
            // Import is disabled as a whole by the same flag the export uses for its new style
            // branch; with it off, properties import with their raw values.
            if (!ImageStoreNET.Classes.Data.DataFactory.Instance.ExportQuasaRoProperties)
                return;

            // A null sender casts to null and is then skipped by the check below.
            DataImporter di = (DataImporter)sender;
            if (di != null && e.PropertySource != null && e.PropertySource.TypeName != null)
            {
                // Only image-store property types and XHTML strings are handled; every other
                // property keeps the importer's default handling.
                if (e.PropertySource.TypeName.StartsWith("ImageStoreNET.") || e.PropertySource.TypeName.StartsWith("EPiServer.SpecializedProperties.PropertyXhtmlString"))
                {
                    try
                    {
                        // The factory picks the handler by the property's type; null means no
                        // handler exists for this type.
                        IMirroringProperty mirroringProperty = MirroringPropertyFactory.GetProperty(e.PropertySource);
                        // A property with no handler, or one whose value already holds local ids,
                        // is left untouched; this branch only logs.
                        if (mirroringProperty == null || mirroringProperty.IsImported(e.PropertySource))
                        {
                            if (_log.IsDebugEnabled)
                            {
                                if (mirroringProperty == null)
                                    _log.Debug("DataImporter_ImportPropertyEvent: No implementaion for property, " + e.PropertySource.TypeName);
                                else
                                    _log.Debug("DataImporter_ImportPropertyEvent: IsImported " + mirroringProperty.IsImported(e.PropertySource) + ", " + e.PropertySource.Value);
                            }
                        }
                        else
                        {
                            if (_log.IsDebugEnabled) _log.Debug("Importing " + e.PropertySource.TypeName + " - " + e.PropertySource.Value);

                            // Each pass handles one image reference and writes its new id back
                            // into PropertySource. IsImported then decides whether references
                            // remain, so a value with several images runs several passes.
                            do
                            {
                                // The name is the part path inside the package, the same path the
                                // exporter wrote with CopyFileToPackage.
                                string imageFileName = mirroringProperty.GetVirtualFilename(e.PropertySource);
                                if (_log.IsDebugEnabled)
                                    _log.Debug("DataImporter_ImportPropertyEvent: imageFileName " + imageFileName);

                                // workaround EPiServer bug for images outside a container, replacing old filename for new one in property
                                if (imageFileName == null)
                                {
                                    e.PropertySource = mirroringProperty.SetNewId(e.PropertySource, null);
                                    break;
                                }
                                // The exporter wrote the sidecar under the image path plus ".xml",
                                // so both sides must keep this naming in step.
                                string imageXmlFileName = imageFileName + ".xml";

                                // Matches the serializer used in CopyImageXmlToPackage; the
                                // sidecar's shape is MirroringXmlObject on both sides.
                                XmlSerializer ser = new XmlSerializer(typeof(MirroringXmlObject));
                                MirroringXmlObject mxo = null;
                                Uri xmlUri = new Uri(imageXmlFileName, UriKind.Relative);

                                // The package is opened from the importer's stream again on every
                                // pass.
                                ZipPackage p = (ZipPackage)Package.Open(di.Stream);

                                // The sidecar is optional. Without it mxo stays null and the image
                                // is imported with no album, category, metadata or conversion
                                // format data.
                                if (p.PartExists(xmlUri))
                                {
                                    ZipPackagePart xmlPart = (ZipPackagePart)p.GetPart(xmlUri);
                                    TextReader tr = new StreamReader(xmlPart.GetStream(FileMode.Open));
                                    mxo = (MirroringXmlObject)ser.Deserialize(tr);
                                }

                                // GetPart throws when the image part is absent; the outer catch
                                // logs it and the property keeps whatever value it has so far.
                                ZipPackagePart zipPart = (ZipPackagePart)p.GetPart(new Uri(imageFileName, UriKind.Relative));

                                // The property decides the storage type, which selects both the
                                // target folder and whether the result is a database id or a file
                                // name.
                                string id = ImportAndGetId(imageFileName, mxo, mirroringProperty.GetImportImageStorageTypes(e.PropertySource), zipPart);
                                int intID;
                                DataObject dob = null;
                                // Database images get numeric ids. Edit storage returns a file
                                // name, which fails TryParse, so dob stays null and the album and
                                // format steps below are skipped.
                                if (int.TryParse(id, out intID))
                                {
                                    DataFactory.Instance.GetDataObject(intID, out dob);
                                }

                                // Writing the new id into the property is what moves IsImported
                                // towards true for the loop condition.
                                e.PropertySource = mirroringProperty.SetNewId(e.PropertySource, id);

                                if (mxo != null && dob != null)
                                {
                                    // The sidecar's own format is matched by name against local
                                    // user formats, updated or created, and the result is stored
                                    // in the property.
                                    ConversionFormat cf = ImportConversionFormat(mxo.ConversionFormat);
                                    if (cf != null)
                                        e.PropertySource = mirroringProperty.SetImportConversionFormat(e.PropertySource,
                                            cf.ConversionFormatId);

                                    // Album conversion formats from the sidecar are merged only
                                    // into an album the image actually belongs to.
                                    if (dob.Album != null)
                                    {
                                        bool changed = false;
                                        // Collects every sidecar format after mapping to its local
                                        // counterpart, whether or not it changed.
                                        ConversionFormatList newList = new ConversionFormatList();

                                        foreach (ConversionFormat cf2 in mxo.AlbumConversionFormatCollection)
                                        {
                                            if (_log.IsDebugEnabled) _log.Debug("ConversionFormat: " + cf2.Name);
                                            // cf is reused here; it no longer refers to the
                                            // property's own format after this point.
                                            cf = ImportConversionFormat(cf2);

                                            if (cf != null)
                                            {
                                                // A mapped format not yet on the album is marked
                                                // selected and counts as a change.
                                                if (!dob.Album.ConversionFormats.Contains(cf))
                                                {
                                                    cf.Selected = true;
                                                    newList.Add(cf);
                                                    changed = true;
                                                    if (_log.IsDebugEnabled) _log.Debug("ConversionFormat added to album:" + cf.Name);
                                                }
                                                else
                                                {
                                                    if (_log.IsDebugEnabled) _log.Debug("ConversionFormat exists on album:" + cf.Name);
                                                    // The album's own instance is looked up by id so
                                                    // that its settings, not the mapped object's, are
                                                    // compared and updated.
                                                    ConversionFormat cf3 = dob.Album.ConversionFormats.GetConversionFormatByConversionFormatId(cf.ConversionFormatId);
                                                    // Any differing field copies all listed settings
                                                    // from the mapped format onto the album's instance.
                                                    if (cf3.CompressionQuality != cf.CompressionQuality ||
                                                        cf3.ConversionFormatType != cf.ConversionFormatType ||
                                                        cf3.DPI != cf.DPI || cf3.Height != cf.Height ||
                                                        cf3.KeepAspectRatio != cf.KeepAspectRatio ||
                                                        cf3.AspectRatio != cf.AspectRatio || cf3.AspectRatio != cf.AspectRatio || cf3.Selected != cf.Selected ||
                                                        cf3.UnsharpMask != cf.UnsharpMask ||
                                                        cf3.Width != cf.Width)
                                                    {
                                                        cf3.CompressionQuality = cf.CompressionQuality;
                                                        cf3.ConversionFormatType = cf.ConversionFormatType;
                                                        cf3.DPI = cf.DPI;
                                                        cf3.Height = cf.Height;
                                                        cf3.KeepAspectRatio = cf.KeepAspectRatio;
                                                        cf3.AspectRatio = cf.AspectRatio;
                                                        cf3.Selected = cf.Selected;
                                                        cf3.UnsharpMask = cf.UnsharpMask;
                                                        cf3.Width = cf.Width;
                                                        changed = true;
                                                        if (_log.IsDebugEnabled) _log.Debug("ConversionFormat exists on album but has changed:" + cf.Name);
                                                    }
                                                    // Existing formats are always marked selected in the
                                                    // new list, even when nothing else differed; this
                                                    // alone does not set changed.
                                                    cf3.Selected = true;
                                                    newList.Add(cf3);
                                                }
                                            }
                                        }

                                        // Album formats are written back only when a format was
                                        // added or its settings differed from the album's copy.
                                        if (changed)
                                        {
                                            DataFactory.Instance.SetAlbumConversionFormats(dob.AlbumId, newList);
                                        }
                                    }
                                }

                                // For XHTML the rewritten markup in PropertySource is also copied
                                // to the destination, so the imported page stores the new image
                                // references.
                                if (e.PropertySource.TypeName.StartsWith("EPiServer.SpecializedProperties.PropertyXhtmlString"))
                                {
                                    e.PropertyDestination.Value = e.PropertySource.Value;
                                }
                            }
                            while (!mirroringProperty.IsImported(e.PropertySource));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in this property is logged and swallowed, so the import
                        // continues with the next property.
                        _log.Error("Faild to import " + e.PropertySource.TypeName, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Event handler for ExportPropertyEvent from DataExporter, exports image to mirroring zip
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void DataExporter_ExportPropertyEvent(object sender, TransformPropertyEventArgs e)
        {
            #region stop the bad child export... only for mirroring export
            // Without a resolvable mirroring directory the handler does nothing, so both the new
            // style and the old style export are turned off.
            if (IVMirroringDirectory == null)
                return;
            #endregion

            // The as-cast gives null for other senders; the guards below then skip all work.
            DataExporter de = sender as DataExporter;
            List<VirtualFile> vfList = new List<VirtualFile>();
            bool replacedImgSrcs = false;
            string newPropertyHtml = null;
            // A test run of the exporter writes nothing.
            if (de != null && de.IsTest)
                return;

            if (de != null && e.PropertySource != null && e.PropertySource.TypeName != null)
            {
                // && binds tighter than ||. ImageStoreNET types therefore always enter this
                // branch, while XHTML strings enter only when ExportQuasaRoProperties is set.
                // When the flag is off, ImageStoreNET values are cleared further down and XHTML
                // strings go to the old style branch.
                if (e.PropertySource.TypeName.StartsWith("ImageStoreNET.") || e.PropertySource.TypeName.StartsWith("EPiServer.SpecializedProperties.PropertyXhtmlString") && ImageStoreNET.Classes.Data.DataFactory.Instance.ExportQuasaRoProperties)
                {
                    // Logs the flag value, which tells apart the new style export from clearing
                    // the image-store value.
                    if (_log.IsDebugEnabled)
                        _log.Debug("ExportQuasaRoProperties (" + DataFactory.Instance.ExportQuasaRoProperties + ") : Exporting property " + e.PropertySource.TypeName + " value = " + e.PropertySource.Value);

                    #region new properties
                    try
                    {
                        if (ImageStoreNET.Classes.Data.DataFactory.Instance.ExportQuasaRoProperties)
                        {
                            // No handler for this type means the property is left for the
                            // exporter's default handling, with IsHandled still false.
                            IMirroringProperty mirroringProperty = MirroringPropertyFactory.GetProperty(e.PropertySource);
                            if (mirroringProperty == null)
                                return;

                            // Initialize receives the sender and arguments before any other call;
                            // the handler's later answers may depend on them.
                            mirroringProperty.Initialize(sender, e);
                            // A value that already holds exported file names is not copied again.
                            if (mirroringProperty.IsExported(e.PropertySource))
                                return;

                            // Each pass copies one referenced file and its sidecar, then writes
                            // the file name into the property so IsExported can advance.
                            do
                            {
                                // The data object may be null even when a file exists; only the
                                // sidecar depends on it.
                                FileInfo fi = mirroringProperty.GetExportingFile(e.PropertySource);
                                DataObject dob = mirroringProperty.GetDataObject(e.PropertySource);

                                // No file to export ends the loop; the code after the loop then
                                // clears the remaining reference.
                                if (fi == null)
                                    break;

                                // Refresh updates the cached state so Exists reflects the disk now
                                // rather than when the FileInfo was made.
                                fi.Refresh();

                                if (!fi.Exists) // not just if(fi) because mirroringProperty only can return a non-null FileInfo object
                                    break;

                                // Only the bare file name goes into the property value; the
                                // mirroring path prefix is applied to the package part names
                                // below.
                                string fileName = fi.Name;
                                // Example: with MirroringVirtualPath "/Mirror" and file "a.jpg",
                                // the part is "/Mirror/a.jpg" and its sidecar is
                                // "/Mirror/a.jpg.xml", the names the importer looks up.
                                string fileNameFullVirtual = UriUtil.EnsureSlashAtEnd(ImageStoreNET.Classes.Data.DataFactory.Instance.MirroringVirtualPath) + fileName;
                                string fileNameFullVirtualXml = UriUtil.EnsureSlashAtEnd(ImageStoreNET.Classes.Data.DataFactory.Instance.MirroringVirtualPath) + fileName + ".xml";


                                // If a part of that name already exists, the copy is skipped, so
                                // an image referenced by several properties is stored once.
                                CopyFileToPackage(de, fi, fileNameFullVirtual);

                                // The sidecar needs album, category and metadata data, so it is
                                // written only when the property could supply a data object.
                                if (dob != null)
                                {
                                    // The size on disk is passed explicitly, overriding the data
                                    // object's recorded size in the sidecar.
                                    CopyImageXmlToPackage(de, dob,
                                                          fileNameFullVirtualXml, fi.Length,
                                                          mirroringProperty.GetExportConversionFormat(e.PropertySource));
                                }

                                // Replacing the reference with the file name is what IsExported
                                // inspects on the next loop check.
                                e.PropertySource = mirroringProperty.SetImageFileName(e.PropertySource, fileName);

                                //property knows the truth - continue a loop while not all imageproperties handled
                            } while (!mirroringProperty.IsExported(e.PropertySource));

                            // travel on if no image
                            if (!mirroringProperty.IsExported(e.PropertySource))
                            {
                                // When the loop ended early because a file was missing, the
                                // remaining reference is replaced with a null name rather than
                                // left pointing at a local id.
                                e.PropertySource = mirroringProperty.SetImageFileName(e.PropertySource, null);
                            }

                            // mirroring done and files copied - stop the default behavior of setting the value in the epi tables
                            e.IsHandled = true;
                        }
                        // remove the old QuasaRo reference
                        else
                        {
                            // With the flag off, image-store values are exported empty, so the
                            // target site receives no reference to images it does not have.
                            e.PropertySource.Value = null;
                            e.IsHandled = true; // don't let default lookup, occurs when visitor is enabled
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and swallowed; IsHandled is not set on this path, so
                        // the exporter's default handling still applies.
                        _log.Error("Faild to export " + e.PropertySource.TypeName, ex);
                    }
                    #endregion
                }
                #region old style property
                else if (e.PropertySource.TypeName.Equals("EPiServer.SpecializedProperties.PropertyXhtmlString"))
                {
                    if (_log.IsDebugEnabled)
                        _log.Debug("Old style export! ExportQuasaRoProperties (" + DataFactory.Instance.ExportQuasaRoProperties + ") : Exporting property " + e.PropertySource.TypeName + " value = " + e.PropertySource.Value);

                    // Only XHTML strings reach this branch when the flag is off; their embedded
                    // images are mirrored as plain files instead of as image-store properties.
                    newPropertyHtml = e.PropertySource.Value;
                    if (newPropertyHtml != null)
                    {
                        // The markup is parsed into a tree so that attributes can be rewritten in
                        // place and then serialized back.
                        HtmlParser parser = new HtmlDomainTreeParser(false, false);
                        HtmlDocument html = parser.Parse(newPropertyHtml);

                        // Image sources are replaced with virtual paths in the mirroring
                        // directory; each copied file is appended to vfList.
                        if (ExportLinkedImages(html.Nodes.FindByName("img"), "src", vfList))
                            replacedImgSrcs = true;

                        // links to images are exported the same way as the images in the html
                        if (ExportLinkedImages(html.Nodes.FindByName("a", true), "href", vfList))
                            replacedImgSrcs = true;

                        // The markup is regenerated from the tree; it is written back to the
                        // property only when at least one attribute changed.
                        newPropertyHtml = html.HTML;
                    }

                    if (replacedImgSrcs && newPropertyHtml != null)
                    {
                        e.PropertySource.Value = newPropertyHtml;
                    }
                }
                #endregion

                // vfList is filled only by the old style branch; its files are added to the file
                // transfer so they travel with the export package.
                if (de.FileTransfer != null)
                {
                    foreach (VirtualFile vf in vfList)
                    {
                        // Set for each added file so the exporter does not leave out the files
                        // being added here.
                        de.ExcludeFiles = false;

                        de.FileTransfer.AddFile(vf.VirtualPath);
                    }
                }

                // Logs the final value, which is either the rewritten markup, file names, or null.
                if (_log.IsDebugEnabled)
                    _log.Debug("Property exported : " + e.PropertySource.Value);
            }
        }
        #endregion

        #region exporting
        /// <summary>
        /// Rewrites the given attribute on each element whose URL resolves to an existing image
        /// file. The file is copied into the mirroring directory under a name derived from the URL
        /// parameters. Returns true if any attribute was changed.
        /// </summary>
        private bool ExportLinkedImages(HtmlNodeCollection nodes, string attributeName, List<VirtualFile> vfList)
        {
            bool replaced = false;
            // A null collection means no matching elements were found, so nothing is replaced.
            if (nodes == null)
                return replaced;

            for (int nodeIndex = 0; nodeIndex < nodes.Count; nodeIndex++)
            {
                // Nodes that are not elements, such as text, are skipped.
                HtmlElement node = nodes[nodeIndex] as HtmlElement;
                if (node == null)
                    continue;

                HtmlAttribute urlAttr = node.Attributes[attributeName];
                if (urlAttr == null || urlAttr.Value == null)
                    continue;

                // URLs that the builder cannot parse are left as they are.
                UrlBuilder workUrlBuilder = UrlBuilder.ParseUrl(urlAttr.Value);
                if (workUrlBuilder == null)
                    continue;

                // The image handler resolves the URL to a file on disk; links that do not point at
                // a stored image are left unchanged.
                FileInfo fi = ImageHandler.ParseUrlAndGetImage(urlAttr.Value).File;
                if (fi == null)
                    continue;

                fi.Refresh();
                if (!fi.Exists)
                    continue;

                // The name encodes every rendering parameter, so each variant gets its own file.
                // Example: site "S", id 12, format 3, scope X, 100x0, aspect preserved, quality
                // 80, dpi 72, no ICC profile or name, ".jpg" gives
                // "S_12_3_X_100_0_0_80_72_none_none.jpg". Note that "0" stands for a preserved
                // aspect ratio.
                string fileName = EPiServer.Configuration.Settings.Instance.SiteDisplayName + "_" +
                    workUrlBuilder.Id + "_" +
                    workUrlBuilder.ConversionFormatId + "_" +
                    workUrlBuilder.Scope + "_" +
                    workUrlBuilder.Width + "_" +
                    workUrlBuilder.Height + "_" +
                    (workUrlBuilder.PreserveAspectRatio ? "0" : "1") + "_" +
                    workUrlBuilder.CompressionQuality + "_" +
                    workUrlBuilder.Dpi + "_" +
                    (workUrlBuilder.ICCProfile ?? "none") + "_" +
                    (workUrlBuilder.Filename ?? "none") + fi.Extension;

                // The export handler has already confirmed the mirroring directory, so
                // AddUnifiedFile finds it cached here.
                VirtualFile vf = AddUnifiedFile(fi, fileName);
                vfList.Add(vf);

                // The element now points at the mirrored copy; the file may have been given a
                // temporary name if its target name was taken.
                urlAttr.Value = vf.VirtualPath;
                replaced = true;
            }

            return replaced;
        }

        /// <summary>
        /// Writes the sidecar XML part that DataImporter_ImportPropertyEvent reads back into
        /// MirroringXmlObject. Failures are logged, not thrown.
        /// </summary>
        private void CopyImageXmlToPackage(DataExporter de, DataObject dob, string virtualFilename,

                                            /* if != null the value will be used as the filesize value, otherwise the DataObjects filesize will be used */
                                            long? fileSize,

                                            ConversionFormat conversionFormat)
        {
            StreamWriter sw = null;
            try
            {
                // A null part means a sidecar of this name is already in the package, so nothing
                // is written.
                ZipPackagePart zipPart = GetZipPackagePart(de, virtualFilename, IOUtil.GetContentType(".xml"));

                if (zipPart == null)
                    return;

                sw = new StreamWriter(zipPart.GetStream(FileMode.Create, FileAccess.Write));

                // Requires dob.Album to be set, since both the album path and the album formats
                // are read from it.
                MirroringXmlObject mxo = new MirroringXmlObject
                {
                    AlbumPath = dob.Album.AlbumPath,
                    AlbumDescription = dob.Album.Description,
                    DateAdded = dob.DateAdded,
                    FileName = dob.Filename,
                    OriginalFileName = dob.OriginalFilename,
                    FileSize = fileSize != null ? (long)fileSize : dob.PhysicalFileSize,
                    CategoryCollection = dob.Categories,
                    MetaDateCollection = dob.MetaData,
                    ConversionFormat = conversionFormat,
                    AlbumConversionFormatCollection = dob.Album.ConversionFormats
                };


                XmlSerializer ser = new XmlSerializer(typeof(MirroringXmlObject));
                // The importer compares this size against existing files to decide whether an
                // image is already present.
                ser.Serialize(sw, mxo);
            }
            catch (Exception e)
            {
                _log.Error("Failed to copy file to package : " + virtualFilename, e);
            }
            finally
            {
                // The writer is flushed and closed even after a serialization error, which closes
                // the part stream as well.
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Builds the effective format for a parsed image URL. It starts from the original,
        /// replaces it with the stored format when an id is given, merges thumbnail formats for
        /// each scope flag set, then merges a format built from the URL's own parameters. It also
        /// changes ub's width, height and format type.
        /// </summary>
        private static ConversionFormat GetRequestedConversionFormat(UrlBuilder ub)
        {
            ConversionFormat requestedConversionFormat = ConversionFormat.Original;

            // Ids of zero or below keep the original format as the base.
            if (ub.ConversionFormatId > 0)
            {
                requestedConversionFormat = DataFactory.Instance.AllConversionFormats.GetConversionFormatByConversionFormatId(ub.ConversionFormatId);
            }

            if (ub.HasScope(ImageScopes.IconThumbnail))
            {
                requestedConversionFormat = requestedConversionFormat.Merge(DataFactory.Instance.IconThumbnailFormat);
            }

            if (ub.HasScope(ImageScopes.SmallThumbnail))
            {
                requestedConversionFormat = requestedConversionFormat.Merge(DataFactory.Instance.SmallThumbnailFormat);
            }

            if (ub.HasScope(ImageScopes.BigThumbnail))
            {
                requestedConversionFormat = requestedConversionFormat.Merge(DataFactory.Instance.BigThumbnailFormat);
            }

            if (ub.HasScope(ImageScopes.UploadImage))
            {
                int maxWidth = DataFactory.Instance.MaxImageWidth;
                int maxHeight = DataFactory.Instance.MaxImageHeight;

                // A zero request takes the configured maximum, a zero maximum keeps the request,
                // and otherwise the smaller value wins. Example: request 1200 with maximum 800
                // gives 800; request 0 gives 800.
                ub.Width = ub.Width == 0 ? maxWidth : maxWidth == 0 ? ub.Width : Math.Min(ub.Width, maxWidth);
                ub.Height = ub.Height == 0 ? maxHeight : maxHeight == 0 ? ub.Height : Math.Min(ub.Height, maxHeight);
            }

            // Any of these four scope bits adds the Modify type to the URL's format type.
            if ((ub.Scope & (ImageScopes.ArchiveProperty | ImageScopes.ArchiveAlbum | ImageScopes.EditImage | ImageScopes.EditProperty)) > 0)
                ub.ConversionFormatType = ConversionFormatTypeFactory.MergeFormatTypes(ub.ConversionFormatType, ConversionFormatTypes.Modify);

            // Id 0 and a null name mark this as an unsaved format that carries only the URL's
            // rendering parameters.
            ConversionFormat localFormat = new ConversionFormat(
                    0, null, ub.ConversionFormatType,
                    ub.Height, ub.Width, ub.Dpi,
                    ub.PreserveAspectRatio, ub.UnsharpMask,
                    true, ub.ICCProfile, ub.CompressionQuality, ub.AspectRatio)
                    {
                        Download = ub.Download
                    };

            // The URL's parameters are merged on top of the stored and thumbnail settings.
            requestedConversionFormat = requestedConversionFormat.Merge(localFormat);

            return requestedConversionFormat;
        }

        /// <summary>
        /// True when scope contains all bits of at least one of the listed scopes.
        /// </summary>
        private static bool IsImageScope(ImageScopes scope)
        {
            return ContainsScope(ImageScopes.UploadAlbum, scope) ||
                ContainsScope(ImageScopes.BigThumbnail, scope) ||
                ContainsScope(ImageScopes.UploadProperty, scope) ||
                ContainsScope(ImageScopes.SmallThumbnail, scope) ||
                ContainsScope(ImageScopes.UploadImage, scope) ||
                ContainsScope(ImageScopes.ArchiveImage, scope) ||
                ContainsScope(ImageScopes.IconThumbnail, scope) ||
                ContainsScope(ImageScopes.ArchiveProperty, scope) ||
                ContainsScope(ImageScopes.UploadShopOrderOptions, scope);
        }

        private static bool ContainsScope(ImageScopes scope1, ImageScopes scope2)
        {
            // True only when every bit of scope1 is set in scope2. Example: scope1 = A|B and
            // scope2 = A gives false. A zero scope1 always gives true.
            return ((scope1 & scope2) == scope1);
        }

        /// <summary>
        /// An existing absolute or relative path is used as is. Otherwise the name is resolved
        /// inside the storage folder, after checking that it stays inside that folder. Throws
        /// ArgumentException when the resulting file does not exist.
        /// </summary>
        private static FileInfo GetFile(string filename, ImageStorageTypes type, User user, int storageID)
        {
            FileInfo file;
            if (File.Exists(filename))
            {
                file = new FileInfo(filename);
            }
            else
            {
                string folder = GetFolderPath(type, user, storageID);

                // Run before the FileInfo is used, so a name such as "..\x.jpg" cannot reach
                // outside the storage folder.
                ValidatePath(folder, folder + "\\" + filename);
                file = new FileInfo(folder + "\\" + filename);
            }

            if (!file.Exists)
                throw new ArgumentException("File " + file.FullName + " does not exist");


            return file;
        }

        /// <summary>
        /// Throws ApplicationException unless the file's directory is parentPath itself or lies
        /// beneath it.
        /// </summary>
        private static void ValidatePath(string parentPath, string fileName)
        {
            DirectoryInfo di = new DirectoryInfo(parentPath);
            FileInfo fi = new FileInfo(fileName);

            // Full names resolve ".." parts and are lowercased, so the comparison ignores case and
            // relative segments.
            string parentFullName = di.FullName.TrimEnd(Path.DirectorySeparatorChar).ToLower();
            string fileDirectoryName = fi.DirectoryName.TrimEnd(Path.DirectorySeparatorChar).ToLower();

            // The separator appended to the prefix stops "C:\img2" from counting as inside
            // "C:\img".
            if (fileDirectoryName != parentFullName &&
                !fileDirectoryName.StartsWith(parentFullName + Path.DirectorySeparatorChar))
            {
                throw new ApplicationException("Security exception! File " + fi.FullName + " is not in the " +
                                               di.FullName + " folder");
            }
        }

        /// <summary>
        /// Maps a storage type to its physical folder. id is used only for ArchiveImage and
        /// ShopCart, and user only for PlaceHolderImage; unknown types throw NotSupportedException.
        /// </summary>
        private static string GetFolderPath(ImageStorageTypes type, User user, int id)
        {
            switch (type)
            {
                case ImageStorageTypes.UploadImage:
                    return ImageStoreNET.Classes.Data.DataFactory.Instance.ImageFolder.FullName;
                case ImageStorageTypes.ArchiveImage:
                    // Example: id 5 gives "<ImageFolder>\ConversionFormats\5".
                    return ImageStoreNET.Classes.Data.DataFactory.Instance.ImageFolder.FullName + "\\ConversionFormats\\" + id;
                case ImageStorageTypes.Edit:
                    return ImageStoreNET.Classes.Data.DataFactory.Instance.EditedImageFolder.FullName;
                case ImageStorageTypes.UploadWebImage:
                    return ImageStoreNET.Classes.Data.DataFactory.Instance.ExternalImageFolder.FullName;
                case ImageStorageTypes.PlaceHolderImage:
                    // Throws if user is null, since user.Name is read.
                    return ImageStoreNET.Classes.Data.DataFactory.Instance.TempImageFolder.FullName + "\\" + user.Name;
                case ImageStorageTypes.ShopCart:
                    // images in the shopping cart
                    return ImageStoreNET.Classes.Data.DataFactory.Instance.ShoppingOrderFolder.FullName + "\\" + id;
                case ImageStorageTypes.Extension:
                    string extensionPath = ImageStoreNET.Classes.Data.DataFactory.Instance.ImageFolder.FullName +
                                           "\\Extensions";
                    return extensionPath;
                default:
                    throw new NotSupportedException("ImageStorageType " + type + " is not supported");
            }
        }

        /// <summary>
        /// Copies a file into the mirroring directory and returns it as a virtual file. Returns
        /// null when the directory cannot be resolved.
        /// </summary>
        private VirtualFile AddUnifiedFile(FileInfo originalFile, string fileName)
        {
            string virtualPath = UriUtil.EnsureSlashAtEnd(ImageStoreNET.Classes.Data.DataFactory.Instance.MirroringVirtualPath) + fileName;

            UnifiedDirectory directory = IVMirroringDirectory;
            if (directory == null)
                return null;

            //evaluate if the file already exists
            if (HostingEnvironment.VirtualPathProvider.FileExists(virtualPath))
            {
                return HostingEnvironment.VirtualPathProvider.GetFile(virtualPath);
            }
            long ticks = System.DateTime.Now.Ticks;

            //create unique temporary name
            string name = fileName;

            // When the file was not found at the provider path, the name is checked again inside
            // the resolved directory's own path.
            string localPath = Path.Combine(directory.VirtualPath, name);

            UnifiedFile uFile;

            // While a file of that name exists, a new temporary name is built from the current
            // clock ticks, so the returned file may not carry the derived name.
            while ((uFile = HostingEnvironment.VirtualPathProvider.GetFile(localPath) as UnifiedFile) != null)
            {
                ticks = System.DateTime.Now.Ticks;
                name = "~EPI" + (ticks + 1) + ".TMP";

                localPath = Path.Combine(directory.VirtualPath, name);
            }


            // create file using temp name
            uFile = directory.CreateFile(name);
            // On a versioning provider the new file is checked out for writing and checked in
            // afterwards.
            IVersioningFile vFile = uFile as IVersioningFile;
            if (vFile != null)
                vFile.CheckOut();

            //copy data to virtual file
            Stream tempStream = uFile.Open(FileMode.Create, FileAccess.Write);


            #region Copy image file to output stream.

            // Copy the file in small bits to handle large files.

            Stream fileStream = originalFile.OpenRead();
            // The file is copied in chunks so large images are not loaded into memory whole.
            byte[] buffer = new byte[8096];

            int bytesRead;

            while ((bytesRead = fileStream.Read(buffer, 0, 8096)) > 0)
            {
                tempStream.Write(buffer, 0, bytesRead);
            }

            fileStream.Close();

            #endregion

            //finalize file
            tempStream.Flush();
            tempStream.Close();


            // Check-in makes the written content the file's current version.
            if (vFile != null)
                vFile.CheckIn("File exported by QuasaRo");

            // Callers use its VirtualPath as the new URL in the exported markup.
            return uFile;
        }

        /// <summary>
        /// Streams a disk file into a new, uncompressed part of the exporter's package. An existing
        /// part of the same name is left alone, and errors are logged, not thrown.
        /// </summary>
        private void CopyFileToPackage(DataExporter de, System.IO.FileInfo file, string fileNameFull)
        {
            Stream outStream = null, inStream = null;
            try
            {
                // The content type comes from the file's extension.
                ZipPackagePart zipPart = GetZipPackagePart(de, fileNameFull, IOUtil.GetContentType(file.Name));

                if (zipPart == null)
                    return;

                outStream = zipPart.GetStream(FileMode.Create, FileAccess.Write);

                inStream = file.OpenRead();

                int bytesRead;

                byte[] buffer = new byte[8096];
                while ((bytesRead = inStream.Read(buffer, 0, 8096)) > 0)
                {
                    outStream.Write(buffer, 0, bytesRead);
                }
            }
            catch (Exception e)
            {
                _log.Error("Failed to copy file to package : " + fileNameFull, e);
            }
            finally
            {
                // Both streams are closed in finally, including after a failed read or write.
                if (outStream != null)
                {
                    outStream.Flush();
                }

                if (outStream != null) outStream.Close();

                if (outStream != null) outStream.Dispose();

                if (inStream != null) inStream.Close();

                if (inStream != null) inStream.Dispose();
            }
        }

        /// <summary>
        /// Reaches the exporter's zip package through the private field "_package", on the
        /// exporter's type or its base type. Throws if either the field or a package is missing.
        /// Returns null when the part already exists.
        /// </summary>
        private ZipPackagePart GetZipPackagePart(DataExporter de, string virtualFilename, string contentType)
        {
            // Both instance and non-public binding flags are needed because the field is private.
            FieldInfo fi = de.GetType().GetField("_package", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fi == null)
                fi = de.GetType().BaseType.GetField("_package", BindingFlags.Instance | BindingFlags.NonPublic);

            if (fi == null)
            {
                _log.Error("aField is null");
                throw new Exception("Unable to get ZipPackagePart for exporting QuasaRo properties");
            }

            object o = fi.GetValue(de);
            ZipPackage package = o as ZipPackage;
            if (package == null)
            {
                _log.Error("package is null");
                throw new Exception("Unable to get ZipPackagePart for exporting QuasaRo properties");
            }

            // Part names are relative URIs built from the virtual path, the same names the
            // importer uses.
            if (package.PartExists(new Uri(virtualFilename, UriKind.Relative)))
            {
                _log.Info("File " + virtualFilename + " already exists in package");
                return null;
            }
            else
            {
                // Parts are stored without compression.
                return (ZipPackagePart)package.CreatePart(new Uri(virtualFilename, UriKind.Relative), contentType, CompressionOption.NotCompressed);
            }
        }

        #endregion

        #region importing

        /// <summary>
        /// Puts the packaged image in storage and returns its reference: a database id as a string
        /// for most storage types, or the file name for Edit storage. An existing matching image is
        /// reused instead of copied again.
        /// </summary>
        private static string ImportAndGetId(string imageFileName, MirroringXmlObject mxo, ImageStorageTypes storageType, ZipPackagePart zipPart)
        {
            if (_log.IsDebugEnabled)
                _log.Debug("imageFileName = " + imageFileName + ", storageType = " + storageType);

            // These defaults apply without a sidecar: a zero size and MinValue date, so size
            // checks and the database lookup below rarely match.
            DateTime dateAdded = DateTime.MinValue;
            string imageFilename = "";
            string originalImageFilename = "";
            long fileSize = 0;

            if (mxo != null)
            {
                dateAdded = mxo.DateAdded;
                imageFilename = mxo.FileName;
                originalImageFilename = mxo.OriginalFileName;
                fileSize = mxo.FileSize;
            }
            else
            {
                // Without the sidecar the image keeps the name it has in the package.
                imageFilename = imageFileName.Substring(imageFileName.LastIndexOf("/") + 1);
            }

            User systemUser = DataFactory.Instance.SystemUser;

            // Id 0 only matters for storage types whose folder includes an id.
            string folder = GetFolderPath(storageType, systemUser, 0);

            if (storageType == ImageStorageTypes.Edit)
            {
                // Edited images always get the package name with an "imp_" prefix, ignoring the
                // sidecar's file name.
                imageFilename = "imp_" + imageFileName.Substring(imageFileName.LastIndexOf("/") + 1);
                if (File.Exists(folder + "\\" + imageFilename))
                {
                    FileInfo fi = new FileInfo(folder + "\\" + imageFilename);
                    // An existing edited file is reused when the sizes match or when no size is
                    // known.
                    if (fileSize <= 0 || fi.Length == fileSize)
                    {
                        if (_log.IsDebugEnabled) _log.Debug("Edited file already exists: " + imageFilename + ", " + fileSize);
                        return imageFilename;
                    }
                }
            }
            else
            {
                // An existing image is recognised by its date added and original file name; -1
                // means none was found.
                int id = DataFactory.Instance.GetDataObjectId(dateAdded, originalImageFilename);
                if (id != -1)
                {
                    DataObject dob;
                    DataFactory.Instance.GetDataObject(id, out dob);
                    // Either the same stored file name or the same physical size counts as the
                    // same image.
                    if (dob.Filename == imageFilename || dob.PhysicalFileSize == fileSize)
                    {
                        if (mxo != null)
                        {
                            // Categories and metadata are merged even when the image itself is
                            // reused.
                            SetCategories(dob, mxo.CategoryCollection);
                            SetMetaData(dob, mxo.MetaDateCollection);
                        }

                        ValidatePath(folder, folder + "\\" + imageFilename);
                        FileInfo fi = new FileInfo(folder + "\\" + imageFilename);
                        // The database row exists but the file is gone, so it is restored from the
                        // package and a warning is logged.
                        if (!fi.Exists)
                        {
                            TransferFileFromZipToDisk(fi, zipPart);
                            if (_log.IsWarnEnabled) _log.Warn("File already imported, but is missing: " + imageFilename + ", " + fileSize + ", fileId = " + id);
                        }
                        else
                        {
                            if (_log.IsDebugEnabled) _log.Debug("File already exists: " + imageFilename + ", " + fileSize + ", fileId = " + id);
                        }

                        return id.ToString();
                    }
                }
            }

            // Until the name is free both in the database and on disk, it is replaced by a random
            // 20-character name that keeps the original extension.
            while (DataFactory.Instance.PathExist(imageFilename) || File.Exists(folder + "\\" + imageFilename))
            {
                string ext = imageFilename.Substring(imageFilename.LastIndexOf("."));
                imageFilename = IOUtil.RandomizeFileName(20) + ext;
            }
            // Checked before writing so that the final name cannot land outside the storage
            // folder.
            ValidatePath(folder, folder + "\\" + imageFilename);
            FileInfo fi2 = new FileInfo(folder + "\\" + imageFilename);
            TransferFileFromZipToDisk(fi2, zipPart);
            string id2;

            // Edited images are not registered in the database; their file name is the reference.
            if (storageType == ImageStorageTypes.Edit)
            {
                id2 = imageFilename;
            }
            else
            {
                int albumId;
                try
                {
                    // Without a sidecar the image goes into the root album.
                    albumId = mxo != null ? ImportAlbum(mxo.AlbumPath, mxo.AlbumDescription) : DataFactory.Instance.RootAlbum.Id;
                    id2 = DataFactory.Instance.ImportFileIntoDatabase(imageFilename, originalImageFilename, dateAdded, albumId).ToString();
                    if (_log.IsDebugEnabled) _log.Debug("File imported: " + imageFilename + ", " + originalImageFilename + ", " + dateAdded + ", " + albumId);
                }
                catch (Exception e)
                {
                    _log.Error(e);
                    // If registration fails, the copied file is removed before the exception is
                    // passed on to the handler, which logs it.
                    DataFactory.DeleteFile(fi2, "ImportAndGetId ImportFileIntoDatabase failed");
                    throw;
                }

                DataObject dob;
                // The object is read back by its new id so that categories and metadata can be
                // attached.
                DataFactory.Instance.GetDataObject(int.Parse(id2), out dob);
                if (mxo != null)
                {
                    SetCategories(dob, mxo.CategoryCollection);
                    SetMetaData(dob, mxo.MetaDateCollection);
                }
            }
            if (_log.IsDebugEnabled) _log.Debug("ID: " + id2);

            return id2;
        }

        /// <summary>
        /// Copies the package part into the file in 256-byte chunks, then closes both streams. The
        /// FileInfo's directory must already exist.
        /// </summary>
        private static void TransferFileFromZipToDisk(FileInfo fi, ZipPackagePart zip)
        {
            FileStream fos = fi.OpenWrite();
            Stream stream = zip.GetStream();
            const int BUFSIZE = 256;
            byte[] b = new byte[BUFSIZE];
            int read = stream.Read(b, 0, BUFSIZE);
            while (read > 0)
            {
                fos.Write(b, 0, read);
                read = stream.Read(b, 0, BUFSIZE);
            }
            fos.Flush();
            fos.Close();
            stream.Close();
            fos.Dispose();
            stream.Dispose();
        }

        /// <summary>
        /// Attaches each sidecar category to the image by name. Missing categories are first
        /// created with id -1 and then found again in the refreshed list.
        /// </summary>
        private static void SetCategories(DataObject dob, CategoryList cList)
        {
            foreach (Category c in cList)
            {
                bool categoryExists = false;
                // Names are compared exactly, so categories that differ only in case are treated
                // as different.
                foreach (Category c2 in DataFactory.Instance.Categories)
                {
                    if (c.Name == c2.Name)
                    {
                        if (!dob.Categories.Contains(c2))
                        {
                            dob.Categories.Add(c2);
                            // The image's full category list is saved after each addition, not
                            // once at the end.
                            DataFactory.Instance.UpdateImageCategories(dob.Id, dob.Categories);
                        }
                        categoryExists = true;
                        break;
                    }
                }
                if (!categoryExists)
                {
                    // Id -1 requests a new category; the code relies on the category list
                    // including it afterwards.
                    DataFactory.Instance.UpdateCategory(-1, c.Name);
                    foreach (Category c2 in DataFactory.Instance.Categories)
                    {
                        if (c.Name == c2.Name)
                        {
                            dob.Categories.Add(c2);
                            DataFactory.Instance.UpdateImageCategories(dob.Id, dob.Categories);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Merges sidecar metadata into the image. A local definition of the same name and type is
        /// updated and reused. A same-named definition of another type leads to a renamed
        /// "_imported" definition. Otherwise a new definition is created. Each definition also goes
        /// onto the image's album.
        /// </summary>
        private static void SetMetaData(DataObject dob, MetaDataList mdList)
        {
            foreach (MetaData md in mdList)
            {
                bool metaDataExists = false;
                bool metaDataIsOtherType = false;
                foreach (MetaData md2 in DataFactory.Instance.MetaData)
                {
                    if (md2.Name == md.Name)
                    {
                        // Set on any name match, including one of the same type; it only matters
                        // when metaDataExists stays false.
                        metaDataIsOtherType = true;
                        // A type mismatch stops the search at this definition, so only the first
                        // definition of that name is considered.
                        if (md2.MetaDataType.MetaDataTypeId != md.MetaDataType.MetaDataTypeId)
                        {
                            break;
                        }

                        metaDataExists = true;
                        // The indexer with a null key sets the value, and the definition flags are
                        // copied from the sidecar.
                        md2[null] = md.Value;
                        md2.AlbumMustBeEntered = md.AlbumMustBeEntered;
                        md2.UseAsAltText = md.UseAsAltText;
                        md2.Description = md.Description;
                        md2.MustBeEntered = md.MustBeEntered;
                        md2.DefaultShow = md.DefaultShow;
                        md2.UseAsAltText = md.UseAsAltText;

                        // The image's list is saved only when the definition was newly added; the
                        // album is synced in both cases.
                        if (!dob.MetaData.Contains(md2))
                        {
                            dob.MetaData.Add(md2);
                            SetAlbumMetaData(dob.Album, md2);
                            DataFactory.Instance.UpdateImageMetadata(dob.Id, dob.MetaData);
                            if (_log.IsDebugEnabled) _log.Debug("Metadata added to dataObject: " + md2.Name + ", " + md2.MetaDataType + ", " + md2.MustBeEntered + ", " + md2.DefaultShow + md2.UseAsAltText);
                        }
                        else
                        {
                            if (_log.IsDebugEnabled) _log.Debug("Metadata already exists on dataObject: " + md2.Name + ", " + md2.MetaDataType.Name + ", " + md2.MustBeEntered + ", " + md2.DefaultShow + ", " + md2.UseAsAltText);
                            SetAlbumMetaData(dob.Album, md2);
                        }

                        break;
                    }
                }
                if (!metaDataExists)
                {
                    if (metaDataIsOtherType)
                    {
                        // create a new metadata each time
                        bool free = false;
                        bool matchFound = false;
                        int count = 0;

                        // Example: "Camera" becomes "Camera_imported", then "Camera_imported1",
                        // "Camera_imported2" and so on, until the name is unused or its definition
                        // matches.
                        md.Name = md.Name + "_imported";

                        string firstName = md.Name;
                        while (!free)
                        {
                            free = true;
                            foreach (MetaData md2 in DataFactory.Instance.MetaData)
                            {
                                if (md2.Name == md.Name)
                                {
                                    // A renamed definition is reused when type, description and
                                    // MustBeEntered all match.
                                    if (md2.MetaDataType.MetaDataTypeId == md.MetaDataType.MetaDataTypeId &&
                                        md2.Description == md.Description &&
                                        md2.MustBeEntered == md.MustBeEntered)
                                    {
                                        md2[null] = md.Value;
                                        md2.AlbumMustBeEntered = md.AlbumMustBeEntered;
                                        md2.UseAsAltText = md.UseAsAltText;
                                        md2.Description = md.Description;
                                        md2.MustBeEntered = md.MustBeEntered;
                                        md2.DefaultShow = md.DefaultShow;
                                        md2.UseAsAltText = md.UseAsAltText;

                                        if (_log.IsDebugEnabled) _log.Debug("Found match for " + md2.Name);

                                        if (!dob.MetaData.Contains(md2))
                                        {
                                            dob.MetaData.Add(md2);
                                            SetAlbumMetaData(dob.Album, md2);
                                            DataFactory.Instance.UpdateImageMetadata(dob.Id, dob.MetaData);
                                            if (_log.IsDebugEnabled) _log.Debug("Metadata added " + md2.Name);
                                        }
                                        else
                                        {
                                            if (_log.IsDebugEnabled) _log.Debug("Metadata already exists " + md2.Name);
                                            SetAlbumMetaData(dob.Album, md2);
                                        }
                                        matchFound = true;
                                    }
                                    else
                                    {
                                        // A same-named definition that differs forces another pass
                                        // with the next numbered name.
                                        free = false;
                                        count++;
                                        md.Name = firstName + count;
                                    }
                                    //exit foreach
                                    break;
                                }
                            }
                        }

                        // a matching imported metadata is already used, nothing to create
                        if (matchFound)
                            continue;
                    }

                    // The IPTC key is mapped by name to the local key's id; -1 when the sidecar
                    // has no key or no local key has that name.
                    int iptcKeyId = -1;
                    if (md.IptcKeyID > 0)
                    {
                        foreach (IptcKey iptcKey in DataFactory.Instance.IptcKeys)
                        {
                            if (iptcKey.Name == md.IptcKey.Name)
                            {
                                iptcKeyId = iptcKey.ID;
                                break;
                            }
                        }
                    }

                    if (_log.IsInfoEnabled) _log.Info("Metadata created: (-1, " + md.Name + ", " + md.Description + ", " + md.MustBeEntered + ", " + md.AlbumMustBeEntered + ", " + md.UseAsAltText + ", " + md.UseAsSystemAltText + ", " + false + ", " + md.MetaDataType.MetaDataTypeId + ", " + iptcKeyId + ")");
                    // Id -1 and the false argument describe a new definition built from the
                    // sidecar's fields, possibly under the renamed name.
                    MetaData md2Insert = new MetaData(-1, md.Name, md.Description, md.MustBeEntered, md.AlbumMustBeEntered, md.UseAsAltText, md.UseAsSystemAltText, false, md.MetaDataType.MetaDataTypeId, iptcKeyId);

                    DataFactory.Instance.UpdateMetaData(md2Insert);

                    MetaDataList mdl = DataFactory.Instance.MetaData;
                    // The inserted definition is found again by name; if several share it, the
                    // last one in the list is used.
                    foreach (MetaData mdt in mdl)
                    {
                        if (mdt.Name == md2Insert.Name)
                        {
                            md2Insert = mdt;
                        }
                    }
                    dob.MetaData.Add(md2Insert);
                    // The value is set on the definition just added, which is the last item of the
                    // image's list.
                    dob.MetaData[dob.MetaData.Count - 1][null] = md.Value;
                    DataFactory.Instance.UpdateImageMetadata(dob.Id, dob.MetaData);
                    SetAlbumMetaData(dob.Album, md2Insert);
                }
            }
        }


        /// <summary>
        /// Puts a metadata definition on the album. If it is already there, the album's copy takes
        /// the AlbumMustBeEntered and UseAsAltText flags. The album is saved only when something
        /// changed.
        /// </summary>
        private static void SetAlbumMetaData(Album album, MetaData md)
        {
            if (!album.MetaData.Contains(md))
            {
                album.MetaData.Add(md);
                DataFactory.Instance.UpdateAlbum(album);
            }
            else
            {
                if (_log.IsDebugEnabled) _log.Debug(md.Name + ", " + md.AlbumMustBeEntered + ", " + md.UseAsAltText);

                // The album's own instance is looked up by id so its flags, not the passed
                // object's, are compared.
                MetaData amd = album.MetaData.GetMetaDataByMetaDataId(md.MetaDataId);
                if (amd.AlbumMustBeEntered != md.AlbumMustBeEntered || amd.UseAsAltText != md.UseAsAltText)
                {
                    if (_log.IsDebugEnabled) _log.Debug("metadata changed: " + md.Name + ", " + md.AlbumMustBeEntered + " - " + amd.AlbumMustBeEntered + ", " + md.UseAsAltText + " - " + amd.UseAsAltText);
                    amd.AlbumMustBeEntered = md.AlbumMustBeEntered;
                    amd.UseAsAltText = md.UseAsAltText;
                    DataFactory.Instance.UpdateAlbum(album);
                }
                else
                {
                    if (_log.IsDebugEnabled) _log.Debug("Metadata is the same: " + amd.Name + ", " + amd.AlbumMustBeEntered + ", " + amd.UseAsAltText);
                }
            }
        }

        /// <summary>
        /// Walks albumPath from the root album, matching names without regard to case. Missing
        /// albums are created with the given description. Returns the id of the deepest album.
        /// </summary>
        private static int ImportAlbum(string albumPath, string albumDescription)
        {
            // Only one leading slash is removed. Example: "/Products/Shoes" gives "Products" and
            // "Shoes", while a trailing slash would add an empty final name.
            if (albumPath.StartsWith("/"))
                albumPath = albumPath.Substring(1);

            Album rootAlbum = DataFactory.Instance.RootAlbum;
            Album currentAlbum = rootAlbum;
            string[] albumNames = albumPath.Split('/');
            for (int i = 0; i < albumNames.Length; i++)
            {
                bool albumExists = false;

                // The first child with a matching name is followed.
                foreach (Album childAlbum in currentAlbum.ChildAlbums)
                {
                    if (childAlbum.Name.ToLower() == albumNames[i].ToLower())
                    {
                        currentAlbum = childAlbum;
                        albumExists = true;
                        break;
                    }
                }
                if (!albumExists)
                {
                    int parentId = currentAlbum.Id;
                    // The new album's parent is the album reached so far; the id it holds after
                    // UpdateAlbum becomes the next album's parent.
                    currentAlbum = new Album(albumNames[i], 0);
                    currentAlbum.ParentAlbumId = parentId;
                    currentAlbum.Description = albumDescription;
                    DataFactory.Instance.UpdateAlbum(currentAlbum);
                }
            }

            return currentAlbum.Id;
        }

        /// <summary>
        /// Maps a sidecar conversion format to a local user format by name and returns the local
        /// one. A same-named format of the same type has its size settings updated. A same-type
        /// match is returned, a differing type leads to a renamed new format, and a name seen
        /// nowhere is created as is. Null input gives null.
        /// </summary>
        private static ConversionFormat ImportConversionFormat(ConversionFormat cf)
        {
            if (_log.IsDebugEnabled)
            {
                if (cf != null)
                {
                    _log.Debug(cf.Name + ", " + cf.ConversionFormatType + ", " + cf.Height + ", " + cf.Width + ", " +
                               cf.DPI + ", " + cf.KeepAspectRatio + ", " + cf.UnsharpMask + ", " + cf.ICCProfile + ", " +
                               cf.CompressionQuality + ", " + cf.AspectRatio);
                }
                else
                {
                    _log.Debug("cf is null");
                    // With debug logging on, null returns here; otherwise the check below handles
                    // it.
                    return null;
                }
            }

            if (cf != null)
            {

                // Matching runs over a clone of the user formats, so edits take effect only
                // through SetConversionFormat.
                ConversionFormatList userConvForms = DataFactory.Instance.AllConversionFormats.UserFormats.Clone() as ConversionFormatList;
                if (userConvForms == null)
                    userConvForms = new ConversionFormatList();

                bool cfExists = false;
                foreach (ConversionFormat cf2 in userConvForms)
                {
                    if (cf2.Name == cf.Name)
                    {
                        cfExists = true;

                        // A type change cannot be applied to an existing format; the loop stops
                        // and a renamed copy is created below.
                        if (cf2.ConversionFormatType != cf.ConversionFormatType)
                        {
                            //Not possible to handle conversion type change
                            break;
                        }
                        else
                        {
                            //conversion format existed, has the configuration changed
                            if (_log.IsDebugEnabled) _log.Debug("ConversionFormat existed :" + cf2.Name);
                            // Only these settings are compared and copied; the ICC profile is not.
                            if (cf2.Width != cf.Width || cf2.Height != cf.Height || cf2.DPI != cf.DPI ||
                                cf2.CompressionQuality != cf.CompressionQuality || cf2.KeepAspectRatio != cf.KeepAspectRatio ||
                                cf2.AspectRatio != cf.AspectRatio || cf2.UnsharpMask != cf.UnsharpMask)
                            {
                                cf2.Width = cf.Width;
                                cf2.Height = cf.Height;
                                cf2.DPI = cf.DPI;
                                cf2.CompressionQuality = cf.CompressionQuality;
                                cf2.KeepAspectRatio = cf.KeepAspectRatio;
                                cf2.AspectRatio = cf.AspectRatio;
                                cf2.UnsharpMask = cf.UnsharpMask;

                                DataFactory.Instance.SetConversionFormat(cf2);

                                _log.Info("Conversionformat updated : " + cf2.Name + ", " + cf2.Width + ", " + cf2.Height + ", " + cf2.DPI + ", " + cf2.CompressionQuality + ", " + cf2.KeepAspectRatio + ", " + cf2.UnsharpMask + ", " + cf2.AspectRatio);
                            }
                            else
                            {
                                _log.Debug("ConversionFormat hasn't changed!");
                            }

                            // The existing local format is returned whether or not it changed.
                            return cf2;
                        }
                    }
                }

                if (cfExists)
                {
                    // create a new ConversionFormat each time
                    bool free = false;
                    int count = 0;

                    // Example: "Thumb" becomes "Thumb_imported", then "Thumb_imported1", and so
                    // on, until no user format has the name.
                    cf.Name = cf.Name + "_imported";

                    string firstName = cf.Name;
                    while (!free)
                    {
                        free = true;
                        foreach (ConversionFormat cf2 in userConvForms)
                        {
                            if (cf2.Name == cf.Name)
                            {
                                free = false;
                                count++;
                                cf.Name = firstName + count;
                                //exit foreach
                                break;
                            }
                        }
                    }
                }
                // Id -1 and the false argument describe a new format built from the sidecar's
                // settings under the possibly renamed name.
                ConversionFormat CFInsert = new ConversionFormat(-1, cf.Name, cf.ConversionFormatType, cf.Height, cf.Width, cf.DPI, cf.KeepAspectRatio, cf.UnsharpMask, false, cf.ICCProfile, cf.CompressionQuality, cf.AspectRatio);

                if (_log.IsDebugEnabled) _log.Debug("ConversionFormat created : -1, " + cf.Name + ", " + cf.ConversionFormatType + ", " + cf.Height + ", " + cf.Width + ", " + cf.DPI + ", " + cf.KeepAspectRatio + ", " + cf.UnsharpMask + ", " + false + ", " + cf.ICCProfile + ", " + cf.CompressionQuality + ", " + cf.AspectRatio);
                // The format is saved, and the object built here is what callers receive.
                DataFactory.Instance.SetConversionFormat(CFInsert);

                return CFInsert;
            }

            return null;
        }

        #endregion       
    }
}
