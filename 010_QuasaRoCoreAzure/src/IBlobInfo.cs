/*
 * The name and last-modified time of a blob, used to find stale uploads.
 */
using System;

namespace QuasaRo.Core.Azure;

public interface IBlobInfo
{
    string Name { get; }
    DateTimeOffset? LastModified { get; }
}
