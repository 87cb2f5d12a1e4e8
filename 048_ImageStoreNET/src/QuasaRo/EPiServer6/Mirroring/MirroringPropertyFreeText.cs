using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.SpecializedProperties;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Handlers;
using ImageStoreNET.Classes.Util;
using log4net;
using Meridium;
using Meridium.Web.MILHtml;
using System;
using System.IO;

namespace QuasaRo.EPiServer6.Mirroring
{
    /// <summary>
    /// Mirroring handler for free-text (HTML) properties. An QuasaRo reference is any img or a
    /// element whose markup contains "QuasaRoHandler.aspx"; a "?exp=" suffix marks one already
    /// prepared for export.
    /// </summary>
    internal class MirroringPropertyFreeText : IMirroringProperty
    {

        private static readonly ILog Log = LogManager.GetLogger(typeof(MirroringPropertyFreeText));

        #region IMirroringProperty Members

        /// <summary>
        /// Returns the library object for the first unexported QuasaRo reference with a
        /// site-relative URL and a parsed id; later references are ignored. Returns null when none
        /// qualify.
        /// </summary>
        public DataObject GetDataObject(RawProperty rawProperty)
        {
            //Parse HTML and get all img and a-elements
            HtmlNodeCollection list = GetNodeList(rawProperty.Value);

            //Loop trough all elements
            for (int i = 0; i < list.Count; i++)
            {
                //Check if it's a html element
                HtmlElement element = list[i] as HtmlElement;
                if (element != null)
                {
                    //Check if it's an QuasaRo element. Do not mirror images already mirrored...
                    if (element.ToString().Contains("QuasaRoHandler.aspx") && !element.ToString().Contains("QuasaRoHandler.aspx?exp="))
                    {
                        HtmlAttribute src = null;

                        //Get the href or src attribute
                        if (element.Attributes["href"] != null && (element.Attributes["href"]).Value != null)
                        {
                            src = (element.Attributes["href"]);
                        }
                        else if (element.Attributes["src"] != null && (element.Attributes["src"]).Value != null)
                        {
                            src = (element.Attributes["src"]);
                        }

                        //Parse the attribute with our own UrlBuilder
                        if (src != null && src.Value.StartsWith("/"))
                        {
                            UrlBuilder builder = UrlBuilder.ParseUrl(src.Value);
                            // -1 means the URL carried no id, so there is nothing to look up.
                            if (builder.Id != -1)
                            {
                                DataObject image;
                                DataFactory.Instance.GetDataObject(builder.Id, out image);
                                return image;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the physical file behind the first unexported reference with a site-relative URL,
        /// or returns null when there is none.
        /// </summary>
        public FileInfo GetExportingFile(RawProperty rawProperty)
        {
            //Parse HTML and get all img and a-elements
            HtmlNodeCollection list = GetNodeList(rawProperty.Value);

            //Loop trough all elements
            for (int i = 0; i < list.Count; i++)
            {
                //Check if it's a html element
                HtmlElement element = list[i] as HtmlElement;
                if (element != null)
                {
                    //Check if it's an QuasaRo element. Do not mirror images already mirrored...
                    if (element.ToString().Contains("QuasaRoHandler.aspx") && !element.ToString().Contains("QuasaRoHandler.aspx?exp="))
                    {
                        HtmlAttribute src = null;

                        //Get the href or src attribute
                        if (element.Attributes["href"] != null && (element.Attributes["href"]).Value != null)
                        {
                            src = (element.Attributes["href"]);
                        }
                        else if (element.Attributes["src"] != null && (element.Attributes["src"]).Value != null)
                        {
                            src = (element.Attributes["src"]);
                        }

                        //Parse the attribute with our own UrlBuilder
                        if (src != null && src.Value.StartsWith("/"))
                        {
                            UrlBuilder builder = UrlBuilder.ParseUrl(src.Value);
                            FileInfo file;
                            // For a positive id not stored as a plain file, a fresh URL carrying
                            // only the id is built. Conversion format and other parameters are
                            // dropped so the original image is exported rather than a converted
                            // variant.
                            if (builder.Id > 0 && builder.StorageType != ImageStorageTypes.File)
                            {
                                //If big file
                                UrlBuilder b = UrlBuilder.Create();
                                b.Id = builder.Id;
                                file = ImageHandler.ParseUrlAndGetImage(b.ToString()).File;
                            }
                            else
                            {
                                file = ImageHandler.ParseUrlAndGetImage(builder.ToString()).File;
                            }
                            return file;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the mirrored file name that SetImageFileName appended after "exp=" in the first
        /// exported reference.
        /// </summary>
        public string GetVirtualFilename(RawProperty rawProperty)
        {
            //Parse HTML and get all img and a-elements
            HtmlNodeCollection list = GetNodeList(rawProperty.Value);

            //Loop trough all elements
            for (int i = 0; i < list.Count; i++)
            {
                //Check if it's a html element
                HtmlElement element = list[i] as HtmlElement;
                if (element != null)
                {
                    //Check if it's an QuasaRo element. Do not mirror images already mirrored...
                    if (element.ToString().Contains("QuasaRoHandler.aspx?exp="))
                    {
                        HtmlAttribute src = null;

                        //Get the href or src attribute
                        if (element.Attributes["href"] != null && (element.Attributes["href"]).Value != null)
                        {
                            src = (element.Attributes["href"]);
                        }
                        else if (element.Attributes["src"] != null && (element.Attributes["src"]).Value != null)
                        {
                            src = (element.Attributes["src"]);
                        }

                        //Parse the attribute
                        if (src != null)
                        {
                            // LastIndexOf is used because the appended virtual path itself may
                            // contain characters that would confuse an earlier match. For example,
                            // ".../QuasaRoHandler.aspx?id=5?exp=/mirror/a.jpg" yields
                            // "/mirror/a.jpg".
                            return src.Value.Substring(src.Value.LastIndexOf("exp=") + "exp=".Length);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// On import, rewrites the first exported reference to point at the new target. newId is a
        /// file name for file-stored images, otherwise a numeric image id.
        /// </summary>
        public RawProperty SetNewId(RawProperty rawProperty, string newId)
        {
            if (Log.IsDebugEnabled) Log.Debug(rawProperty.Value + ", " + newId);

            //Parse HTML and get all img and a-elements
            HtmlParser parser = new HtmlDomainTreeParser(false, false);
            HtmlDocument document = parser.Parse(rawProperty.Value);

            HtmlNodeCollection list = document.Nodes.FindByName("img");
            // The img elements come first, so an img reference is handled before any a reference.
            list.Add(document.Nodes.FindByName("a",true));

            //Loop trough all elements
            for (int i = 0; i < list.Count; i++)
            {
                //Check if it's a html element
                HtmlElement element = list[i] as HtmlElement;
                if (element != null)
                {
                    //Check if it's an QuasaRo element
                    if (element.ToString().Contains("QuasaRoHandler.aspx?exp="))
                    {
                        HtmlAttribute src = null;

                        //Get the href or src attribute
                        if (element.Attributes["href"] != null && (element.Attributes["href"]).Value != null)
                        {
                            src = (element.Attributes["href"]);
                        }
                        else if (element.Attributes["src"] != null && (element.Attributes["src"]).Value != null)
                        {
                            src = (element.Attributes["src"]);
                        }

                        //Parse the attribute with our own UrlBuilder and set id
                        if (src != null)
                        {
                            //Remove the export placeholder
                            src.Value = src.Value.Substring(0, src.Value.IndexOf("?exp="));

                            UrlBuilder builder = UrlBuilder.ParseUrl(src.Value);
                            if (builder.StorageType == ImageStorageTypes.File)
                            {
                                builder.Filename = newId;
                                builder.Id = -1;
                            }
                            else
                            {
                                builder.StorageType = ImageStorageTypes.Quasaro;
                                builder.Filename = "";
                                try
                                {
                                    // A non-numeric newId leaves the id at -1 rather than failing
                                    // the import.
                                    builder.Id = Int32.Parse(newId);
                                }
                                catch
                                {
                                    builder.Id = -1;
                                }
                            }

                            src.Value = builder.ToString();

                            // Only the first exported reference is rewritten per call. A property
                            // with several references needs repeated calls until IsImported
                            // reports true.
                            break;
                        }
                        else
                            throw new NullReferenceException("Invalid QuasaRo reference in the free text editor (" + rawProperty.DisplayName + ")");
                    }
                }
            }

            //Set the property to the new quasaro url
            rawProperty.Value = document.HTML;
            if (Log.IsDebugEnabled) Log.Debug("Done : " + rawProperty.Value);

            return rawProperty;
        }

        /// <summary>
        /// True once no "?exp=" reference remains in the HTML.
        /// </summary>
        public bool IsImported(RawProperty rawProperty)
        {
            HtmlNodeCollection list = GetNodeList(rawProperty.Value);

            //Loop trough all elements
            for (int i = 0; i < list.Count; i++)
            {
                //Check if it's a html element
                HtmlElement element = list[i] as HtmlElement;
                if (element != null)
                {
                    //Check if it's an QuasaRo element. Do not mirror images already mirrored...
                    if (element.ToString().Contains("QuasaRoHandler.aspx?exp="))
                    {
                        if (Log.IsDebugEnabled) Log.Debug("IsImported = false, " + rawProperty.Value);
                        
                        return false;
                    }
                }
            }
            if (Log.IsDebugEnabled) Log.Debug("IsImported = true, " + rawProperty.Value);
            return true;
        }

        /// <summary>
        /// True once every QuasaRo reference carries the "?exp=" export marker.
        /// </summary>
        public bool IsExported(RawProperty rawProperty)
        {
            HtmlNodeCollection list = GetNodeList(rawProperty.Value);

            //Loop trough all elements
            for (int i = 0; i < list.Count; i++)
            {
                //Check if it's a html element
                HtmlElement element = list[i] as HtmlElement;
                if (element != null)
                {
                    //Check if it's an QuasaRo element. Do not mirror images already mirrored...
                    if (element.ToString().Contains("QuasaRoHandler.aspx") && !element.ToString().Contains("QuasaRoHandler.aspx?exp="))
                    {
                        return false;
                    }
                }
            }
            return true;
        }




        /// <summary>
        /// On export, tags the first unexported reference with a site-relative URL by appending
        /// "?exp=" plus the mirroring virtual path and the file name. Later methods detect and
        /// strip that marker.
        /// </summary>
        public RawProperty SetImageFileName(RawProperty rawProperty, string filename)
        {
            //Parse HTML and get all img and a-elements
            HtmlParser parser = new HtmlDomainTreeParser(false, false);
            HtmlDocument document = parser.Parse(rawProperty.Value);

            HtmlNodeCollection list = document.Nodes.FindByName("img");
            list.Add(document.Nodes.FindByName("a", true));
            //Loop trough all elements
            for (int i = 0; i < list.Count; i++)
            {
                //Check if it's a html element
                HtmlElement element = list[i] as HtmlElement;
                if (element != null)
                {
                    //Check if it's an QuasaRo element
                    if (element.ToString().Contains("QuasaRoHandler.aspx") && !element.ToString().Contains("QuasaRoHandler.aspx?exp="))
                    {
                        HtmlAttribute src = null;

                        //Get the href or src attribute
                        if (element.Attributes["href"] != null && element.Attributes["href"].Value != null){
                            src = (element.Attributes["href"]);
                        } else if (element.Attributes["src"] != null && (element.Attributes["src"]).Value != null) {
                            src = (element.Attributes["src"]);
                        }

                        //Parse the attribute with our own UrlBuilder
                        if (src != null && src.Value.StartsWith("/"))
                        {
                            // EnsureSlashAtEnd keeps the path and file name separated whether or
                            // not the configured path ends in "/".
                            src.Value = src.Value + "?exp=" + UriUtil.EnsureSlashAtEnd(DataFactory.Instance.MirroringVirtualPath) + filename;

                            // The document is serialized only when a change was made; otherwise
                            // the value is returned untouched.
                            rawProperty.Value = document.HTML;

                            return rawProperty;
                        }
                    }
                }
            }

            return rawProperty;
        }


        /// <summary>
        /// Works out whether the first exported reference is file-stored. Anything else, including
        /// no reference at all, counts as Quasaro.
        /// </summary>
        public ImageStorageTypes GetImportImageStorageTypes(RawProperty rawProperty)
        {
            //Parse HTML and get all img and a-elements
            HtmlNodeCollection list = GetNodeList(rawProperty.Value);

            //Loop trough all elements
            for (int i = 0; i < list.Count; i++)
            {
                //Check if it's a html element
                HtmlElement element = list[i] as HtmlElement;
                if (element != null)
                {
                    //Check if it's an QuasaRo element
                    if (element.ToString().Contains("QuasaRoHandler.aspx?exp="))
                    {
                        HtmlAttribute src = null;

                        //Get the href or src attribute
                        if (element.Attributes["href"] != null && (element.Attributes["href"]).Value != null)
                        {
                            src = (element.Attributes["href"]);
                        }
                        else if (element.Attributes["src"] != null && (element.Attributes["src"]).Value != null)
                        {
                            src = (element.Attributes["src"]);
                        }

                        //Parse the attribute with our own UrlBuilder
                        if (src != null)
                        {
                            //Remove the export placeholder
                            src.Value = src.Value.Substring(0, src.Value.IndexOf("?exp="));


                            UrlBuilder builder = UrlBuilder.ParseUrl(src.Value);
                            if (builder.StorageType == ImageStorageTypes.File)
                                return builder.StorageType;
                            else
                                return ImageStorageTypes.Quasaro;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            //If no image refrences found
            return ImageStorageTypes.Quasaro;
        }


        /// <summary>
        /// Resolves the conversion format id on the first unexported reference to the matching
        /// format in the image's album. Returns null when the format is unset or not found.
        /// </summary>
        public ConversionFormat GetExportConversionFormat(RawProperty rawProperty)
        {
            //Parse HTML and get all img and a-elements
            HtmlNodeCollection list = GetNodeList(rawProperty.Value);

            //Loop trough all elements
            for (int i = 0; i < list.Count; i++)
            {
                //Check if it's a html element
                HtmlElement element = list[i] as HtmlElement;
                if (element != null)
                {
                    //Check if it's an QuasaRo element. Do not mirror images already mirrored...
                    if (element.ToString().Contains("QuasaRoHandler.aspx") && !element.ToString().Contains("QuasaRoHandler.aspx?exp="))
                    {
                        HtmlAttribute src = null;

                        //Get the href or src attribute
                        if (element.Attributes["href"] != null && (element.Attributes["href"]).Value != null)
                        {
                            src = (element.Attributes["href"]);
                        }
                        else if (element.Attributes["src"] != null && (element.Attributes["src"]).Value != null)
                        {
                            src = (element.Attributes["src"]);
                        }

                        // Only site-relative references are exported (see GetExportingFile).
                        if (src != null && !src.Value.StartsWith("/"))
                            continue;

                        //Parse the attribute with our own UrlBuilder
                        if (src != null)
                        {
                            UrlBuilder builder = UrlBuilder.ParseUrl(src.Value);
                            if (builder.ConversionFormatId > 0)
                            {
                                DataObject image;
                                DataFactory.Instance.GetDataObject(builder.Id, out image);
                         
                                if (image == null) return null;
                                foreach (ConversionFormat format in image.Album.ConversionFormats)
                                {
                                    if (format.ConversionFormatId == builder.ConversionFormatId)
                                    {
                                        return format;
                                    }
                                }
                            }
                            return null;
                            
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }

            //If no image refrences found
            return null;
        }

        /// <summary>
        /// Replaces the conversion format id of the last unexported reference found before the
        /// first exported one. It changes nothing unless that URL already has a format id above 0.
        /// </summary>
        public RawProperty SetImportConversionFormat(RawProperty rawProperty, int formatId)
        {
                    //Parse HTML and get all img and a-elements
            HtmlParser parser = new HtmlDomainTreeParser(false,false);
            HtmlDocument document = parser.Parse(rawProperty.Value);

            HtmlNodeCollection list = document.Nodes.FindByName("img");
            list.Add(document.Nodes.FindByName("a", true));

            // This is declared outside the loop so that the last matching attribute is the one
            // updated after the loop.
            HtmlAttribute src = null;

            //Loop trough all elements
            for (int i = 0; i < list.Count; i++)
            {
                //Check if it's a html element
                HtmlElement element = list[i] as HtmlElement;
                if (element != null)
                {
                    //Check if it's an QuasaRo element
                    if (element.ToString().Contains("QuasaRoHandler.aspx"))
                    {
                        if (element.ToString().Contains("QuasaRoHandler.aspx?exp="))
                        {
                            //break since were finished with import and don't need to
                            //care about about the export confersion
                            break;
                        }

                        //Get the href or src attribute
                        if(element.Attributes["href"] != null && (element.Attributes["href"]).Value != null){
                            src = (element.Attributes["href"]);
                        } else if(element.Attributes["src"] != null && (element.Attributes["src"]).Value != null) {
                            src = (element.Attributes["src"]);
                        }
                    }


                }
            }

            if (src != null)
            {


                //Parse the attribute with our own UrlBuilder
                UrlBuilder builder = UrlBuilder.ParseUrl(src.Value);
                if (builder.ConversionFormatId > 0)
                {
                    builder.ConversionFormatId = formatId;
                    src.Value = builder.ToString();

                    //Set the property to the new quasaro url
                    rawProperty.Value = document.HTML;
                    return rawProperty;
                }
            }

            return rawProperty;
        }

        /// <summary>
        /// In a page transfer context, this passes the HTML links through the CMS export link
        /// replacer, which also adds linked files to the package. Outside such a context the value
        /// is returned unchanged.
        /// </summary>
        public RawProperty Initialize(object sender, TransformPropertyEventArgs e)
        {
            if (Log.IsDebugEnabled) Log.Debug(e.PropertySource.Value);

            PropertyXhtmlString xhtmlString = new PropertyXhtmlString();

            if(sender is IPageTransferContext)
            {
                e.PropertySource.Value = xhtmlString.ReplaceHtmlLinks(e.PropertySource.Value, new PropertyData.TranslateUri(new PropertyXhtmlTransform.LinkReplacer(sender as IPageTransferContext).ExportLinksAndAddFiles));
                if (Log.IsDebugEnabled) Log.Debug("ReplaceHtmlLinks done! " + e.PropertySource.Value);
            }
            return e.PropertySource;
        }

        #endregion
        #region Private members

        /// <summary>
        /// Parse HTML and get all img and a-elements
        /// </summary>
        /// <param name="html"></param>
        /// <returns></returns>
        private static HtmlNodeCollection GetNodeList(string html)
        {
            // Each call reparses the HTML, so edits to the returned nodes never reach the property
            // value.
            HtmlParser parser = new HtmlDomainTreeParser(false, false);

            //Parse HTML and get all img and a-elements
            HtmlDocument document = parser.Parse(html);
            HtmlNodeCollection list = document.Nodes.FindByName("img");
            list.Add(document.Nodes.FindByName("a", true));

            return list;
        }

        #endregion
    }
}
