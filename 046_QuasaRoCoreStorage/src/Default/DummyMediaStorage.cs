/*
 * Serves read requests from two JPEG images embedded in the assembly. The images are loaded once
 * in the constructor, picked by the parity of the reference's storage id, and optionally sliced by
 * offset and length. Storing, removal, init and license queries do nothing or return null or
 * false, and only binary reading is reported as supported.
 */
using System;
using System.IO;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Display;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Core.Storage.Default {
	/// <summary>
	/// Dummy implementation of IMediaStorage to make WebServices up-and-running without real storage.
	/// </summary>
	public class DummyMediaStorage : IMediaStorage {
		private readonly byte[] _image1;
		private readonly byte[] _image2;

		/// <summary>
		/// Both images are loaded here, so each read only slices arrays already in memory.
		/// </summary>
		public DummyMediaStorage() {
			ResourceUtil resUtil = new ResourceUtil(typeof(DummyMediaStorage));
			_image1 = resUtil.GetEmbeddedBinaryData("Images.b19nature_plants361.jpg");
			_image2 = resUtil.GetEmbeddedBinaryData("Images.b2architecturals102.jpg");
		}

		#region IMediaStorage Members

		public void Init(IServiceFactory serviceFactory) {
		}

		public StorageLicenseAgreement GetLicenseAgreement() {
			return null;
		}

		/// <summary>
		/// Dummy implementation to give the web service something to serve
		/// (if MediaStorageId even=image2, otherwise image1).
		/// </summary>
		public MediaContent ReadMediaContent(DbMediaContentReference reference, long offset, long length) {
			byte[] whichImage = _image1;
			// An even id selects the second image: id 4 gives _image2, while id 7 or -3 gives
			// _image1.
			if (reference.MediaStorageId % 2 == 0) {
				whichImage = _image2;
			}
			// An offset equal to the image length is accepted and, with length 0, yields an empty
			// slice.
			if (offset < 0 || offset > whichImage.Length) {
				throw new ArgumentOutOfRangeException("offset", offset, "Must be 0 or greater or less than " + whichImage.Length);
			}
			if (length < 0 || length > whichImage.Length - offset) {
				throw new ArgumentOutOfRangeException("length", length, "Must be 0 or greater or less than " + (whichImage.Length - offset));
			}
			byte[] bytes = whichImage;
			// When offset and length are both 0, the whole array is wrapped without copying.
			if (offset > 0 || length > 0) {
				// A zero length with a nonzero offset means reading to the end: for a 1000-byte
				// image and offset 200, 800 bytes are copied.
				if (length == 0) {
					length = whichImage.Length - offset;
				}
				bytes = new byte[length];
				Array.Copy(whichImage, offset, bytes, 0, length);
			}
			// TotalLength stays the full image size, so callers can tell a partial range from the
			// whole image.
			MediaContent content = new StreamedBinaryMediaContent(reference, new MemoryStream(bytes)) {
				ContentType = "image/jpg",
				Offset = offset,
				TotalLength = whichImage.Length,
			};
			return content;
		}

		public MediaContent ReadMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters) {
			return ReadMediaContent(reference, parameters.Offset, parameters.Length);
		}

		public bool SupportsFeature(MediaStorageFeature feature) {
			return feature == MediaStorageFeature.CanReadBinaryContent;
		}

		public void RemoveMediaContent(DbMediaContentReference reference) {
		}

		public bool CanStoreMedia(MediaContent content) {
			return false;
		}

		public bool CanDeleteContent() {
			return false;
		}

		public void StoreMedia(MediaContent content) {
		}

		public DisplayInformation GetDisplayInformation(Media info, DbMediaContentReference reference) {
			return null;
		}

        public bool CanReadBinaryContent()
        {
            return true;
        }

		#endregion
	}
}
