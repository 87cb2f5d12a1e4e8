using System;

namespace Lantavan.Plus.Play.Common
{
    /// <summary>
    /// A failed call to the Play service, with the service's error code and detail.
    /// </summary>
    public class ApiErrorException : Exception
    {
        public ApiErrorException(string message, int code, string detailedMessage = null) : base(message)
        {
            Code = code;
            DetailedMessage = detailedMessage;
        }

        public int Code { get; set; }

        public string DetailedMessage { get; set; }

        public override string ToString() =>
            $"{Message}. Status code: {Code}{(string.IsNullOrWhiteSpace(DetailedMessage) ? "" : Environment.NewLine + DetailedMessage)}";
    }
}
