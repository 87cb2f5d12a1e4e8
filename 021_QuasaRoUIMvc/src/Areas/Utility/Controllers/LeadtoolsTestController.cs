/*
 * Runs image loading benchmarks. For each selected test image, it makes sure a copy exists in
 * Azure blob storage. Then, on each iteration, it times decoding and half-size resizing with
 * LEADTOOLS or GDI+ from five sources: the local file, a fully downloaded memory buffer, the raw
 * blob stream, and a 32 KB partially buffered blob stream. Every test builds its source as a
 * Func<Stream>, which may be wrapped first by a NetRead or NetReadForward stream and then by a
 * LoggingStream that records each stream call on the current measure event. Timings collect in
 * ImageStats lists, and events gathered by the MemoryTelemetryClient assigned to Track are handed
 * to the view. Analyze loads one file with chosen tag and comment options and reports counts and
 * load time.
 */
using QuasaRo.Core.Lib.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using QuasaRo.Common;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Reflection;
using QuasaRo.Core.Azure;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.Telemetry;
using QuasaRo.UI.Mvc.Areas.Utility.Models;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
	public class LeadtoolsTestController : UtilityController
	{
		/// <summary>
		/// A static constructor runs once, before the type is first used, so the license is
		/// registered before any action creates RasterCodecs.
		/// </summary>
		static LeadtoolsTestController()
		{
			LeadtoolsLicenseUtil.RegisterLicense();
		}

		public ActionResult Index()
		{
			return View(new LeadtoolsTestModel());
		}

		/// <summary>
		/// Runs every enabled test for every selected image and returns the same model filled with
		/// ImageStats and the captured telemetry.
		/// </summary>
		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult Index(LeadtoolsTestModel model)
		{
			// The finally block clears Track.TelemetryClient even when a test throws, so the
			// in-memory client is not left assigned after this request.
			try
			{
				MemoryTelemetryClient memoryTelemetryClient = new MemoryTelemetryClient();
				Track.TelemetryClient = memoryTelemetryClient;
				foreach (string image in model.SelectedImages)
				{
					ImageStats stats = new ImageStats { Name = image };
					Track.Event("Testing image " + image);

					string testImageFile = MapTestImagePath(image);
					// A missing image throws and ends the whole run, so stats gathered for earlier
					// images never reach the view.
					if (!System.IO.File.Exists(testImageFile))
					{
						throw new QuasaRoException("Missing testimage " + testImageFile);
					}

					FileInfo fileInfo = new FileInfo(testImageFile);
					stats.FileSize = fileInfo.Length;

					// The blob name is the image name under /images/test/, so a test image is
					// uploaded only on the first run that finds it missing; later runs skip
					// straight to the iterations.
					var storage = new AzureStorageBlob("quasaromedia");
					var blobName = "/images/test/" + image;
					using (ITrackMeasureEvent ev = Track.StartMeasureEvent("Check blob exists"))
					{
						if (!storage.BlobExists(blobName))
						{
							ev.AddElapsedMetric("Blob is missing");
							using (FileStream fstream = System.IO.File.OpenRead(testImageFile))
							{
								ev.Properties.Add("Uploaded size", fstream.Length.ToString());
								storage.UploadFromStream(blobName, fstream, "image/jpeg");
							}

							// The value returned by AddElapsedMetric is used as the milliseconds
							// argument of CalculateSpeed.
							long upload = ev.AddElapsedMetric("Blob uploaded");
							ev.Properties.Add("uploadspeed", CalculateSpeed(stats.FileSize, upload));
						}
					}

					// Enabled tests run in this fixed order on every iteration, and each appends
					// one timing to its own ImageStats list; with Iterations of zero or less,
					// stats hold only name and file size.
					for (int i = 0; i < model.Iterations; i++)
					{
						Track.Event("Iteration #" + (i + 1));

						if (model.TestFileSystem)
						{
							TestFileSystemRead(testImageFile, stats, model);
						}

						if (model.TestLeadtoolsMemoryStream)
						{
							TestLeadtoolsReadUsingMemoryStream(storage, blobName, stats, model);
						}

						if (model.TestGdiMemoryStream)
						{
							TestGdiUsingMemoryStream(storage, blobName, stats, model);
						}

						if (model.TestLeadtoolsAzureStream)
						{
							TestLeadtoolsUsingAzureStream(storage, blobName, stats, model);
						}

						if (model.TestLeadtoolsBufferedStream)
						{
							TestLeadtoolsUsingBufferedStream(storage, blobName, stats, model);
						}
					}

					model.ImageStats.Add(stats);
				}

				model.Telemetry = memoryTelemetryClient.Events;
				return View(model);
			}
			finally
			{
				Track.TelemetryClient = null;
			}
		}

		/// <summary>
		/// Resolves a test image name to a full path and rejects any result outside the test
		/// folder. Both paths are normalised by GetFullPath, and the base gets exactly one trailing
		/// separator so a sibling such as "leadtoolstest2" cannot pass the prefix check. For
		/// example, "../web.config" resolves above the folder and throws.
		/// </summary>
		private string MapTestImagePath(string image)
		{
			const string testImageFolder = "/areas/utility/views/leadtoolstest/";
			string baseFolder = Path.GetFullPath(Server.MapPath(testImageFolder))
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string testImageFile = Path.GetFullPath(Server.MapPath(testImageFolder + image));
			if (!testImageFile.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
			{
				throw new QuasaRoException("Missing testimage " + image);
			}

			return testImageFile;
		}

		/// <summary>
		/// Streams the blob through a PartialBufferedStream built with arguments 0 and 32 * 1024.
		/// The recorded total covers opening the blob, creating the stream, decoding and resizing.
		/// </summary>
		private static void TestLeadtoolsUsingBufferedStream(IAzureStorageBlob storage, string blobName, ImageStats stats, LeadtoolsTestModel model)
		{
			using (ITrackMeasureEvent ev = Track.StartMeasureEvent("Load file from azure using buffered stream"))
			{
				AzureMediaBlobContentSource azureMediaContentSource = storage.ReadBlob(blobName);
				Func<Stream> streamCreator = () => new PartialBufferedStream(azureMediaContentSource.GetStream(), 0, 32 * 1024);

				// The net-read wrapper is applied first and logging last, so LoggingStream is
				// outermost and sees every call the codec makes; ResizeImageUsingLeadtools relies
				// on that order when it unwraps one layer.
				streamCreator = AddNetReadStreamIfNeeded(model.EnableNetRead, model.EnableNetReadForward, streamCreator);
				streamCreator = AddLoggingStreamIfNeeded(model.EnableStreamLog, streamCreator, ev);

				using (Stream stream = streamCreator.Invoke())
				{
					ev.AddElapsedMetric("Stream retrieved from azure");
					using (RasterImage image = ResizeImageUsingLeadtools(stream, model))
					{
						ev.Properties.Add("DataSize", image.DataSize.ToString());
					}

					long load = ev.AddElapsedMetric("Image read");
					ev.Properties.Add("leadtools speed", CalculateSpeed(stats.FileSize, load));
				}

				stats.LeadtoolsReadUsingBufferStream.Add(ev.Elapsed);
			}
		}

		/// <summary>
		/// The old delegate is copied into a local before streamCreator is reassigned; if the
		/// lambda captured streamCreator itself, it would call its own new value and recurse
		/// without end.
		/// </summary>
		private static Func<Stream> AddLoggingStreamIfNeeded(bool enableStreamLog, Func<Stream> streamCreator, ITrackMeasureEvent ev)
		{
			if (enableStreamLog)
			{
				Func<Stream> oldStreamCreator = streamCreator;
				streamCreator = () => new LoggingStream(ev, oldStreamCreator.Invoke());
			}

			return streamCreator;
		}

		/// <summary>
		/// When both flags are set, only the NetReadForwardStream wrapper is used; the original
		/// delegate is left unchanged, so no self-capture problem arises here.
		/// </summary>
		private static Func<Stream> AddNetReadStreamIfNeeded(bool enableNetRead, bool enableNetReadForward, Func<Stream> streamCreator)
		{
			if (enableNetReadForward)
			{
				return () => new NetReadForwardStream(streamCreator.Invoke());
			}
			if (enableNetRead)
			{
				return () => new NetReadStream(streamCreator.Invoke());
			}

			return streamCreator;
		}

		/// <summary>
		/// Hands the blob's own stream straight to LEADTOOLS with no buffering, so every codec read
		/// goes to that stream.
		/// </summary>
		static void TestLeadtoolsUsingAzureStream(IAzureStorageBlob storage, string blobName, ImageStats stats, LeadtoolsTestModel model)
		{
			using (ITrackMeasureEvent ev = Track.StartMeasureEvent("Load file from azure blobstorage"))
			{
				AzureMediaBlobContentSource azureMediaContentSource = storage.ReadBlob(blobName);
				Func<Stream> streamCreator = () => azureMediaContentSource.GetStream();

				streamCreator = AddNetReadStreamIfNeeded(model.EnableNetRead, model.EnableNetReadForward, streamCreator);
				streamCreator = AddLoggingStreamIfNeeded(model.EnableStreamLog, streamCreator, ev);

				using (Stream stream = streamCreator.Invoke())
				{
					ev.AddElapsedMetric("Stream retrieved from azure");
					using (RasterImage image = ResizeImageUsingLeadtools(stream, model))
					{
						ev.Properties.Add("DataSize", image.DataSize.ToString());
					}

					long load = ev.AddElapsedMetric("Image read");
					ev.Properties.Add("leadtools speed", CalculateSpeed(stats.FileSize, load));
				}

				stats.LeadtoolsReadUsingAzureStream.Add(ev.Elapsed);
			}
		}

		/// <summary>
		/// Downloads the whole blob first, then times only GDI+ decoding and resizing. The download
		/// time goes to DownloadAzureBlob, and the decode time alone goes to
		/// GdiReadImageFromMemory.
		/// </summary>
		static void TestGdiUsingMemoryStream(IAzureStorageBlob storage, string blobName, ImageStats stats, LeadtoolsTestModel model)
		{
			using (ITrackMeasureEvent ev = Track.StartMeasureEvent("Cache file in memory stream - open with gdi"))
			{
				byte[] buffer = ReadBlobToBuffer(storage, blobName, stats, ev);

				Func<Stream> streamCreator = () => new MemoryStream(buffer);
				streamCreator = AddNetReadStreamIfNeeded(model.EnableNetRead, model.EnableNetReadForward, streamCreator);
				streamCreator = AddLoggingStreamIfNeeded(model.EnableStreamLog, streamCreator, ev);

				using (Stream stream = streamCreator.Invoke())
				{
					// Captured after the download, so the difference computed below excludes it.
					long before = ev.Elapsed;
					using (Image image = ResizeImageUsingGdi(stream))
					{
						ev.Properties.Add("ImageFormat", image.RawFormat.ToString());
					}

					long after = ev.Elapsed - before;
					ev.AddElapsedMetric("Image read");
					stats.GdiReadImageFromMemory.Add(after);
					ev.Properties.Add("gdi speed", CalculateSpeed(stats.FileSize, after));
				}
			}
		}

		/// <summary>
		/// Reads the entire blob into a byte array so later decoding touches no network. The value
		/// AddElapsedMetric returns after ReadAll is stored as the caching duration and used for
		/// the download speed.
		/// </summary>
		private static byte[] ReadBlobToBuffer(IAzureStorageBlob storage, string blobName, ImageStats stats, ITrackMeasureEvent ev)
		{
			byte[] buffer;
			using (Stream stream = storage.ReadBlob(blobName).GetStream())
			{
				buffer = stream.ReadAll();
				var cachingDuration = ev.AddElapsedMetric("Azure blob cached in memory");
				ev.Properties.Add("downloadspeed", CalculateSpeed(stats.FileSize, cachingDuration));
				stats.DownloadAzureBlob.Add(cachingDuration);
			}

			return buffer;
		}

		/// <summary>
		/// Like the GDI test, but it records both the decode-only time in
		/// LeadtoolsReadImageFromMemory and the whole event time, including the download, in
		/// LeadtoolsReadUsingMemoryStreamBuffer.
		/// </summary>
		static void TestLeadtoolsReadUsingMemoryStream(IAzureStorageBlob storage, string blobName, ImageStats stats, LeadtoolsTestModel model)
		{
			using (ITrackMeasureEvent ev = Track.StartMeasureEvent("Cache file in memory stream - open with leadtools"))
			{
				byte[] buffer = ReadBlobToBuffer(storage, blobName, stats, ev);

				Func<Stream> streamCreator = () => new MemoryStream(buffer);
				streamCreator = AddNetReadStreamIfNeeded(model.EnableNetRead, model.EnableNetReadForward, streamCreator);
				streamCreator = AddLoggingStreamIfNeeded(model.EnableStreamLog, streamCreator, ev);

				using (Stream stream = streamCreator.Invoke())
				{
					long before = ev.Elapsed;
					using (RasterImage image = ResizeImageUsingLeadtools(stream, model))
					{
						ev.Properties.Add("DataSize", image.DataSize.ToString());
					}

					long after = ev.Elapsed - before;
					ev.AddElapsedMetric("Image read");
					ev.Properties.Add("leadtools speed", CalculateSpeed(stats.FileSize, after));
					stats.LeadtoolsReadImageFromMemory.Add(after);
				}

				stats.LeadtoolsReadUsingMemoryStreamBuffer.Add(ev.Elapsed);
			}
		}

		/// <summary>
		/// Reads the local copy, so it gives a baseline with no storage access. The whole event
		/// time goes to LeadtoolsReadUsingFileStream, while the speed property uses only the decode
		/// time.
		/// </summary>
		static void TestFileSystemRead(string testImage, ImageStats stats, LeadtoolsTestModel model)
		{
			using (ITrackMeasureEvent ev = Track.StartMeasureEvent("Load file from filestream"))
			{
				Func<Stream> streamCreator = () => System.IO.File.OpenRead(testImage);
				streamCreator = AddNetReadStreamIfNeeded(model.EnableNetRead, model.EnableNetReadForward, streamCreator);
				streamCreator = AddLoggingStreamIfNeeded(model.EnableStreamLog, streamCreator, ev);

				using (Stream stream = streamCreator.Invoke())
				{
					long read = ev.Elapsed;
					// When logging is enabled, this Length read is itself logged through the
					// wrapper before decoding starts.
					ev.Properties.Add("Stream length", stream.Length.ToString());
					using (RasterImage image = ResizeImageUsingLeadtools(stream, model))
					{
						ev.Properties.Add("DataSize", image.DataSize.ToString());
					}

					long after = ev.Elapsed - read;
					ev.AddElapsedMetric("Image read");
					ev.Properties.Add("leadtools speed", CalculateSpeed(stats.FileSize, after));
				}

				stats.LeadtoolsReadUsingFileStream.Add(ev.Elapsed);
			}
		}

		/// <summary>
		/// Returns a throughput label in KB per second. Zero or negative bytes gives "0", and zero
		/// or negative time gives "inf.". For example, 51200 bytes in 500 ms is 102400 bytes per
		/// second, which shows as "100.00 kb/s"; the decimal separator follows the current culture.
		/// </summary>
		public static string CalculateSpeed(long bytes, long milliseconds)
		{
			if (bytes <= 0)
			{
				return "0";
			}

			if (milliseconds <= 0)
			{
				return "inf.";
			}

			var speed = 1000d * bytes / milliseconds;
			return $"{(speed / 1024):0.00} kb/s";
		}

		/// <summary>
		/// Reads the image header, rewinds, decodes, and halves each dimension with bicubic
		/// resampling. Integer division means 1001x667 becomes 500x333. The caller owns the
		/// returned image and disposes it. Tags are always loaded, and comments follow the model
		/// flag.
		/// </summary>
		static RasterImage ResizeImageUsingLeadtools(Stream stream, LeadtoolsTestModel model)
		{
			using (RasterCodecs codecs = new RasterCodecs())
			{
				codecs.Options.Load.Tags = true;
				codecs.Options.Load.Comments = model.LeadtoolsLoadComments;
				codecs.ThrowExceptionsOnInvalidImages = true;

				// GetInformation consumes bytes from the stream, so the position must be restored
				// before Load or decoding would start mid-file.
				codecs.GetInformation(stream, true);
				// A LoggingStream's inner stream is read through reflection from its private
				// _stream field, which ties this line to that field name; only one wrapper layer
				// is removed.
				Stream actualStream = stream is LoggingStream loggingStream ? (Stream)ReflectionUtil.GetField(typeof(LoggingStream), "_stream", loggingStream) : stream;

				// A NetReadForwardStream is rewound with its own ResetStreamToBeginning method,
				// and any other stream by setting Position to 0.
				if (actualStream is NetReadForwardStream netReadForwardStream)
				{
					netReadForwardStream.ResetStreamToBeginning();
				}
				else
				{
					actualStream.Position = 0;
				}

				// Loads from the outer stream, so a logging wrapper still records the decode
				// reads.
				RasterImage image = codecs.Load(stream);
				new SizeCommand(image.Width / 2, image.Height / 2, RasterSizeFlags.Bicubic).Run(image);
				return image;
			}
		}
		/// <summary>
		/// Decodes with GDI+ and returns a new half-size Bitmap. The decoded source is disposed
		/// here, and the returned bitmap belongs to the caller.
		/// </summary>
		static Image ResizeImageUsingGdi(Stream stream)
		{
			using (Image image = Image.FromStream(stream))
			{
				int width = image.Width;
				int height = image.Height;
				return ResizeImage(image, width / 2, height / 2);
			}
		}

		/// <summary>
		/// Draws the image into a new bitmap of the given size with high-quality bicubic settings
		/// and keeps the source DPI. A width or height of 0, such as half of a 1-pixel-wide image,
		/// makes the Bitmap constructor throw ArgumentException.
		/// </summary>
		public static Bitmap ResizeImage(Image image, int width, int height)
		{
			Bitmap destImage = new Bitmap(width, height);
			destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

			using (Graphics graphics = Graphics.FromImage(destImage))
			{
				graphics.CompositingQuality = CompositingQuality.HighQuality;
				graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graphics.SmoothingMode = SmoothingMode.HighQuality;

				graphics.DrawImage(image, 0, 0, destImage.Width, destImage.Height);
			}

			return destImage;
		}

		/// <summary>
		/// The form starts with both EXIF and IPTC loading switched on.
		/// </summary>
		public ActionResult Analyze()
		{
			LeadtoolsTestAnalyzeModel model = new LeadtoolsTestAnalyzeModel
			{
				LoadExif = true,
				LoadIptc = true
			};

			return View(model);
		}

		/// <summary>
		/// Loads one test file once and reports load time, tag and comment counts, and file size.
		/// The Stopwatch measures only codecs.Load, separately from the measure event.
		/// </summary>
		[HttpPost]
		[ValidateAntiForgeryToken]
		public ActionResult Analyze(LeadtoolsTestAnalyzeModel model)
		{
			string testImageFile = MapTestImagePath(model.TestFile);
			if (!System.IO.File.Exists(testImageFile))
			{
				throw new QuasaRoException("Missing testimage " + testImageFile);
			}

			FileInfo fileInfo = new FileInfo(testImageFile);

			MemoryTelemetryClient inMemoryClient = new MemoryTelemetryClient();
			Track.TelemetryClient = inMemoryClient;

			using (ITrackMeasureEvent ev = Track.StartMeasureEvent("LoadImage"))
			{
				// FileShare.Read lets other readers open the same test file while it is being
				// loaded.
				Func<Stream> streamCreator = () => fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
				streamCreator = AddNetReadStreamIfNeeded(model.EnableNetRead, model.EnableNetReadForward, streamCreator);
				streamCreator = AddLoggingStreamIfNeeded(model.EnableStreamLog, streamCreator, ev);

				using (Stream stream = streamCreator.Invoke())
				{
					using (RasterCodecs codecs = new RasterCodecs())
					{
						// LoadExif controls tag loading and LoadIptc controls comment loading; the
						// result counts come from the same Tags and Comments collections.
						codecs.Options.Load.Tags = model.LoadExif;
						codecs.Options.Load.Comments = model.LoadIptc;
						codecs.ThrowExceptionsOnInvalidImages = true;
						Stopwatch sw = new Stopwatch();
						sw.Start();
						using (RasterImage rasterImage = codecs.Load(stream))
						{
							sw.Stop();
							model.TestResult = new TestResult { Name = fileInfo.FullName, LoadDuration = sw.Elapsed, NoOfIptc = rasterImage.Comments.Count, NoOfExif = rasterImage.Tags.Count, FileSize = fileInfo.Length };
						}
					}
				}
				// Events are copied into the model while the measure event is still open.
				model.Telemetry = inMemoryClient.Events;
			}

			return View(model);
		}
	}

	/// <summary>
	/// Form model for Analyze; the constructor fills AvailableTestFiles with a fixed list of names
	/// that MapTestImagePath resolves under the test folder.
	/// </summary>
	public class LeadtoolsTestAnalyzeModel
	{
		public TestResult TestResult { get; set; }
		public string TestFile { get; set; }
		public List<string> AvailableTestFiles { get; set; }
		public bool EnableStreamLog { get; set; }
		public IList<ITelemetry> Telemetry { get; set; }
		public bool LoadExif { get; set; }
		public bool LoadIptc { get; set; }
		public bool EnableNetRead { get; set; }
		public bool EnableNetReadForward { get; set; }
		public LeadtoolsTestAnalyzeModel()
		{
			AvailableTestFiles = new List<string>
			{
					"lb4701uunv25cwc5f38o.jpg",
					"10kb.jpg",
					"50kb.jpg",
					"100kb.jpg",
					"250kb.jpg",
					"500kb.jpg",
					"1Mb.jpg",
					"2Mb.jpg",
					"4Mb.png",
					"10Mb.jpg",
					"20Mb.jpg",
			};
		}
	}

	/// <summary>
	/// LoadSpeed is bytes per second, or 0 when the duration is zero; for example, 1,048,576 bytes
	/// in 0.5 s gives 2,097,152.
	/// </summary>
	public class TestResult
	{
		public string Name { get; set; }
		public TimeSpan LoadDuration { get; set; }
		public int NoOfIptc { get; set; }
		public int NoOfExif { get; set; }
		public long FileSize { get; set; }
		public double LoadSpeed => LoadDuration == TimeSpan.Zero ? 0d : (FileSize * 1d) / LoadDuration.TotalSeconds;
	}

	/// <summary>
	/// Decorator that forwards every Stream member to _stream and records a metric before and after
	/// each call on _ev. The telemetry then shows the order, arguments and timing of the calls a
	/// codec makes. ResizeImageUsingLeadtools reads _stream by name through reflection, so renaming
	/// that field changes its behaviour.
	/// </summary>
	public class LoggingStream: Stream
	{
		private readonly Stream _stream;
		private readonly ITrackMeasureEvent _ev;

		public LoggingStream(ITrackMeasureEvent ev, Stream stream)
		{
			_stream = stream;
			_ev = ev;
		}

		/// <summary>
		/// Async overrides add the second metric in the continuation after the awaited inner call
		/// completes.
		/// </summary>
		public override async Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
		{
			_ev.AddElapsedMetric("Before CopyToAsync");
			await _stream.CopyToAsync(destination, bufferSize, cancellationToken);
			_ev.AddElapsedMetric("CopyToAsync");
		}
		/// <summary>
		/// In .NET Framework, Stream.Dispose calls Close, so disposing this wrapper in a using
		/// block logs these Close entries. Because this override does not call base.Close,
		/// Dispose(bool) below is not reached that way.
		/// </summary>
		public override void Close()
		{
			_ev.AddElapsedMetric("Before Close");
			_stream.Close();
			_ev.AddElapsedMetric("Close");
		}
		/// <summary>
		/// Forwards to the inner stream whatever the disposing flag is.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			_ev.AddElapsedMetric("Before Dispose");
			_stream.Dispose();
			_ev.AddElapsedMetric("Dispose");
		}
		public override void Flush()
		{
			_ev.AddElapsedMetric("Before Flush");
			_stream.Flush();
			_ev.AddElapsedMetric("Flush");
		}
		public override async Task FlushAsync(CancellationToken cancellationToken)
		{
			_ev.AddElapsedMetric("Before FlushAsync");
			await _stream.FlushAsync(cancellationToken);
			_ev.AddElapsedMetric("FlushAsync");
		}
		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			_ev.AddElapsedMetric("Before BeginRead");
			var result = _stream.BeginRead(buffer, offset, count, callback, state);
			_ev.AddElapsedMetric("BeginRead");
			return result;
		}
		public override int EndRead(IAsyncResult asyncResult)
		{
			_ev.AddElapsedMetric("Before EndRead");
			var result = _stream.EndRead(asyncResult);
			_ev.AddElapsedMetric("EndRead");
			return result;
		}
		public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			_ev.AddElapsedMetric("Before ReadAsync");
			var result = await _stream.ReadAsync(buffer, offset, count, cancellationToken);
			_ev.AddElapsedMetric("ReadAsync");
			return result;
		}
		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			_ev.AddElapsedMetric("Before BeginWrite");
			var result = _stream.BeginWrite(buffer, offset, count, callback, state);
			_ev.AddElapsedMetric("BeginWrite");
			return result;
		}
		public override void EndWrite(IAsyncResult asyncResult)
		{
			_ev.AddElapsedMetric("Before EndWrite");
			_stream.EndWrite(asyncResult);
			_ev.AddElapsedMetric("EndWrite");
		}
		public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
		{
			_ev.AddElapsedMetric("Before WriteAsync");
			await _stream.WriteAsync(buffer, offset, count, cancellationToken);
			_ev.AddElapsedMetric("WriteAsync");
		}
		public override long Seek(long offset, SeekOrigin origin)
		{
			_ev.AddElapsedMetric($"Before Seek({offset},{origin})");
			var result = _stream.Seek(offset, origin);
			_ev.AddElapsedMetric($"Seek({offset},{origin}):{result}");
			return result;
		}
		/// <summary>
		/// Only the completed call is logged here; there is no "Before" entry.
		/// </summary>
		public override void SetLength(long value)
		{
			_stream.SetLength(value);
			_ev.AddElapsedMetric("SetLength");
		}
		/// <summary>
		/// Short reads are legal for streams; the " Warn!!" mark only highlights them. For example,
		/// asking for 4096 bytes with 1000 left returns 1000 and is flagged.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			_ev.AddElapsedMetric($"Before Read(buffer,{offset},{count})");
			var result = _stream.Read(buffer, offset, count);
			var warnString = result != count ? " Warn!!" : "";
			_ev.AddElapsedMetric($"Read(buffer,{offset},{count}):{result}{warnString}");
			return result;
		}
		public override int ReadByte()
		{
			_ev.AddElapsedMetric("Before ReadByte");
			var result = _stream.ReadByte();
			_ev.AddElapsedMetric("ReadByte():" + result);
			return result;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// The label includes the buffer's total length as well as the offset and count being
			// written.
			_ev.AddElapsedMetric($"Before Write(buffer[{buffer.Length}],{offset},{count}");
			_stream.Write(buffer, offset, count);
			_ev.AddElapsedMetric($"Write(buffer[{buffer.Length}],{offset},{count}");
		}

		public override void WriteByte(byte value)
		{
			_ev.AddElapsedMetric($"Before WriteByte({value})");
			_stream.WriteByte(value);
			_ev.AddElapsedMetric($"WriteByte({value})");
		}
		#region Properties
		public override bool CanRead
		{
			get
			{
				_ev.AddElapsedMetric("Before get_CanRead");
				var result = _stream.CanRead;
				_ev.AddElapsedMetric($"get_CanRead:{result}");
				return result;
			}
		}
		public override bool CanSeek
		{
			get
			{
				_ev.AddElapsedMetric("Before get_CanSeek");
				var result = _stream.CanSeek;
				_ev.AddElapsedMetric($"get_CanSeek:{result}");
				return result;
			}
		}

		public override bool CanTimeout
		{
			get
			{
				_ev.AddElapsedMetric("Before get_CanTimeout");
				var result = _stream.CanTimeout;
				_ev.AddElapsedMetric($"get_CanTimeout:{result}");
				return result;
			}
		}

		public override bool CanWrite
		{
			get
			{
				_ev.AddElapsedMetric("Before get_CanWrite");
				var result = _stream.CanWrite;
				_ev.AddElapsedMetric($"get_CanWrite:{result}");
				return result;
			}
		}
		public override long Length
		{
			get
			{
				_ev.AddElapsedMetric("Before get_Length");
				var result = _stream.Length;
				_ev.AddElapsedMetric($"get_Length{result}");
				return result;
			}
		}
		public override long Position
		{
			get
			{
				_ev.AddElapsedMetric("Before get_Position");
				var result = _stream.Position;
				_ev.AddElapsedMetric("get_Position:" + result);
				return result;
			}
			set
			{
				_ev.AddElapsedMetric("Before set_Position");
				_stream.Position = value;
				_ev.AddElapsedMetric($"set_Position:{value}");
			}
		}
		public override int ReadTimeout
		{
			get
			{
				_ev.AddElapsedMetric("Before get_ReadTimeout");
				var result = _stream.ReadTimeout;
				_ev.AddElapsedMetric($"get_ReadTimeout:{result}");
				return result;
			}
			set
			{
				_ev.AddElapsedMetric($"Before set_ReadTimeout={value}");
				_stream.ReadTimeout = value;
				_ev.AddElapsedMetric($"set_ReadTimeout={value}");
			}
		}
		public override int WriteTimeout
		{
			get
			{
				_ev.AddElapsedMetric("Before get_WriteTimeout");
				var result = _stream.WriteTimeout;
				_ev.AddElapsedMetric($"get_WriteTimeout:{result}");
				return result;
			}
			set
			{
				_ev.AddElapsedMetric($"Before set_WriteTimeout={value}");
				_stream.WriteTimeout = value;
				_ev.AddElapsedMetric($"set_WriteTimeout={value}");
			}
		}

		/// <summary>
		/// Remoting members are forwarded to the inner stream and logged like every other call.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			_ev.AddElapsedMetric("Before InitializeLifetimeService");
			var result = _stream.InitializeLifetimeService();
			_ev.AddElapsedMetric("InitializeLifetimeService");
			return result;
		}
		public override ObjRef CreateObjRef(Type requestedType)
		{
			_ev.AddElapsedMetric("Before CreateObjectRef");
			var result = _stream.CreateObjRef(requestedType);
			_ev.AddElapsedMetric("CreateObjectRef");
			return result;
		}

		public override string ToString()
		{
			_ev.AddElapsedMetric("Before ToString");
			var result = _stream.ToString();
			_ev.AddElapsedMetric("ToString");
			return result;
		}
		/// <summary>
		/// Equality and hash code come from the inner stream, so the wrapper answers these as the
		/// inner stream would.
		/// </summary>
		public override bool Equals(object obj)
		{
			_ev.AddElapsedMetric("Before Equals");
			var result = _stream.Equals(obj);
			_ev.AddElapsedMetric("Equals");
			return result;
		}
		public override int GetHashCode()
		{
			_ev.AddElapsedMetric("Before GetHashCode");
			var result = _stream.GetHashCode();
			_ev.AddElapsedMetric("GetHashCode");
			return result;
		}
		#endregion
	}
}
