/*
 * Exception that carries a numeric code and optional detail text, and can turn itself into the
 * ApiError data shape or into a readable string.
 */
using System;

namespace Lantavan.Plus.Processor.QuasaRo.Reader.Common;

public class ApiErrorException: Exception
{
    public ApiErrorException(string message, int code, string? detailedMessage = null) : base(message)
    {
        DetailedMessage = detailedMessage;
        Code = code;
    }

    public string? DetailedMessage { get; set; }
    public int Code { get; set; }

    public ApiError ToApiError()
    {
        return new ApiError
        {
            Code = Code,
            Message = Message,
            DetailedMessage = DetailedMessage
        };
    }

    /// <summary>
    /// The detail is added on a new line only when it has non-whitespace text; with message "Not
    /// found" and code 404 the result is "Not found. Status code: 404".
    /// </summary>
    public override string ToString() =>
        $"{Message}. Status code: {Code}{(string.IsNullOrWhiteSpace(DetailedMessage) ? "" : Environment.NewLine + DetailedMessage)}";
}
