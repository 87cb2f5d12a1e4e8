/*
 * Serves built-in placeholder media content under fixed reference ids, and passes every other id
 * to a caller-supplied lookup. Each placeholder is built lazily on first access and cached in a
 * static field, so all callers share the same instance. GetContentReference turns a reference id
 * into DbMediaContentReference metadata. GetDefaultContent maps such a reference back to the
 * cached content object. The progress id has no content object; it produces fresh metadata on each
 * call, and GetDefaultContent throws for it.
 */
using System;
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Conversion;

namespace QuasaRo.Core.Service
{
    public static class MediaStreamUtil
    {
        static BinaryHttpMediaContent _defaultImage;

        const string DefaultImageMediaContentReferenceId = "TestImage";

        private static BinaryHttpMediaContent DefaultImage
        {
            get
            {
                if (_defaultImage == null)
                {
                    var type = typeof(MediaStreamUtil);
                    // The image bytes come from an embedded resource. LastModified is the assembly
                    // file's last write time, so it stays stable until the assembly file changes.
                    var default_image_data = ResourceUtil.GetEmbeddedBinaryData(type, "Images.logotype.png");
                    var assemblyFileInfo = new FileInfo(type.Assembly.Location);

                    _defaultImage = new BinaryHttpMediaContent
                    {
                        ContentSource = new BufferedMediaContentSource(default_image_data),
                        LastModified = assemblyFileInfo.LastWriteTimeUtc,
                        ETag = DefaultImageMediaContentReferenceId,
                        Name = "TestImage.png",
                        ContentType = "image/png",
                        MediaContentReferenceId = DefaultImageMediaContentReferenceId
                    };
                }

                return _defaultImage;
            }
        }

        static BinaryHttpMediaContent _defaultBinary;

        const string DefaultBinaryMediaContentReferenceId = "TestBinary";

        private static BinaryHttpMediaContent DefaultBinary
        {
            get
            {
                if (_defaultBinary == null)
                {
                    var type = typeof(MediaStreamUtil);
                    // 256 bytes holding the values 0 through 255, each exactly once.
                    var default_image_data = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();
                    var assemblyFileInfo = new FileInfo(type.Assembly.Location);

                    _defaultBinary = new BinaryHttpMediaContent
                    {
                        ContentSource = new BufferedMediaContentSource(default_image_data),
                        LastModified = assemblyFileInfo.LastWriteTimeUtc,
                        ETag = DefaultBinaryMediaContentReferenceId,
                        Name = "TestBinary.dat",
                        ContentType = "application/octet-stream",
                        MediaContentReferenceId = DefaultBinaryMediaContentReferenceId
                    };
                }
                return _defaultBinary;
            }
        }

        static ExternalMediaContent _defaultExternal;

        const string DefaultExternalMediaContentReferenceId = "TestExternal";

        private static ExternalMediaContent DefaultExternal
        {
            get
            {
                // Builds and stores the instance in one expression the first time, and returns the
                // cached one afterwards.
                return _defaultExternal ?? (_defaultExternal = new ExternalMediaContent
                {
                    MediaContentReferenceId = DefaultExternalMediaContentReferenceId,
                    RedirectUrl = "http://www.youtube.com/watch?v=dQw4w9WgXcQ"
                });
            }
        }

        static BinaryHttpMediaContent _defaultTemporaryImage;

        const string DefaultTemporaryMediaContentReferenceId = "TestTemporaryImage";

        private static BinaryHttpMediaContent DefaultTemporaryImage
        {
            get
            {
                if (_defaultTemporaryImage == null)
                {
                    var default_image_data = ResourceUtil.GetEmbeddedBinaryData(typeof(MediaStreamUtil), "Images.logotype.png");

                    // Unlike DefaultImage, these bytes go through ConversionUtil with a
                    // ThumbnailFormat to produce temporary content named temp.jpg.
                    _defaultTemporaryImage = ConversionUtil.GenerateTemporaryContent(new ThumbnailFormat(), "temp.jpg", default_image_data);

                    _defaultTemporaryImage.MediaContentReferenceId = DefaultTemporaryMediaContentReferenceId;
                }

                return _defaultTemporaryImage;
            }
        }

        static BinaryHttpMediaContent _defaultTemporaryProgressImage;

