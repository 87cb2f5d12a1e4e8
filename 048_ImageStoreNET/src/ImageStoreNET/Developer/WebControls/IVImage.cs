/*
 * A web control that renders one image tag whose URL points at a stored file with the requested
 * size, compression, aspect ratio and conversion settings. The file is resolved lazily by
 * CurrentFile: first by FileId, then by an assigned FileData, then from the nearest ancestor
 * control that implements IFileSource. CreateChildControls builds a single BorderlessImage from
 * that file and CreateUrl, and Render writes only that child, with no wrapper tag. DataBind
 * rebuilds the child after binding expressions have set the ViewState-backed properties.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using log4net;
using ImageStoreNET.Classes.Util;
using ImageStoreNET.Developer.Core;

namespace ImageStoreNET.Developer.WebControls
{
    /// <summary>
    /// Represents a image control which is linking to QuasaRo.
    /// </summary>
    public class IVImage : WebControl, INamingContainer
    {
        private const string ImageIdName = "_ivimageid";
        private const string ImageWidthName = "_ivimagewidth";
        private const string ImageHeightName = "_ivimageheight";
        private const string ImageCompressionName = "_ivcompression";
        private const string ImageFormatName = "_ivimageformat";
        private const string ImageAspectRatioName = "_ivimageaspectratio";
        private const string ImageConversionformatName = "_ivimageconversionformat";
        private static readonly ILog Log = LogManager.GetLogger(typeof (IVImage));
        /// <summary>
        /// Cached result of CurrentFile. It stays null while nothing can be resolved, so later
        /// reads try the lookup again.
        /// </summary>
        private IVFileData _currentFile;

        #region Properties

        /// <summary>
        /// Gets or sets the image id to display.
        /// </summary>
        [Bindable(true)]
        public int FileId
        {
            // The unboxing casts on these ViewState getters depend on the constructor having
            // stored a value for every key; a missing key would make the cast throw.
            get { return (int)ViewState[ImageIdName]; }
            set { ViewState[ImageIdName] = value; }
        }

        public IVFileData FileData { get; set; }

        [Bindable(true)]
        public int ImageWidth
        {
            get { return (int)ViewState[ImageWidthName]; }
            set { ViewState[ImageWidthName] = value; }
        }

        [Bindable(true)]
        public int ImageHeight
        {
            get { return (int)ViewState[ImageHeightName]; }
            set { ViewState[ImageHeightName] = value; }
        }

        [Bindable(true)]
        public int CompressionQuality
        {
            get { return (int)ViewState[ImageCompressionName]; }
            set { ViewState[ImageCompressionName] = value; }
        }

        [Bindable(true)]
        public String ImageFormat
        {
            get { return ViewState[ImageFormatName] as string; }
            set { ViewState[ImageFormatName] = value; }
        }

        [Bindable(true)]
        public Decimal AspectRatio
        {
            get { return (Decimal)ViewState[ImageAspectRatioName]; }
            set { ViewState[ImageAspectRatioName] = value; }
        }

        [Bindable(true)]
        public int ConversionFormatId
        {
            get { return (int)ViewState[ImageConversionformatName]; }
            set { ViewState[ImageConversionformatName] = value; }
        }


        /// <summary>
        /// Gets the current file.
        /// </summary>
        private IVFileData CurrentFile
        {
            get
            {
                // Lookup order: an explicit FileId other than -1 wins, then FileData, then an
                // ancestor IFileSource. The first non-null result is kept for the rest of the
                // control's life.
                if (_currentFile == null)
                {
                    if (FileId != -1)
                    {
                        _currentFile = new IVFileData(FileId);
                    }
                    else if (FileData != null)
                    {
                        _currentFile = FileData;
                    }
                    else
                    {
                        IFileSource fileSource = LoadFileSource();
                        if (fileSource != null)
                        {
                            _currentFile = fileSource.CurrentFile;
                        }
                    }
                }
                return _currentFile;
            }
        }
        #endregion Properties

        /// <summary>
        /// Constructor.
        /// </summary>
        public IVImage()
        {
            // Set default values.
            FileId = -1;
            // Width, height, aspect ratio and conversion format default to 0, and these values are
            // passed to the URL builder as they stand.
            ImageWidth = 0;
            ImageHeight = 0;
            // A default of 0 is still sent to the builder as the compression quality; only -1
            // makes CreateUrl skip it.
            CompressionQuality = 0;
            AspectRatio = 0;
            ConversionFormatId = 0;
        }

        #region Methods

        public override void DataBind()
        {
            // Raising DataBinding first lets binding expressions assign FileId and the other
            // properties before the child image is rebuilt. The cached _currentFile is not cleared
            // here, so a file resolved earlier is reused.
            OnDataBinding(EventArgs.Empty);
            Controls.Clear();
            ClearChildViewState();

            // Resetting the flag and calling CreateChildControls directly forces a fresh image.
            // Setting the flag afterwards stops EnsureChildControls from building a second one.
            ChildControlsCreated = false;
            CreateChildControls();
            ChildControlsCreated = true;
            TrackViewState();

            for (int counter = 0; counter < Controls.Count; counter++)
            {
                Controls[counter].DataBind();
            }
        }
        #endregion

        protected override void CreateChildControls()
        {
            // With no resolvable file, no child is added, so Render outputs nothing.
            if (CurrentFile == null)
            {
                Log.Debug("CurrentFile is null in CreateChildControls. Nothing to render!");
                return;
            }
            BorderlessImage img = new BorderlessImage { ImageUrl = CreateUrl() };
            // Copies attributes declared on this control, including any explicit alt, onto the
            // image.
            img.CopyBaseAttributes(this);
            // Checking ControlStyleCreated avoids creating an empty style object just to copy it.
            if (ControlStyleCreated)
            {
                img.ApplyStyle(ControlStyle);
            }
            // Makes the tag carry alt="" even when the file's AltText is empty.
            img.GenerateEmptyAlternateText = true;
            if(img.Attributes["alt"] == null)
            {
                img.AlternateText = CurrentFile.AltText;    
            }
            Controls.Add(img);
        }
        protected override void Render(HtmlTextWriter output)
        {
            // Renders only the children, skipping the span that WebControl would otherwise write
            // around them.
            base.RenderChildren(output);
        }

        protected class BorderlessImage : Image
        {
            public override Unit BorderWidth
            {
                get
                {
                    // When no border width was set, the image reports 0 pixels instead of an empty
                    // unit.
                    if (base.BorderWidth.IsEmpty)
                    {
                        return Unit.Pixel(0);
                    }
                    return base.BorderWidth;
                }
                set
                {
                    base.BorderWidth = value;
                }
            }
        }

        private string CreateUrl()
        {
            if (CurrentFile != null)
            {
                UrlBuilder builder = UrlBuilder.Create();
                builder.Id = CurrentFile.Id;
                builder.Width = ImageWidth;
                builder.Height = ImageHeight;
                builder.AspectRatio = AspectRatio;
                builder.ConversionFormatId = ConversionFormatId;
                // -1 means compression is left out of the URL, so the builder keeps its own
                // setting.
                if (CompressionQuality != -1)
                {
                    builder.CompressionQuality = CompressionQuality;
                }
                // Image files get a conversion format type chosen from ImageFormat, with Basic
                // passed as the second argument. Other files get the EpiMedia scope instead.
                if(CurrentFile.IsImage)
                {
                    builder.ConversionFormatType = Classes.Data.ConversionFormatTypeFactory.GetConversionFormatType(ImageFormat, Classes.Data.ConversionFormatTypes.Basic);    
                }
                else
                {
                    builder.AddImageScope(Classes.Handlers.ImageScopes.EpiMedia);    
                }
                

                return builder.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Searches for a file source in its parents.
        /// </summary>
        /// <returns></returns>
        private IFileSource LoadFileSource()
        {
            Control current = Parent;
            // Climbs the parent chain up to, but not including, the Page. It returns the first
            // IFileSource found, or null if none exists.
            while (current != Page && current != null)
            {
                if (current is IFileSource)
                {
                    return (IFileSource)current;
                }
                else
                {
                    current = current.Parent;
                }
            }
            return null;
        }
    }
}
