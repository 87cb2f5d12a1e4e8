/*
 * Holds details of one image paired with a chosen format name, each exposed through a getter-only
 * property over a private field. The private File property is the one member that computes
 * anything: it lazily wraps the file name in a FileInfo.
 */
using System.IO;

using EPiServer.Installation;
using Beldavia.Installation.Attributes;

namespace QuasaRo.Installation.Classes
{
	/// <summary>
	///  This class keeps information about selected combination of format name and the actual image
	/// </summary>
	public class FormatInfo
	{
		/// <summary>
		/// Backing fields for the properties below, which have no setters, so no property can
		/// change these values.
		/// </summary>
		int _iD;
		string _filename;
		string _originalName;
		FileInfo _file;
		string _format;
		int _width;
		int _height;
		/// <summary>
		/// Stored as long so that byte counts beyond the int range still fit.
		/// </summary>
		long _fileSize;
		string _depth;
		int _resolution;
		string _colorSpace;
		string _extension;
		bool _drawable;
		bool _containsColorProfile;

		// Properties
		//____________________________________________________________________________________________________________________________________________
		public int ID { get { return _iD; } }
		public string Filename { get { return _filename; } }
		public string OriginalName { get { return _originalName; } }
		/// <summary>
		/// On the first read, a FileInfo is built from Filename and cached in _file, and later
		/// reads return that same object. A null Filename makes the FileInfo constructor throw.
		/// </summary>
		FileInfo File { get { if (_file == null) _file = new FileInfo(Filename); return _file; } }
		public string Format { get { return _format; } }
		public int Width { get { return _width; } }
		public int Height { get { return _height; } }
		public long FileSize { get { return _fileSize; } }
		public string Depth { get { return _depth; } }
		public int Resolution { get { return _resolution; } }
		public string ColorSpace { get { return _colorSpace; } }
		public string Extension { get { return _extension; } }
		public bool Drawable { get { return _drawable; } }
		public bool ContainsColorProfile { get { return _containsColorProfile; } }
	}
}
