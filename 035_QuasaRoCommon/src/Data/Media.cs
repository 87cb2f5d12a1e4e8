/*
 * Base media record holding a format reference, URL, HTML, content type, name and renderer
 * settings. KnownType lets data-contract serialization accept Image, Video and Thumbnail instances
 * where Media is declared, and MediaFormatType pairs this class with MediaFormatBase. Clone uses
 * the copy constructor, which copies each property.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace QuasaRo.Common.Data
{
    [Serializable]
    [KnownType(typeof(Image))]
    [KnownType(typeof(Video))]
    [KnownType(typeof(Thumbnail))]
    [MediaFormatType(typeof(MediaFormatBase))]
    public class Media : IItem<int>
    {
        /// <summary>
        /// JsonProperty fixes the JSON names of the first seven properties to these literal
        /// strings.
        /// </summary>
        [JsonProperty("MediaFormatName")]
        public string MediaFormatName
        {
            get;
            set;
        }

        [JsonProperty("Id")]
        public int Id
        {
            get;
            set;
        }

        [JsonProperty("MediaFormatId")]
        public int MediaFormatId
        {
            get;
            set;
        }

        [JsonProperty("Url")]
        public string Url
        {
            get;
            set;
        }

        [JsonProperty("Html")]
        public string Html
        {
            get;
            set;
        }

        [JsonProperty("ContentType")]
        public string ContentType
        {
            get;
            set;
        }

        [JsonProperty("Name")]
        public string Name
        {
            get;
            set;
        }

        public bool IsFileIcon
        {
            get;
            set;
        }

        public string RendererId
        {
            get;
            set;
        }

        public string DirectRendererId
        {
            get;
            set;
        }

        public string RendererData
        {
            get;
            set;
        }

        public Media()
        {
        }

        /// <summary>
        /// A null argument throws NullReferenceException here rather than ArgumentNullException.
        /// </summary>
        public Media(Media mediaInformation)
        {
            MediaFormatName = mediaInformation.MediaFormatName;
            Id = mediaInformation.Id;
            MediaFormatId = mediaInformation.MediaFormatId;
            Url = mediaInformation.Url;
            Html = mediaInformation.Html;
            ContentType = mediaInformation.ContentType;
            Name = mediaInformation.Name;
            IsFileIcon = mediaInformation.IsFileIcon;
            RendererId = mediaInformation.RendererId;
            DirectRendererId = mediaInformation.DirectRendererId;
            RendererData = mediaInformation.RendererData;
        }

        /// <summary>
        /// A subclass has to override this to keep its runtime type, as Image does; otherwise the
        /// copy comes back as a plain Media without the subclass's fields.
        /// </summary>
        public virtual Media Clone()
        {
            return new Media(this);
        }
    }
}
