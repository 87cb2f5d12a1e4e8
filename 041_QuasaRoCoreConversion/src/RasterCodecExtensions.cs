/*
 * Loads an image from a stream, asking for tags and comments when requested. When a load fails, it
 * retries with less metadata until it succeeds or has nothing left to drop. A setting can make
 * loads wait on a single-slot semaphore shared by the whole process, and each attempt records
 * timing metrics in one measure event. The stream must support seeking, because it is rewound
 * before every attempt.
 */
using System;
using System.IO;
using System.Threading;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Telemetry;
using Leadtools.Codecs;

namespace QuasaRo.Core.Conversion
{
    public static class RasterCodecExtensions
    {
        public static Leadtools.RasterImage TryLoadWithMetadata(this RasterCodecs codec, Stream stream, bool loadTags, bool loadComments = false)
        {
            bool commentsLoaded, _;
            // The same load with the loaded-flags thrown away.
            return TryLoadWithMetadata(codec, stream, loadTags, loadComments, out _, out commentsLoaded);
        }

        /// <summary>
        /// On success the out flags show which metadata options the successful attempt used, which
        /// may be fewer than were requested.
        /// </summary>
        public static Leadtools.RasterImage TryLoadWithMetadata(this RasterCodecs codec, Stream stream, bool loadTags, bool loadComments, out bool tagsLoaded, out bool commentsLoaded)
        {
            var formatPreferTags = loadTags;
            var formatPreferComments = loadComments;
            var lockTaken = false;

            using (var mevent = Track.StartMeasureEvent("TryLoadWithMetadata"))
            {
                while (true)
                {
                    // Rewinds because a failed attempt has already read part of the stream.
                    stream.Position = 0;
                    // These options are set on the caller's codec and keep their values after the
                    // method returns.
                    codec.Options.Load.Tags = tagsLoaded = formatPreferTags;
                    codec.Options.Load.Comments = commentsLoaded = formatPreferComments;
                    codec.Options.Jpeg.Load.Multithreaded = true;
                    codec.Options.Heic.Load.Multithreaded = true;
                    // Makes a bad image throw, so that the catch block below can retry.
                    codec.ThrowExceptionsOnInvalidImages = true;
                    try
                    {
                        mevent.AddElapsedMetric("Wait for conversion tags:" + formatPreferTags + " comments:" + formatPreferComments);

                        // The setting is read on every attempt.
                        if (ApplicationSettings.Instance.UseLeadtoolsConversionLock)
                        {
                            ConversionSemaphore.WaitOne();
                            lockTaken = true;
                        }
                        
                        mevent.AddElapsedMetric("Start loading stream tags:" + formatPreferTags + " comments:" + formatPreferComments);

                        var fileSize = stream.Length;
                        var bef = mevent.Elapsed;
                        var result = codec.Load(stream);
                        var after = mevent.Elapsed;
                        var loadDuration = after - bef;
                        // Example: 2048 bytes with a duration of 2 gives 2048 / 2 / 1024 * 1000 =
                        // 1000.
                        var loadSpeed = 1.0 * fileSize / loadDuration / 1024 * 1000;
                        mevent.Metrics.Add("FileSize", fileSize);
                        mevent.Metrics.Add("LoadSpeed", loadSpeed);
                        mevent.Metrics.Add("LoadDuration", loadDuration);

                        return result;
                    }
                    catch (Exception)
                    {
                        mevent.AddElapsedMetric("Fail load");
                        // With both options already off there is nothing left to drop, so the
                        // error is rethrown and the loop ends.
                        if (!formatPreferComments && !formatPreferTags) throw;

                        // rules to emulate view results in ms examples
                        // tags, comments
                        // F, F - cant be here
                        // F, T - cant be here
                        // T, F - cant be here
                        // T, T - case 1 fail loading with tags and comments - load w/o comments, any other ways result the same
                        if (loadTags && loadComments)
                        {

                            // With both requested, the attempts run (tags, comments) = TT, FT, TF,
                            // FF, and the exception is thrown after FF fails.
                            if (formatPreferTags && formatPreferComments)
                            {
                                formatPreferTags = false;
                                continue;
                            }
                            // T, T - case 2 tags fail, comments success - load with comments, any other way result the same
                            if (!formatPreferTags)
                            {
                                formatPreferTags = true;
                                formatPreferComments = false;
                                continue;
                            }
                        }
                        // With only tags requested, the attempts run TF and then FF.
                        if (loadTags)
                        {
                            //case 3 tags, no comments - fail
                            //case 4 no tags, with comments - fail
                            formatPreferTags = false;
                            continue;
                        }
                        // With only comments requested, the attempts run FT and then FF.
                        formatPreferComments = false;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            ConversionSemaphore.Release();
                        }
                        mevent.AddElapsedMetric("conversion lock released");
                    }
                }
            }
        }

        /// <summary>
        /// The semaphore is created on first use with one slot and is unnamed, so it serialises
        /// loads across every codec in this process only.
        /// </summary>
        private static readonly Lazy<Semaphore> LazyConversionSemaphore = new Lazy<Semaphore>(() => new Semaphore(1, 1));
        private static Semaphore ConversionSemaphore => LazyConversionSemaphore.Value;
    }
}
