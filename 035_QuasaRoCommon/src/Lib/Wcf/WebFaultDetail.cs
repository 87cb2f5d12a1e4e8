using System;

namespace QuasaRo.Common.Lib.Wcf
{
	/// <summary>
	/// Represents a structure for data contract information of errors.
	/// </summary>
	[Serializable]
	public class WebFaultDetail
	{
		/// <summary>
		/// Initializes a new instance of WebFaultDetail.
		/// </summary>
		public WebFaultDetail()
		{
		}

		/// <summary>
		/// Initializes a new instance of WebFaultDetail.
		/// </summary>
		/// <param name="exception">The exception is to be logged.</param>
		public WebFaultDetail(Exception exception)
		{
			if (exception == null)
				throw new ArgumentNullException("exception");

			Message = exception.Message;
			Type = exception.GetType().FullName;
		}

		/// <summary>
		/// Gets the exception type.
		/// </summary>
		/// <value>The exception's type.</value>
		public string Type { get; set; }

		/// <summary>
		/// Gets the exception detail message.
		/// </summary>
		/// <value>The exception's message.</value>
		public string Message { get; set; }
	}
}