        const string DefaultTemporaryProgressMediaContentReferenceId = "TestTemporaryProgressImage";

        private static BinaryHttpMediaContent DefaultTemporaryProgressImage
        {
            get
            {
                if (_defaultTemporaryProgressImage == null)
                {
                    var default_image_data = ResourceUtil.GetEmbeddedBinaryData(typeof(MediaStreamUtil), "Images.logotype.png");

                    _defaultTemporaryProgressImage =
                        ConversionUtil.GenerateTemporaryContent(new ThumbnailFormat(), "temp.jpg", default_image_data);

                    _defaultTemporaryProgressImage.MediaContentReferenceId = DefaultTemporaryMediaContentReferenceId;
                }

                return _defaultTemporaryProgressImage;
            }
        }

        /// <summary>
        /// Checks the five fixed ids first, building new metadata from the cached placeholders. Any
        /// other id is resolved by referenceFunction.
        /// </summary>
        public static DbMediaContentReference GetContentReference(string mediaContentReferenceId, Func<string, DbMediaContentReference> referenceFunction)
        {
            switch (mediaContentReferenceId)
            {
                case DefaultImageMediaContentReferenceId:
                    return new DbMediaContentReference
                    {
                        MediaContentReferenceId = DefaultImage.MediaContentReferenceId,
                        ETag = DefaultImage.ETag,
                        DateModified = DefaultImage.LastModified
                    };

                case DefaultBinaryMediaContentReferenceId:
                    return new DbMediaContentReference
                    {
                        MediaContentReferenceId = DefaultBinary.MediaContentReferenceId,
                        ETag = DefaultBinary.ETag,
                        DateModified = DefaultBinary.LastModified
                    };

                case DefaultExternalMediaContentReferenceId:
                    // External content supplies only the id, which is also used as the ETag. The
                    // date is borrowed from DefaultImage, so this case also loads and caches the
                    // embedded image.
                    return new DbMediaContentReference
                    {
                        MediaContentReferenceId = DefaultExternal.MediaContentReferenceId,
                        ETag = DefaultExternal.MediaContentReferenceId,
                        DateModified = DefaultImage.LastModified
                    };

                case DefaultTemporaryMediaContentReferenceId:
                    return new DbMediaContentReference
                    {
                        MediaContentReferenceId = DefaultTemporaryImage.MediaContentReferenceId,
                        ETag = DefaultTemporaryImage.MediaContentReferenceId,
                        DateModified = DefaultTemporaryImage.LastModified
                    };

                // Built from the constant alone without touching any cached property. DateModified
                // is the current time, so each call returns a different date.
                case DefaultTemporaryProgressMediaContentReferenceId:
                    return new DbMediaContentReference
                    {
                        MediaContentReferenceId = DefaultTemporaryProgressMediaContentReferenceId,
                        ETag = DefaultTemporaryProgressMediaContentReferenceId,
                        DateModified = DateTime.UtcNow
                    };

                default:
                    // The lookup's result, including null, is returned unchanged.
                    return referenceFunction(mediaContentReferenceId);
            }
        }

        /// <summary>
        /// The reference is dereferenced right away, so it must not be null. Each case returns the
        /// shared cached instance, not a copy.
        /// </summary>
        public static MediaContent GetDefaultContent(DbMediaContentReference reference)
        {
            switch (reference.MediaContentReferenceId)
            {
                case DefaultImageMediaContentReferenceId:
                    {
                        return DefaultImage;
                    }

                case DefaultExternalMediaContentReferenceId:
                    {
                        return DefaultExternal;
                    }

                case DefaultTemporaryMediaContentReferenceId:
                    {
                        return DefaultTemporaryImage;
                    }

                case DefaultBinaryMediaContentReferenceId:
                    {
                        return DefaultBinary;
                    }

                case DefaultTemporaryProgressMediaContentReferenceId:
                    // The second argument depends on the current clock second. For example, at
                    // second 30 it is 30/61, about 0.49, and it stays between 0 and 59/61, about
                    // 0.967.
                    throw new TemporaryProgressConversionException("Conversion in progress", DateTime.UtcNow.Second * 1.0 / 61);

                default:
                    // Null tells the caller that the reference is not one of the built-in ids.
                    return null;
            }
        }
    }
}
