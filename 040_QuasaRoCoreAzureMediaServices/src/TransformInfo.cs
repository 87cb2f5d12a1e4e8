using System.Collections.Generic;
using Microsoft.Azure.Management.Media.Models;
using QuasaRo.Core.Lantavan.Play.Watermark;

namespace QuasaRo.Core.AzureMediaServices
{
    /// <summary>
    /// A transform on the media service with the config it was made from, and the asset a job of it
    /// writes to.
    /// </summary>
    public class TransformInfo
    {
        public string OutputAssetName { get; set; }

        public Transform Transform { get; set; }

        public TransformConfig Config { get; set; }
    }

    /// <summary>
    /// What a transform is made of: its name, its outputs and any files a job of it takes besides the
    /// input asset (uploaded once and handed to the job over a read-only URL).
    /// </summary>
    public class TransformConfig
    {
        public string Name { get; set; }

        public IList<TransformOutput> Outputs { get; set; }

        public IList<TransformInputResource> ExtraInputResources { get; set; }
    }

    public class TransformInputResource
    {
        public string ContainerName { get; set; }

        public string Name { get; set; }

        public IStreamContent StreamContent { get; set; }

        public string JobInputLabel { get; set; }
    }
}
