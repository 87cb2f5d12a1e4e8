/*
 * A media content source that is backed by an Azure block blob and exposes that blob.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common;
using Microsoft.WindowsAzure.Storage.Blob;

namespace QuasaRo.Core.Azure;

public interface IAzureBlobMediaContentSource : IAzureMediaContentSource
{
    CloudBlockBlob Blob { get; }
}
