using System;
using System.ServiceModel;

namespace QuasaRo.Common.Lib.Wcf
{
	/// <summary>
	/// Specify the endpoint type and (optionally) related properties for that endpoint
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
	[Obsolete("Not used anymore, will be removed in next major release")]
	public sealed class CoreServiceEndpointAttribute : Attribute
	{
		/// <summary>
		/// Which kind of endpoint the marked interface or class is exposed as; nothing else reads
		/// this value, since the attribute itself is marked obsolete.
		/// </summary>
		public EndPointType EndPointType { get; set; }
		/// <summary>
		/// Transfer mode from System.ServiceModel, whether messages are buffered or streamed.
		/// </summary>
		public TransferMode TransferMode { get; set; }
	}

	/// <summary>
	/// Different types of endpoints
	/// </summary>
	public enum EndPointType
	{
		/// <summary>
		/// The endpoint is streamed
		/// </summary>
		Streamed,
		/// <summary>
		/// The endpoint is a REST-service endpoint
		/// </summary>
		Rest,
		/// <summary>
		/// The endpoint is a standard configurable WCF endpoint
		/// </summary>
		Wcf
	}
}
