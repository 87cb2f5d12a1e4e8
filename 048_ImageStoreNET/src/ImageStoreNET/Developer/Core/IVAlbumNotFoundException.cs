/*
 * Exception raised when an album data object is missing; the parameterless form supplies a fixed
 * default message, and the others pass message and inner exception through.
 */
using System;

namespace ImageStoreNET.Developer.Core
{
	public class IVAlbumNotFoundException : ApplicationException
	{
		/// <exclude />
		public IVAlbumNotFoundException() : base("IVAlbumData object not found")
		{		
		}
		/// <exclude />
		public IVAlbumNotFoundException(string message):base(message)
		{
		}
		/// <exclude />
		public IVAlbumNotFoundException(string message, Exception innerException):base(message,innerException)
		{
		}
	}
}
