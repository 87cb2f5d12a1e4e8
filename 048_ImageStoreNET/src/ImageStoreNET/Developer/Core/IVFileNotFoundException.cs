/*
 * An application exception for a missing IVFileData object, with a default message and the usual
 * message and inner-exception constructors.
 */
using System;

namespace ImageStoreNET.Developer.Core
{
	public class IVFileNotFoundException : System.ApplicationException 
	{
		public IVFileNotFoundException() : base ("IVFileData object not found")
		{
		}
		
		public IVFileNotFoundException(string message) : base (message)
		{
		}
		
		public IVFileNotFoundException(string message, Exception innerException) : base (message, innerException)
		{

		}
	}
}
