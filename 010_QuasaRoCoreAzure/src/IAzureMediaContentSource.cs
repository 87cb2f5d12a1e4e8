/*
 * Adds to a media content source a URI from which its content can be read.
 */
using QuasaRo.Abstractions;
using System;

namespace QuasaRo.Core.Azure;

public interface IAzureMediaContentSource : IMediaContentSource
{
    Uri ReadableSource { get; }
}
